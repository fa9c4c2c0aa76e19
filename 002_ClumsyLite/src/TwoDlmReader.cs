/*
 * Reads a binary file of keyframes and returns their 2D points in the world frame as Vector3
 * values with Z set to 0, capped at maxPoints. The file is an int32 keyframe count followed by
 * length-prefixed blocks; each block holds a frame pose (x, y, heading in degrees) and local
 * points. Blocks with a non-positive length or that fail to parse are skipped, while a truncated
 * file header throws out of LoadPointsMm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace ClumsyLite
{
    public static class TwoDlmReader
    {
        public static List<Vector3> LoadPointsMm(string path, int maxPoints = 200000)
        {
            var output = new List<Vector3>(maxPoints);
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BinaryReader(fs))
            {
                var keyframeCount = br.ReadInt32();
                if (keyframeCount <= 0)
                {
                    return output;
                }
                for (int k = 0; k < keyframeCount; k++)
                {
                    var byteCount = br.ReadInt32();
                    if (byteCount <= 0)
                    {
                        continue;
                    }
                    var block = br.ReadBytes(byteCount);
                    if (!TryParseKeyframeBytes(block, out var fx, out var fy, out var fth, out var localPts))
                    {
                        continue;
                    }
                    // Heading is converted from degrees to radians, then each local point is
                    // rotated and translated; with pose (100, 50, 90°) the local point (10, 0)
                    // maps to (100, 60).
                    var th = fth * (float)Math.PI / 180f;
                    var cos = (float)Math.Cos(th);
                    var sin = (float)Math.Sin(th);
                    foreach (var lp in localPts)
                    {
                        var wx = fx + (cos * lp.X) - (sin * lp.Y);
                        var wy = fy + (sin * lp.X) + (cos * lp.Y);
                        output.Add(new Vector3(wx, wy, 0f));
                        if (output.Count >= maxPoints)
                        {
                            break;
                        }
                    }
                    if (output.Count >= maxPoints)
                    {
                        break;
                    }
                }
                if (output.Count > maxPoints)
                {
                    var step = (int)Math.Ceiling(output.Count / (double)maxPoints);
                    var dec = new List<Vector3>(maxPoints);
                    for (int i = 0; i < output.Count && dec.Count < maxPoints; i += step)
                    {
                        dec.Add(output[i]);
                    }
                    return dec;
                }
            }
            return output;
        }

        /// <summary>
        /// Block layout is an int32, the three pose floats, an int32, two booleans and three
        /// floats, all ignored except the pose, then an int32 point count with that many float
        /// pairs, then an int32 count of float pairs that are read and dropped.
        /// </summary>
        static bool TryParseKeyframeBytes(byte[] bytes, out float frameX, out float frameY, out float frameThDeg, out List<(float X, float Y)> localPoints)
        {
            frameX = frameY = frameThDeg = 0;
            localPoints = new List<(float X, float Y)>();
            if (bytes == null || bytes.Length < 36)
            {
                return false;
            }
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (var br = new BinaryReader(ms))
                {
                    _ = br.ReadInt32();
                    frameX = br.ReadSingle();
                    frameY = br.ReadSingle();
                    frameThDeg = br.ReadSingle();
                    _ = br.ReadInt32();
                    _ = br.ReadBoolean();
                    _ = br.ReadBoolean();
                    _ = br.ReadSingle();
                    _ = br.ReadSingle();
                    _ = br.ReadSingle();
                    var pointsLen = br.ReadInt32();
                    // The declared points must fit in the block at 8 bytes each, so a count of 10
                    // needs 80 bytes after the current position.
                    if (pointsLen < 0 || ms.Position + (pointsLen * 8) > bytes.Length)
                    {
                        return false;
                    }
                    for (int i = 0; i < pointsLen; i++)
                    {
                        var x = br.ReadSingle();
                        var y = br.ReadSingle();
                        localPoints.Add((x, y));
                    }
                    // The trailing count must be present; a block that ends right after its points
                    // throws here and the catch rejects the keyframe.
                    var poseLen = br.ReadInt32();
                    if (poseLen > 0 && ms.Position + (poseLen * 8) <= bytes.Length)
                    {
                        for (int i = 0; i < poseLen; i++)
                        {
                            _ = br.ReadSingle();
                            _ = br.ReadSingle();
                        }
                    }
                }
                // A keyframe with no points also counts as a failure, so the caller skips it.
                return localPoints.Count > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
