/*
 * Decodes one image ahead of time and hands it to the first caller that asks for the same path.
 * PreDecode starts at most one background decode, and its result is kept as a single cached bitmap
 * that replaces and disposes any earlier one. WaitPreDecodedAsync takes the cached bitmap or
 * awaits the running decode and passes ownership to the caller. It returns null when nothing
 * matches, so the caller decodes the image itself.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace VallaTix.Services
{
    public static class ImageDecodeService
    {
        private static readonly object Sync = new();
        private static SoftwareBitmap? _predecoded;
        private static string? _predecodedPath;
        private static Task<SoftwareBitmap?>? _inFlight;

        public static void PreDecode(string path)
        {
            if (string.IsNullOrEmpty(path)) return;

            lock (Sync)
            {
                if (_inFlight != null)
                {
                    StartupDiagnostics.Log($"ImageDecodeService: PreDecode skipped (already in flight)");
                    return;
                }
                StartupDiagnostics.Log($"ImageDecodeService: PreDecode started ({Path.GetFileName(path)})");
                _inFlight = DecodeAsync(path);
                // DecodeAsync runs its finally block under this same reentrant lock. If the decode
                // finished synchronously, the field was cleared before this assignment, so the
                // completed task is cleared here.
                if (_inFlight.IsCompleted) _inFlight = null;
            }
        }

        private static async Task<SoftwareBitmap?> DecodeAsync(string path)
        {
            try
            {
                using var fs = File.OpenRead(path).AsRandomAccessStream();
                var decoder = await BitmapDecoder.CreateAsync(fs);
                var bitmap = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

                lock (Sync)
                {
                    // Only one bitmap is cached: a newer decode disposes the previous one.
                    if (_predecoded != null && !ReferenceEquals(_predecoded, bitmap))
                    {
                        _predecoded.Dispose();
                        _predecoded = null;
                        _predecodedPath = null;
                    }
                    if (_predecoded == null)
                    {
                        _predecoded = bitmap;
                        _predecodedPath = path;
                    }
                }
                return bitmap;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Clearing the task lets the next PreDecode start a new decode, including after a
                // failure.
                lock (Sync) _inFlight = null;
            }
        }

        public static async Task<SoftwareBitmap?> WaitPreDecodedAsync(string path)
        {
            Task<SoftwareBitmap?>? inFlight;
            lock (Sync)
            {
                // The path match ignores case. A hit removes the bitmap from the cache, so the
                // cache no longer disposes it.
                if (_predecoded != null
                    && string.Equals(_predecodedPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    var bmp = _predecoded;
                    _predecoded = null;
                    _predecodedPath = null;
                    StartupDiagnostics.Log($"ImageDecodeService: WaitPreDecoded consumed ready bitmap");
                    return bmp;
                }
                inFlight = _inFlight;
            }

            if (inFlight == null)
            {
                StartupDiagnostics.Log($"ImageDecodeService: WaitPreDecoded no task -> fallback decode");
                return null;
            }

            StartupDiagnostics.Log($"ImageDecodeService: WaitPreDecoded awaiting in-flight task");
            var result = await inFlight;
            lock (Sync)
            {
                // The awaited decode may have been for another path, or its bitmap may have been
                // replaced; the path check decides whether the result belongs to this caller.
                if (result != null
                    && string.Equals(_predecodedPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    _predecoded = null;
                    _predecodedPath = null;
                    StartupDiagnostics.Log($"ImageDecodeService: WaitPreDecoded consumed awaited bitmap");
                    return result;
                }
            }

            lock (Sync)
            {
                // On a mismatch the cached bitmap is disposed rather than kept for a later
                // request.
                if (_predecoded != null)
                {
                    _predecoded.Dispose();
                    _predecoded = null;
                    _predecodedPath = null;
                }
            }
            StartupDiagnostics.Log($"ImageDecodeService: WaitPreDecoded mismatch -> evicted + null");
            return null;
        }

        public static void Clear()
        {
            // Disposes the cached bitmap but leaves any running decode alone.
            lock (Sync)
            {
                _predecoded?.Dispose();
                _predecoded = null;
                _predecodedPath = null;
            }
        }
    }
}
