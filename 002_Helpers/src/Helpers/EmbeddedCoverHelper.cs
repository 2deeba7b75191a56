using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The picture embedded in a media file as a bitmap for the player's cover. The last bitmap is
    /// kept: asking again for the same path (and cover version) returns the same instance.
    /// </summary>
    public static class EmbeddedCoverHelper
    {
        /// <summary>Decode width: ample for the music player's cover, far below a full-size decode.</summary>
        private const int DecodePixelWidth = 512;

        private static string _lastPath;
        private static int _lastVersion;
        private static BitmapImage _lastBitmap;

        /// <summary>
        /// Reads the embedded picture of <paramref name="path"/> on a worker thread and decodes it
        /// into a <see cref="BitmapImage"/> on the UI thread. Call it from the UI thread. Null when
        /// the file has no embedded picture or it cannot be decoded.
        /// </summary>
        public static async Task<BitmapImage> GetEmbeddedCoverBitmapOnUiThreadAsync(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;

            int version = CoverArtResolver.GetVersion(path);
            if (_lastBitmap != null && version == _lastVersion
                && string.Equals(path, _lastPath, StringComparison.OrdinalIgnoreCase))
                return _lastBitmap;

            var bytes = await Task.Run(() => CoverArtResolver.ReadEmbeddedCover(path));
            if (bytes == null || bytes.Length == 0) return null;

            return await DispatcherHelper.ExecuteOnUIThreadAsync(async () =>
            {
                try
                {
                    using var stream = await Extensions.IVideoFolderExtensions.ToStreamAsync(bytes);

                    var bitmap = new BitmapImage { DecodePixelWidth = DecodePixelWidth };
                    await bitmap.SetSourceAsync(stream);
                    _lastPath = path;
                    _lastVersion = version;
                    _lastBitmap = bitmap;
                    return bitmap;
                }
                catch
                {
                    return null;
                }
            });
        }
    }
}
