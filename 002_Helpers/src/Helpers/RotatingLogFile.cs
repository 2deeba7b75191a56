using System;
using System.IO;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Appends text to a log file; once the file reaches its size limit it is moved to
    /// "&lt;name&gt;.1" (replacing the previous one) and a new file is started.
    /// </summary>
    public static class RotatingLogFile
    {
        private const long DefaultMaxBytes = 1 << 20;
        private static readonly object SyncRoot = new();

        public static void Append(string path, string text, long maxBytes = DefaultMaxBytes)
        {
            lock (SyncRoot)
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var info = new FileInfo(path);
                if (info.Exists && info.Length + text.Length > maxBytes)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, text);
            }
        }
    }
}
