/*
 * Holds one cart pose and decodes it from the byte buffer that DetourInterface reads; ToString
 * renders the public fields as JSON.
 */
using System;
using System.IO;
using System.Text;

using Newtonsoft.Json;

namespace ClumsyCore.Interfaces
{
    public class Location{
        public double x;
        public double y;
        public double th;
        public Int64 tick;
        public int l_step;
        public string error;
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Layout in BinaryReader's little-endian encoding: x, y and th as doubles, Int64 tick,
        /// Int32 l_step, then an Int32 byte count and that many ASCII bytes of error. That makes 40
        /// bytes before the text.
        /// </summary>
        private static Location ReadLocation(BinaryReader br)
        {
            Location loc = new Location();
            loc.x = br.ReadDouble();
            loc.y = br.ReadDouble();
            loc.th = br.ReadDouble();
            loc.tick = br.ReadInt64();
            loc.l_step = br.ReadInt32();
            int errorLenBytes = br.ReadInt32();
            // A count of -1 leaves error null, and 0 gives an empty string, which DetourInterface
            // also treats as no error. A count larger than the remaining bytes makes ReadExactly
            // throw.
            if (errorLenBytes != -1)
            {
                byte[] errorBytes = new byte[errorLenBytes];
                br.BaseStream.ReadExactly(errorBytes);
                loc.error = System.Text.Encoding.ASCII.GetString(errorBytes);
            }

            return loc;
        }
        public static Location FromByte(byte[] buf)
        {
            using (Stream ms = new MemoryStream(buf))
            using (BinaryReader br = new BinaryReader(ms))
            {
                return ReadLocation(br);
            }
        }
    }
}
