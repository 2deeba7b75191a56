using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VallaTix.Services;
using Windows.Storage;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The program's media type rules (which extensions are video, audio or image) and
    /// small file-level helpers: durations, Explorer, history.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>Video extensions, with the leading dot, lower case.</summary>
        public static IReadOnlyList<string> VideoFileTypes { get; } = new[]
        {
            ".mp4", ".m4v", ".mkv", ".webm", ".avi", ".mov", ".qt", ".wmv", ".asf",
            ".flv", ".f4v", ".mpg", ".mpeg", ".mpe", ".m2v", ".ts", ".mts", ".m2ts",
            ".3gp", ".3g2", ".ogv", ".vob", ".divx", ".rm", ".rmvb", ".mxf", ".dv"
        };

        /// <summary>Audio extensions, with the leading dot, lower case.</summary>
        public static IReadOnlyList<string> AudioFileTypes { get; } = new[]
        {
            ".mp3", ".m4a", ".m4b", ".aac", ".flac", ".wav", ".wma", ".ogg", ".oga",
            ".opus", ".aif", ".aiff", ".ape", ".wv", ".mka", ".ac3", ".dts", ".amr", ".mpc"
        };

        /// <summary>Image extensions, with the leading dot, lower case.</summary>
        public static IReadOnlyList<string> ImageFileTypes { get; } = new[]
        {
            ".jpg", ".jpeg", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff",
            ".webp", ".heic", ".heif", ".avif"
        };

        /// <summary>Every supported extension: video, then audio, then image.</summary>
        public static IReadOnlyList<string> AllMediaFileTypes { get; } =
            VideoFileTypes.Concat(AudioFileTypes).Concat(ImageFileTypes).ToArray();

        private static readonly HashSet<string> VideoSet = new(VideoFileTypes, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> AudioSet = new(AudioFileTypes, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> ImageSet = new(ImageFileTypes, StringComparer.OrdinalIgnoreCase);

        private static readonly ConcurrentDictionary<string, bool> AudioTrackCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>True for a local path with a video extension.</summary>
        public static bool IsVideoPath(string path) => HasExtensionIn(path, VideoSet);

        /// <summary>True for a local path with an audio extension.</summary>
        public static bool IsAudioPath(string path) => HasExtensionIn(path, AudioSet);

        /// <summary>True for a local path with an image extension.</summary>
        public static bool IsImagePath(string path) => HasExtensionIn(path, ImageSet);

        /// <summary>True for a local path of any supported media type.</summary>
        public static bool IsSupportedMediaPath(string path)
            => IsVideoPath(path) || IsAudioPath(path) || IsImagePath(path);

        /// <summary>Same rule as <see cref="IsSupportedMediaPath"/>; usable as a filter over paths.</summary>
        public static bool IsMediaFile(string path) => IsSupportedMediaPath(path);

        private static bool HasExtensionIn(string path, HashSet<string> set)
        {
            if (string.IsNullOrWhiteSpace(path) || IsWebPath(path)) return false;
            var ext = Path.GetExtension(path.Trim());
            return !string.IsNullOrEmpty(ext) && set.Contains(ext);
        }

        private static bool IsWebPath(string path)
        {
            var p = path.TrimStart();
            return p.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || p.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the file can be heard: audio files always, video files when their
        /// container lists an audio stream (read once per path with TagLib; unreadable
        /// containers count as having sound). Images and unknown types are false.
        /// </summary>
        public static bool HasAudioTrack(string path)
        {
            if (IsAudioPath(path)) return true;
            if (!IsVideoPath(path)) return false;
            return AudioTrackCache.GetOrAdd(path, ProbeAudioTrack);
        }

        private static bool ProbeAudioTrack(string path)
        {
            try
            {
                using var file = TagLib.File.Create(path);
                var codecs = file.Properties?.Codecs?.Where(c => c != null).ToList();
                if (codecs == null || codecs.Count == 0) return true;
                return codecs.Any(c => (c.MediaTypes & TagLib.MediaTypes.Audio) != 0);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>Duration as display text: "m:ss", or "h:mm:ss" from one hour.</summary>
        public static string FormatDurationText(TimeSpan duration)
        {
            if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
            int hours = (int)duration.TotalHours;
            return hours >= 1
                ? $"{hours}:{duration.Minutes:00}:{duration.Seconds:00}"
                : $"{duration.Minutes}:{duration.Seconds:00}";
        }

        /// <summary>
        /// Reads the duration of a video or audio file from Windows' file properties, as
        /// display text. Null for images, unknown types or a zero duration.
        /// </summary>
        public static async Task<string> GetDuration(StorageFile file)
        {
            if (file == null) return null;
            TimeSpan duration;
            if (IsAudioPath(file.Path) || IsAudioPath(file.Name))
                duration = (await file.Properties.GetMusicPropertiesAsync()).Duration;
            else if (IsVideoPath(file.Path) || IsVideoPath(file.Name))
                duration = (await file.Properties.GetVideoPropertiesAsync()).Duration;
            else
                return null;
            return duration > TimeSpan.Zero ? FormatDurationText(duration) : null;
        }

        /// <summary>Opens Explorer with the file selected (or its folder when the file is gone).</summary>
        public static void OpenInExplorer(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                if (File.Exists(path) || Directory.Exists(path))
                {
                    Process.Start("explorer.exe", $"/select,\"{path}\"");
                    return;
                }
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    Process.Start("explorer.exe", $"\"{folder}\"");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log($"OpenInExplorer failed for '{path}'", ex);
            }
        }

        /// <summary>Opens a folder in Explorer.</summary>
        public static void OpenFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) return;
            try
            {
                if (Directory.Exists(folderPath))
                    Process.Start("explorer.exe", $"\"{folderPath}\"");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log($"OpenFolder failed for '{folderPath}'", ex);
            }
        }

        /// <summary>
        /// True when a picked folder cannot be a library folder because its own name ends in
        /// an extension: a media extension (the type rules would take the folder for a file)
        /// or a shell namespace junction ("Name.{GUID}").
        /// </summary>
        public static Task<bool> HasBlockedExtensionsFolder(StorageFolder folder)
        {
            if (folder == null) return Task.FromResult(false);
            var name = !string.IsNullOrEmpty(folder.Path)
                ? Path.GetFileName(folder.Path.TrimEnd('\\', '/'))
                : folder.Name;
            if (string.IsNullOrEmpty(name)) return Task.FromResult(false);

            string ext = Path.GetExtension(name);
            bool blocked = IsSupportedMediaPath(name)
                || (ext.Length > 2 && ext[1] == '{' && ext.EndsWith("}", StringComparison.Ordinal));
            if (blocked)
                StartupDiagnostics.Log($"Folder refused, its name has a blocked extension: '{folder.Path}'");
            return Task.FromResult(blocked);
        }

        /// <summary>Records a played path (local file or web URL) in the play history.</summary>
        public static void AddToHistory(string path) => HistoryStore.Add(path);
    }
}
