using System;
using System.IO;

namespace ClumsyCore.DTools
{
    public static class D
    {
        /// <summary>
        /// Keeps a copy of content for debugging: debug/{category}/{prefix}-{time}.{ext}.
        /// </summary>
        public static void SaveDebugFile(string category, string prefix, string ext, string content)
        {
            var dir = Path.Combine("debug", category);
            Directory.CreateDirectory(dir);
            // The timestamp has millisecond resolution, so two saves with the same prefix in the
            // same millisecond overwrite each other.
            File.WriteAllText(Path.Combine(dir, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss.fff}.{ext}"), content);
        }
    }
}
