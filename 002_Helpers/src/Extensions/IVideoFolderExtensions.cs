using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace VallaTix.Extensions
{
    /// <summary>
    /// Loads a library item's metadata from its file: the duration, and the cover thumbnail
    /// (custom cover, embedded or folder picture for audio; the shell's frame or picture for video
    /// and images, cropped to one eye for 3D side-by-side and over-under files), kept as a small JPEG.
    /// </summary>
    public static class IVideoFolderExtensions
    {
        /// <summary>Width the thumbnail is decoded at (the widest tile size).</summary>
        private const int ThumbnailDecodeWidth = 320;

        /// <summary>Longest edge asked of the shell; 3D files hold two eyes, so twice as much.</summary>
        private const uint ShellThumbnailSize = 512;
        private const uint ShellThumbnailSize3D = 1024;

        /// <summary>
        /// Reads the duration (video and audio) and the thumbnail of <paramref name="file"/> into
        /// <paramref name="video"/>. The cover bytes are kept on the item (see
        /// <see cref="Video.StoreThumbnailBytes"/>) so a later redraw decodes them from memory; the
        /// bitmap is set on the UI thread and the task completes once it is.
        /// </summary>
        public static async Task SetDurationAndThumbnailAsync(this Video video, StorageFile file)
        {
            if (video == null || file == null) return;
            var path = !string.IsNullOrEmpty(file.Path) ? file.Path : video.Path;

            if (string.IsNullOrEmpty(video.Duration) && (FileHelper.IsVideoPath(path) || FileHelper.IsAudioPath(path)))
            {
                string duration = null;
                try { duration = await FileHelper.GetDuration(file); }
                catch { }
                if (!string.IsNullOrEmpty(duration))
                    await DispatcherHelper.ExecuteOnUIThreadAsync(() => video.Duration = duration);
            }

            if (AppSwitches.NoThumbnails) return;

            byte[] bytes = null;
            try { bytes = await ReadThumbnailBytesAsync(video, file, path); }
            catch { }
            if (bytes == null || bytes.Length == 0) return;

            video.StoreThumbnailBytes(bytes);
            await DispatcherHelper.ExecuteOnUIThreadAsync(async () =>
            {
                try
                {
                    using var stream = await ToStreamAsync(bytes);
                    var bitmap = new BitmapImage { DecodePixelWidth = ThumbnailDecodeWidth };
                    await bitmap.SetSourceAsync(stream);
                    video.Thumbnail = bitmap;
                    MemoryHub.Pin(video);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Reloads the thumbnail of <paramref name="video"/> from its file even when one is shown or
        /// held in memory (after its stereo packing changed, which changes the crop).
        /// </summary>
        public static Task RefreshThumbnailForcedAsync(this Video video)
        {
            if (video == null || string.IsNullOrEmpty(video.Path)) return Task.CompletedTask;
            return video.RefreshCoverAsync();
        }

        private static async Task<byte[]> ReadThumbnailBytesAsync(Video video, StorageFile file, string path)
        {
            byte[] source;
            string stereoMode = StereoModes.TwoD;
            if (FileHelper.IsAudioPath(path))
            {
                // Custom cover, then the embedded picture, then a folder image; else whatever the shell has.
                source = await CoverArtResolver.GetCoverBytesAsync(path)
                    ?? await ReadShellThumbnailAsync(file, ThumbnailMode.MusicView, ShellThumbnailSize);
            }
            else if (CoverArtResolver.GetCustomCoverPath(path) is string custom)
            {
                source = await Task.Run(() => File.ReadAllBytes(custom));
            }
            else
            {
                stereoMode = StereoModes.Normalize(DbHelper.GetMediaStereoModeCached(path) ?? video.StereoMode);
                var mode = FileHelper.IsImagePath(path) ? ThumbnailMode.PicturesView : ThumbnailMode.VideosView;
                source = await ReadShellThumbnailAsync(file, mode, StereoModes.Is3D(stereoMode) ? ShellThumbnailSize3D : ShellThumbnailSize);
            }
            if (source == null || source.Length == 0) return null;

            try
            {
                return await NormalizeAsync(source, stereoMode) ?? source;
            }
            catch
            {
                // Undecodable here (the image control may still read it): keep the bytes as they are.
                return source;
            }
        }

        /// <summary>
        /// The shell's scaled image of the file (a video frame, the picture, the album art) as
        /// bytes. Null when the shell only has the file type's icon.
        /// </summary>
        private static async Task<byte[]> ReadShellThumbnailAsync(StorageFile file, ThumbnailMode mode, uint size)
        {
            using var thumbnail = await file.GetScaledImageAsThumbnailAsync(mode, size, ThumbnailOptions.ResizeThumbnail);
            if (thumbnail == null || thumbnail.Size == 0 || thumbnail.Type == ThumbnailType.Icon)
                return null;
            return await ReadAllAsync(thumbnail);
        }

        /// <summary>
        /// Re-encodes an image as a JPEG at most <see cref="ThumbnailDecodeWidth"/> pixels wide, so
        /// the bytes kept per item stay small. A 3D packing is cropped to one eye first: the left
        /// half of a side-by-side frame (the right half for SBS_RL, whose left eye is on the right)
        /// or the top half of an over-under frame.
        /// </summary>
        private static async Task<byte[]> NormalizeAsync(byte[] image, string stereoMode)
        {
            using var input = await ToStreamAsync(image);
            var decoder = await BitmapDecoder.CreateAsync(input);
            uint width = decoder.PixelWidth, height = decoder.PixelHeight;
            if (width < 2 || height < 2) return null;

            bool sideBySide = stereoMode == StereoModes.SbsLr || stereoMode == StereoModes.SbsRl;
            bool overUnder = stereoMode == StereoModes.TbOu;

            // The transform scales first and crops after, in scaled pixels.
            double eyeWidth = sideBySide ? width / 2.0 : width;
            double scale = Math.Min(1.0, ThumbnailDecodeWidth / eyeWidth);
            uint scaledWidth = Math.Max(2u, (uint)Math.Round(width * scale));
            uint scaledHeight = Math.Max(2u, (uint)Math.Round(height * scale));

            var bounds = new BitmapBounds { X = 0, Y = 0, Width = scaledWidth, Height = scaledHeight };
            if (sideBySide)
            {
                bounds.Width = scaledWidth / 2;
                if (stereoMode == StereoModes.SbsRl) bounds.X = bounds.Width;
            }
            else if (overUnder)
            {
                bounds.Height = scaledHeight / 2;
            }

            var transform = new BitmapTransform
            {
                ScaledWidth = scaledWidth,
                ScaledHeight = scaledHeight,
                Bounds = bounds,
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            var pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                transform,
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.ColorManageToSRgb);

            using var output = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output, CoverArtResolver.BuildJpegEncodingProperties());
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                bounds.Width, bounds.Height, 96, 96, pixels.DetachPixelData());
            await encoder.FlushAsync();
            return await ReadAllAsync(output);
        }

        private static async Task<byte[]> ReadAllAsync(IRandomAccessStream stream)
        {
            var size = (uint)stream.Size;
            if (size == 0) return null;
            var bytes = new byte[size];
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync(size);
            reader.ReadBytes(bytes);
            return bytes;
        }

        internal static async Task<InMemoryRandomAccessStream> ToStreamAsync(byte[] bytes)
        {
            var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                writer.DetachStream();
            }
            stream.Seek(0);
            return stream;
        }
    }
}
