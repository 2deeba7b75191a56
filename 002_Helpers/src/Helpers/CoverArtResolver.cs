using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VallaTix.Database;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Where a media item's cover comes from: the custom cover the user set (kept in
    /// <see cref="CoversFolder"/>, mapped in the database), the picture embedded in the file, or a
    /// folder image beside it (cover / folder / front). Also counts cover changes per path so
    /// views can tell a rendered cover is out of date.
    /// </summary>
    public static partial class CoverArtResolver
    {
        private static readonly string[] LegacyAppNames = { "PrisarixPlayer", "VallaTix" };
        private static readonly string[] FolderImageNames = { "cover", "folder", "front" };
        private static readonly string[] FolderImageExtensions = { ".jpg", ".jpeg", ".png" };

        /// <summary>JPEG quality of the cover images the program writes.</summary>
        private const double CoverJpegQuality = 0.92;

        private static readonly ConcurrentDictionary<string, int> Versions = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Folder image found per directory, with the directory's write time it was found at.</summary>
        private static readonly ConcurrentDictionary<string, (DateTime Stamp, string Image)> FolderImages =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised with the media path whose cover changed (custom cover set or removed, stereo crop changed).</summary>
        public static event Action<string> CoverChanged;

        /// <summary>The folder of the custom cover images.</summary>
        public static string CoversFolder => Path.Combine(AppSettings.LocalDataFolder, "covers");

        /// <summary>How many times the cover of <paramref name="path"/> has changed in this session (0 when never).</summary>
        public static int GetVersion(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            return Versions.TryGetValue(path, out var version) ? version : 0;
        }

        /// <summary>
        /// Records that the cover of <paramref name="path"/> changed: its version goes up, so
        /// covers rendered before are redrawn, and <see cref="CoverChanged"/> is raised.
        /// </summary>
        public static void NotifyCoverChanged(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            Versions.AddOrUpdate(path, 1, (_, version) => version + 1);

            var directory = LocalDirectoryOf(path);
            if (directory != null) FolderImages.TryRemove(directory, out _);

            var handlers = CoverChanged;
            if (handlers == null) return;
            foreach (Action<string> handler in handlers.GetInvocationList())
            {
                try { handler(path); }
                catch { }
            }
        }

        /// <summary>The custom cover image set for <paramref name="path"/>, when its file still exists; otherwise null.</summary>
        public static string GetCustomCoverPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var cover = DbHelper.GetCustomCoverArt(path);
            try
            {
                return !string.IsNullOrEmpty(cover) && File.Exists(cover) ? cover : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The best cover image file for <paramref name="path"/>: its custom cover, else a folder
        /// image beside a local file (cover, folder or front; .jpg, .jpeg or .png). Null when there
        /// is none; the picture embedded in the file is read by <see cref="GetCoverBytesAsync"/>.
        /// </summary>
        public static string GetBestCoverPath(string path)
        {
            return GetCustomCoverPath(path) ?? FindFolderImage(path);
        }

        /// <summary>
        /// The cover of <paramref name="path"/> as image bytes: its custom cover, else the picture
        /// embedded in the file (front cover first), else a folder image beside it. Null when there
        /// is none. The files are read on a worker thread.
        /// </summary>
        public static Task<byte[]> GetCoverBytesAsync(string path)
        {
            if (string.IsNullOrEmpty(path)) return Task.FromResult<byte[]>(null);
            return Task.Run(() =>
            {
                var custom = ReadFile(GetCustomCoverPath(path));
                if (custom != null) return custom;
                if (LocalDirectoryOf(path) == null) return null;
                return ReadEmbeddedCover(path) ?? ReadFile(FindFolderImage(path));
            });
        }

        /// <summary>Encoder options for the cover JPEGs the program writes (their quality).</summary>
        public static BitmapPropertySet BuildJpegEncodingProperties() =>
            new() { { "ImageQuality", new BitmapTypedValue(CoverJpegQuality, PropertyType.Single) } };

        /// <summary>
        /// The picture embedded in an audio or video file's tags (the front cover when there are
        /// several), read with TagLib; null when there is none or the file cannot be read.
        /// </summary>
        internal static byte[] ReadEmbeddedCover(string path)
        {
            if (!FileHelper.IsAudioPath(path) && !FileHelper.IsVideoPath(path)) return null;
            try
            {
                if (!File.Exists(path)) return null;
                using var file = TagLib.File.Create(path);
                var pictures = file.Tag?.Pictures;
                if (pictures == null || pictures.Length == 0) return null;
                var picture = pictures.FirstOrDefault(p => p?.Type == TagLib.PictureType.FrontCover && p.Data?.Count > 0)
                    ?? pictures.FirstOrDefault(p => p?.Data?.Count > 0);
                return picture?.Data.Data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The folder image (cover / folder / front) in a local file's directory, or null.</summary>
        private static string FindFolderImage(string path)
        {
            var directory = LocalDirectoryOf(path);
            if (directory == null) return null;
            try
            {
                if (!Directory.Exists(directory)) return null;
                // Adding or removing a file changes the directory's write time: the cached answer is then looked up again.
                var stamp = Directory.GetLastWriteTimeUtc(directory);
                if (FolderImages.TryGetValue(directory, out var cached) && cached.Stamp == stamp)
                    return cached.Image;

                string found = null;
                foreach (var name in FolderImageNames)
                {
                    foreach (var extension in FolderImageExtensions)
                    {
                        var candidate = Path.Combine(directory, name + extension);
                        if (File.Exists(candidate))
                        {
                            found = candidate;
                            break;
                        }
                    }
                    if (found != null) break;
                }
                FolderImages[directory] = (stamp, found);
                return found;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The directory of a local file path; null for web addresses and relative or empty paths.</summary>
        private static string LocalDirectoryOf(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var trimmed = path.Trim();
            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                return Path.IsPathFullyQualified(trimmed) ? Path.GetDirectoryName(trimmed) : null;
            }
            catch
            {
                return null;
            }
        }

        private static byte[] ReadFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                var bytes = File.ReadAllBytes(path);
                return bytes.Length > 0 ? bytes : null;
            }
            catch
            {
                return null;
            }
        }

        private static string LegacyCoversFolder(string appName) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName, "covers");

        /// <summary>Copies the covers that older versions kept under ProgramData into <see cref="CoversFolder"/>.</summary>
        public static void MigrateLegacyCoversFromProgramData()
        {
            foreach (var appName in LegacyAppNames)
            {
                var legacy = LegacyCoversFolder(appName);
                if (!Directory.Exists(legacy)) continue;
                Directory.CreateDirectory(CoversFolder);
                foreach (var file in Directory.GetFiles(legacy))
                {
                    var target = Path.Combine(CoversFolder, Path.GetFileName(file));
                    if (!File.Exists(target)) File.Copy(file, target);
                }
            }
        }

        /// <summary>Deletes the ProgramData covers folders once their covers were copied and the database points at the new folder.</summary>
        public static void DeleteLegacyProgramDataFolders()
        {
            foreach (var appName in LegacyAppNames)
            {
                try
                {
                    var legacy = LegacyCoversFolder(appName);
                    if (Directory.Exists(legacy)) Directory.Delete(legacy, recursive: true);
                }
                catch { }
            }
        }
    }
}
