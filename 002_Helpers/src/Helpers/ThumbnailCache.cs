using System;
using System.IO;
using System.Text;

namespace VallaTix.Helpers;

/// <summary>
/// Disk cache for the gallery thumbnails.
///
/// Location:
///   {LocalDataFolder}\gallerythumbs\{mediaId}_t2{extension}
/// Private mode: {LocalDataFolder}\private\gallerythumbs\{mediaId}_t2{extension}
///
/// File names carry the pipeline version suffix; files without the current
/// suffix are purged in the background.
/// </summary>
internal static class ThumbnailCache
{
    private const string FolderName = "gallerythumbs";
    private const string PipelineVersion = "t2";

    private static readonly object SyncRoot = new();
    private static string? _folder;
    private static bool _resolved = false;
    private static bool _cachedPrivate = false;
    private static bool _legacyPurgeStarted = false;

    /// <summary>Active folder (resolved on first use and whenever privacy mode changes).</summary>
    public static string Folder
    {
        get
        {
            lock (SyncRoot)
            {
                // Re-resolves whenever privacy mode differs from the mode last seen, so private
                // and normal thumbnails never share a folder. The check and the three field
                // updates sit under SyncRoot so threads cannot interleave them.
                if (!_resolved || _folder == null || _cachedPrivate != PrivacyManager.IsPrivate)
                {
                    _folder = ResolveFolder();
                    _cachedPrivate = PrivacyManager.IsPrivate;
                    _resolved = true;
                }
                return _folder!;
            }
        }
    }

    /// <summary>Target file path for a media id and extension.</summary>
    public static string FileFor(string mediaId, string extension)
        => Path.Combine(Folder, mediaId + "_" + PipelineVersion + extension);

    // ── Provenance stamp (anti-stale) ──────────────
    //
    // The cache file is stamped with the source's identity (last-write time +
    // size), appended after the JPEG data, and a hit is trusted only when the
    // stamp matches the source file being displayed. A thumbnail cached for a
    // different or changed source is therefore never treated as current.

    /// <summary>Appended to every thumbnail JPEG (after the image data; decoders ignore it).</summary>
    private const string ProvenanceMarker = "\nPRISARIX1|";
    /// <summary>
    /// Size of the tail window scanned by IsCurrent. The longest stamp is 11 marker chars, up to 19
    /// tick digits, "|", and up to 19 size digits, which makes 50 bytes and fits inside 96.
    /// </summary>
    private const int    ProvenanceMaxLength = 96;

    /// <summary>Identity stamp of the source file as displayed: mtime ticks + size bytes.</summary>
    private static string? BuildProvenance(string sourcePath)
    {
        try
        {
            var fi = new FileInfo(sourcePath);
            if (!fi.Exists) return null;
            // Example: ticks 638000000000000000 and size 52341 give
            // "\nPRISARIX1|638000000000000000|52341". Any change to mtime or size changes the
            // stamp.
            return ProvenanceMarker + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Appends the provenance stamp to JPEG bytes about to be cached.</summary>
    public static byte[] Stamp(byte[] jpeg, string sourcePath)
    {
        // Null or empty input comes back as the same reference, unstamped.
        if (jpeg == null || jpeg.Length == 0) return jpeg!;
        var stamp = BuildProvenance(sourcePath);
        // No source stamp available -> keep the bytes unstamped.
        if (stamp == null) return jpeg;
        // Marker and digits are pure ASCII, so the byte count equals the string length.
        var tail = Encoding.ASCII.GetBytes(stamp);
        var output = new byte[jpeg.Length + tail.Length];
        Buffer.BlockCopy(jpeg, 0, output, 0, jpeg.Length);
        Buffer.BlockCopy(tail, 0, output, jpeg.Length, tail.Length);
        return output;
    }

    /// <summary>True when the cached bytes match the source file as displayed now.</summary>
    public static bool IsCurrent(byte[] jpeg, string sourcePath)
    {
        if (jpeg == null || jpeg.Length == 0 || string.IsNullOrEmpty(sourcePath)) return false;
        try
        {
            // The stamp must be the very last bytes of the data. Substring(markerIndex) runs to
            // the end, so trailing bytes after the stamp make the comparison fail.
            var window = Math.Min(ProvenanceMaxLength, jpeg.Length);
            var tail = Encoding.ASCII.GetString(jpeg, jpeg.Length - window, window);
            // LastIndexOf picks the final marker, so marker-like bytes earlier in the image data
            // inside the window are ignored.
            var markerIndex = tail.LastIndexOf(ProvenanceMarker, StringComparison.Ordinal);
            if (markerIndex < 0) return false;
            // BuildProvenance returns null when the source is missing or unreadable. The
            // comparison is then false, so no hit is reported.
            return string.Equals(tail.Substring(markerIndex), BuildProvenance(sourcePath), StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// File-based flavour: checks provenance by reading ONLY the last bytes of
    /// the cached file — never loads the whole thumbnail.
    /// </summary>
    public static bool IsCurrent(string mediaId, string sourcePath)
    {
        if (string.IsNullOrEmpty(mediaId) || string.IsNullOrEmpty(sourcePath)) return false;
        try
        {
            // Only the ".jpg" file in the currently active folder (private or normal) is checked.
            var cachePath = FileFor(mediaId, ".jpg");
            if (!File.Exists(cachePath)) return false;
            // FileShare.ReadWrite lets the check open the file while another handle is writing it.
            using var stream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Capping at 96 keeps the cast from long to int in range.
            var window = (int)Math.Min(ProvenanceMaxLength, stream.Length);
            if (window <= 0) return false;
            stream.Seek(-window, SeekOrigin.End);
            var bytes = new byte[window];
            // Only the bytes actually returned are decoded. A short read gives a shorter tail that
            // must still end with the full stamp.
            var read = stream.Read(bytes, 0, window);
            var tail = Encoding.ASCII.GetString(bytes, 0, read);
            var markerIndex = tail.LastIndexOf(ProvenanceMarker, StringComparison.Ordinal);
            if (markerIndex < 0) return false;
            return string.Equals(tail.Substring(markerIndex), BuildProvenance(sourcePath), StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the cached thumbnail for a media id, if present.
    /// </summary>
    public static void Invalidate(string mediaId)
    {
        if (string.IsNullOrEmpty(mediaId)) return;
        try
        {
            var cachePath = FileFor(mediaId, ".jpg");
            // Delete errors, such as a locked file, are swallowed and leave the file in place.
            if (File.Exists(cachePath)) File.Delete(cachePath);
        }
        catch
        {
        }
    }

    private static string ResolveFolder()
    {
        var path = PrivacyManager.IsPrivate
            ? Path.Combine(AppSettings.LocalDataFolder, "private", FolderName)
            : Path.Combine(AppSettings.LocalDataFolder, FolderName);

        // TryPrepare's result is not checked. The path is returned whether or not the directory
        // could be created.
        TryPrepare(path);
        // The purge starts at most once per process. A later privacy switch resolves a new folder
        // but does not purge it.
        StartStalePurge(path);
        return path!;
    }

    private static bool TryPrepare(string? path)
    {
        try
        {
            Directory.CreateDirectory(path!);
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// One-shot background purge of thumbnails in the active folder that do
    /// not match the CURRENT pipeline suffix, plus emptying of the default
    /// thumbnail folder when a different folder is active.
    /// Runs off the UI thread; files that cannot be deleted are skipped.
    /// </summary>
    private static void StartStalePurge(string activeFolder)
    {
        lock (SyncRoot)
        {
            // Flag is set under the lock, so only the first caller starts the background task.
            if (_legacyPurgeStarted) return;
            _legacyPurgeStarted = true;
        }

        string legacyFolder;
        try { legacyFolder = Path.Combine(AppSettings.LocalDataFolder, FolderName); }
        catch { return; }

        // With the private folder active, the default folder is emptied completely, current-suffix
        // files included. The comparison is case-insensitive, matching Windows paths.
        bool purgeLegacyFolder = !string.Equals(legacyFolder, activeFolder, StringComparison.OrdinalIgnoreCase);
        // In the active folder only "_t2.jpg" names survive. For example, "abc_t2.jpg" is kept,
        // while "abc_t1.jpg" and "abc_t2.png" are deleted.
        const string currentSuffix = "_" + PipelineVersion + ".jpg";

        System.Threading.Tasks.Task.Run(() =>
        {
            int removed = 0;

            if (purgeLegacyFolder)
            {
                try
                {
                    if (Directory.Exists(legacyFolder))
                    {
                        foreach (var file in Directory.GetFiles(legacyFolder))
                        {
                            // Per-file catch, so one locked file does not stop the rest.
                            try { File.Delete(file); removed++; } catch { }
                        }
                    }
                }
                catch
                {
                }
            }

            try
            {
                if (Directory.Exists(activeFolder))
                {
                    foreach (var file in Directory.GetFiles(activeFolder))
                    {
                        if (!file.EndsWith(currentSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(file); removed++; } catch { }
                        }
                    }
                }
            }
            catch
            {
            }

            // Logs only when something was actually deleted.
            if (removed > 0)
                VallaTix.Services.PerfLog.Mark($"ThumbnailCache: removed {removed} stale thumbnails (pipeline {PipelineVersion})");
        });
    }
}
