/*
 * Opens a modal dialog where the user pans and zooms a picture under a fixed square frame, then
 * saves the framed part as a 512×512 JPEG in the covers folder and returns that path, or null if
 * the user cancels. ShowAsync reads the pixel size, builds the canvas, dimmed overlay and zoom
 * slider, and centers the image. Drag and slider events update the shared static zoom and offset
 * fields and then call LayoutImage, which keeps the frame covered. On Accept, ExportCropAsync maps
 * the frame back to source pixels, copies those rows, resizes them with ResizeBilinear and encodes
 * the JPEG.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.UI;

namespace VallaTix.Helpers
{
    public static class CoverCropDialog
    {
        /// <summary>
        /// The 320-unit canvas holds a centered 280-unit frame, which leaves a 20-unit margin on
        /// each side; BuildFrame's shade width of 20 fills exactly that margin.
        /// </summary>
        private const double ContainerSize = 320;
        private const double FrameSize = 280;
        private const int OutputSize = 512;

        private static Canvas? _canvas;
        private static Image? _image;
        private static Slider? _zoomSlider;
        /// <summary>
        /// Pixel size of the source, read from the decoder in ShowAsync. It serves as a divisor for
        /// _baseSize and as the crop bounds in ExportCropAsync.
        /// </summary>
        private static double _nativeW = 1, _nativeH = 1;
        private static double _baseSize;
        private static double _zoom = 1;
        /// <summary>
        /// Top-left corner of the displayed image in canvas coordinates. The value may be negative
        /// when the image is larger than the canvas.
        /// </summary>
        private static double _offsetX, _offsetY;
        private static string? _sourcePath;

        public static async Task<string?> ShowAsync(StorageFile file)
        {
            if (file == null)
            {
                return null;
            }

            _sourcePath = file.Path;
            // The offsets are not reset here because LayoutImage(center: true) overwrites them
            // before the dialog appears.
            _zoom = 1;

            using (var stream = await file.OpenAsync(FileAccessMode.Read))
            {
                var decoder = await BitmapDecoder.CreateAsync(stream);
                _nativeW = decoder.PixelWidth;
                _nativeH = decoder.PixelHeight;
            }
            // This is the scale at which the shorter side exactly fills the frame at zoom 1. For a
            // 1000×500 image, Max(0.28, 0.56) = 0.56, so the image shows at 560×280 and the frame
            // is always covered.
            _baseSize = Math.Max(FrameSize / _nativeW, FrameSize / _nativeH);

            _image = new Image
            {
                Source = new BitmapImage(new Uri(file.Path))
            };

            _canvas = new Canvas
            {
                Width = ContainerSize,
                Height = ContainerSize,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
                Clip = new RectangleGeometry { Rect = new Rect(0, 0, ContainerSize, ContainerSize) }
            };
            _canvas.Children.Add(_image);
            // Only translation is enabled, so drags arrive as deltas in Host_ManipulationDelta;
            // zoom changes come only from the slider.
            _canvas.ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateY;
            _canvas.ManipulationDelta += Host_ManipulationDelta;

            var overlay = BuildFrame();
            var stage = new Grid
            {
                Width = ContainerSize,
                Height = ContainerSize
            };
            stage.Children.Add(_canvas);
            // The overlay is added after the canvas so it draws on top. BuildFrame sets
            // IsHitTestVisible to false on it, so drags still reach the canvas underneath.
            stage.Children.Add(overlay);

            _zoomSlider = new Slider
            {
                Minimum = 1,
                Maximum = 4,
                StepFrequency = 0.01,
                Value = 1,
                Width = 200
            };

            var sliderThumb = new SolidColorBrush(Color.FromArgb(255, 224, 36, 124));
            var sliderThumbOver = new SolidColorBrush(Color.FromArgb(255, 255, 53, 142));
            var sliderThumbPressed = new SolidColorBrush(Color.FromArgb(255, 200, 29, 108));
            var sliderTrack = new SolidColorBrush(Color.FromArgb(255, 57, 67, 94));
            // These keys override the Slider's theme brushes for this slider only, so the thumb
            // and filled track use the accent colors in every state.
            _zoomSlider.Resources["SliderThumbBackground"] = sliderThumb;
            _zoomSlider.Resources["SliderThumbBackgroundPointerOver"] = sliderThumbOver;
            _zoomSlider.Resources["SliderThumbBackgroundPressed"] = sliderThumbPressed;
            _zoomSlider.Resources["SliderThumbBackgroundDisabled"] = sliderThumb;
            _zoomSlider.Resources["SliderTrackValueFill"] = sliderThumb;
            _zoomSlider.Resources["SliderTrackValueFillPointerOver"] = sliderThumbOver;
            _zoomSlider.Resources["SliderTrackValueFillPressed"] = sliderThumbPressed;
            _zoomSlider.Resources["SliderTrackValueFillDisabled"] = sliderThumb;
            _zoomSlider.Resources["SliderTrackBackground"] = sliderTrack;
            _zoomSlider.Resources["SliderTrackBackgroundPointerOver"] = sliderTrack;
            _zoomSlider.Resources["SliderTrackBackgroundPressed"] = sliderTrack;
            _zoomSlider.Resources["SliderTrackBackgroundDisabled"] = sliderTrack;
            _zoomSlider.Resources["SliderThumbWidth"] = 16.0;
            _zoomSlider.Resources["SliderThumbHeight"] = 16.0;
            _zoomSlider.ValueChanged += ZoomSlider_ValueChanged;

            var panel = new StackPanel();
            panel.Children.Add(stage);
            panel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(4, 12, 0, 0),
                Children =
                {
                    new TextBlock { Text = "Zoom", VerticalAlignment = VerticalAlignment.Center },
                    _zoomSlider
                }
            });

            var dialog = new ContentDialog
            {
                Title = "Crop cover art",
                Content = panel,
                PrimaryButtonText = "Accept",
                CloseButtonText = "Cancel"
            };
            // A ContentDialog needs a XamlRoot before it can show; this one comes from the main
            // window's content.
            dialog.XamlRoot = WindowHelper.MainWindow?.Content?.XamlRoot;

            DialogHelper.Apply(dialog, true);

            // The image is sized and centered before showing, so the first frame the user sees is
            // already laid out.
            LayoutImage(center: true);

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return null;
            }

            // Only the primary (Accept) button leads to an export; Cancel or any other close
            // returns null without writing a file.
            return await ExportCropAsync();
        }

        /// <summary>
        /// Builds four 140-alpha black bands along the edges plus a 2-unit white outline of the
        /// 280-unit frame in the middle, so the area that will be exported shows clearly.
        /// </summary>
        private static Grid BuildFrame()
        {
            double shade = 20;
            var dim = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));

            var overlay = new Grid { IsHitTestVisible = false };
            overlay.Children.Add(new Border { Background = dim, Height = shade, VerticalAlignment = VerticalAlignment.Top });
            overlay.Children.Add(new Border { Background = dim, Height = shade, VerticalAlignment = VerticalAlignment.Bottom });
            overlay.Children.Add(new Border { Background = dim, Width = shade, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Left });
            overlay.Children.Add(new Border { Background = dim, Width = shade, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Right });
            overlay.Children.Add(new Border
            {
                Width = FrameSize,
                Height = FrameSize,
                BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.White),
                BorderThickness = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            return overlay;
        }

        /// <summary>
        /// Derives the displayed size from _baseSize and _zoom, optionally centers the image, then
        /// clamps the offsets so no gap shows inside the frame. For example, with w = 560 and
        /// frameLeft = 20, _offsetX is held in [20 + 280 − 560, 20] = [−260, 20]; the centered
        /// value of −120 passes unchanged.
        /// </summary>
        private static void LayoutImage(bool center)
        {
            double w = _nativeW * _baseSize * _zoom;
            double h = _nativeH * _baseSize * _zoom;

            if (center)
            {
                _offsetX = (ContainerSize - w) / 2;
                _offsetY = (ContainerSize - h) / 2;
            }

            double frameLeft = (ContainerSize - FrameSize) / 2;
            double frameTop = (ContainerSize - FrameSize) / 2;
            // Math.Clamp throws if its minimum exceeds its maximum. That would happen here if
            // floating-point rounding left w a hair under FrameSize, so the clamp only runs when
            // the image spans the frame.
            if (w >= FrameSize)
            {
                _offsetX = Math.Clamp(_offsetX, frameLeft + FrameSize - w, frameLeft);
            }
            if (h >= FrameSize)
            {
                _offsetY = Math.Clamp(_offsetY, frameTop + FrameSize - h, frameTop);
            }

            _image!.Width = w;
            _image.Height = h;
            Canvas.SetLeft(_image, _offsetX);
            Canvas.SetTop(_image, _offsetY);
        }

        /// <summary>
        /// Adds the drag movement to the offsets and lets LayoutImage pull them back inside the
        /// allowed range. Marking the event handled stops it from bubbling to parent elements.
        /// </summary>
        private static void Host_ManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
        {
            _offsetX += e.Delta.Translation.X;
            _offsetY += e.Delta.Translation.Y;
            LayoutImage(center: false);
            e.Handled = true;
        }

        /// <summary>
        /// Zooms about the canvas center by keeping the image point under the center fixed. For
        /// example, with oldW = 560, _offsetX = −120 and cx = 160, relX = 280/560 = 0.5; at zoom 2
        /// the new width is 1120, so _offsetX becomes 160 − 560 = −400, which lies inside the clamp
        /// range [−820, 20].
        /// </summary>
        private static void ZoomSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Returns early if ShowAsync has not yet built the image and canvas.
            if (_image == null || _canvas == null)
            {
                return;
            }

            // Values below 1 are raised to 1, and changes under 0.0001 are ignored so that no
            // needless relayout happens.
            double newZoom = Math.Max(1.0, e.NewValue);
            if (Math.Abs(_zoom - newZoom) < 0.0001)
            {
                return;
            }

            double oldZoom = _zoom;
            double cx = ContainerSize / 2;
            double cy = ContainerSize / 2;
            double oldW = _nativeW * _baseSize * oldZoom;
            double oldH = _nativeH * _baseSize * oldZoom;
            double relX = oldW > 0 ? (cx - _offsetX) / oldW : 0.5;
            double relY = oldH > 0 ? (cy - _offsetY) / oldH : 0.5;

            _zoom = newZoom;
            // The first layout applies the new size; the offsets are then recomputed from relX and
            // relY and laid out again, which also clamps them.
            LayoutImage(center: false);

            double newW = _nativeW * _baseSize * newZoom;
            double newH = _nativeH * _baseSize * newZoom;
            _offsetX = cx - (relX * newW);
            _offsetY = cy - (relY * newH);
            LayoutImage(center: false);
        }

        /// <summary>
        /// Converts the frame's canvas position into source pixels by dividing by the display
        /// scale. With scale 0.56, _offsetX = −120 and _offsetY = 20 on a 1000×500 image, this
        /// gives cropX = 140/0.56 = 250, cropY = 0 and cropW = cropH = 500, so the region is x =
        /// 250, y = 0, 500×500.
        /// </summary>
        private static async Task<string?> ExportCropAsync()
        {
            double frameLeft = (ContainerSize - FrameSize) / 2;
            double scale = _baseSize * _zoom;

            double cropX = (frameLeft - _offsetX) / scale;
            double cropY = (frameLeft - _offsetY) / scale;
            double cropW = FrameSize / scale;
            double cropH = FrameSize / scale;

            cropX = Math.Clamp(cropX, 0, _nativeW - cropW);
            cropY = Math.Clamp(cropY, 0, _nativeH - cropH);
            int x = (int)Math.Max(0, Math.Floor(cropX));
            int y = (int)Math.Max(0, Math.Floor(cropY));
            // After Floor, the width is limited to the pixels left to the right of x and is kept
            // at least 1, so the row copies stay inside the source bitmap.
            int w = (int)Math.Max(1, Math.Min(Math.Round(cropW), _nativeW - x));
            int h = (int)Math.Max(1, Math.Min(Math.Round(cropH), _nativeH - y));

            var destFolderPath = CoverArtResolver.CoversFolder;
            Directory.CreateDirectory(destFolderPath);
            // The name uses the "N" GUID format (32 hex digits, no hyphens), so each export writes
            // a new file.
            string destPath = Path.Combine(destFolderPath, Guid.NewGuid().ToString("N") + ".jpg");

            var srcFile = await StorageFile.GetFileFromPathAsync(_sourcePath);
            using (var inStream = await srcFile.OpenAsync(FileAccessMode.Read))
            {
                var decoder = await BitmapDecoder.CreateAsync(inStream);
                // EXIF orientation is ignored and no transform is applied, so the pixel rows match
                // decoder.PixelWidth and the stride computed below.
                var pixelProvider = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Straight,
                    new BitmapTransform(),
                    ExifOrientationMode.IgnoreExifOrientation,
                    ColorManagementMode.DoNotColorManage);
                byte[] fullPixels = pixelProvider.DetachPixelData();
                uint srcW = decoder.PixelWidth;
                // The data is Bgra8, 4 bytes per pixel. The stride assumes the rows are tightly
                // packed at width × 4 bytes.
                int stride = (int)srcW * 4;

                byte[] cropped = new byte[w * h * 4];
                for (int row = 0; row < h; row++)
                {
                    // The start of source row y + row, shifted right by x pixels. Each copy moves
                    // one w-pixel row into the packed crop buffer.
                    int srcIndex = (y + row) * stride + x * 4;
                    Buffer.BlockCopy(fullPixels, srcIndex, cropped, row * w * 4, w * 4);
                }

                // The crop is roughly square, so scaling it to 512×512 keeps its proportions
                // nearly unchanged.
                byte[] resized = ResizeBilinear(cropped, w, h, OutputSize, OutputSize);

                var folder = await StorageFolder.GetFolderFromPathAsync(destFolderPath);
                var destFile = await folder.CreateFileAsync(Path.GetFileName(destPath), CreationCollisionOption.ReplaceExisting);
                using var outStream = await destFile.OpenAsync(FileAccessMode.ReadWrite);
                // Encoding settings come from CoverArtResolver.BuildJpegEncodingProperties, and
                // the pixels are written at 96 DPI.
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outStream, CoverArtResolver.BuildJpegEncodingProperties());
                encoder.SetPixelData(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Straight,
                    OutputSize,
                    OutputSize,
                    96, 96,
                    resized);
                await encoder.FlushAsync();
            }

            return destPath;
        }

        /// <summary>
        /// Maps each destination pixel to source coordinate i × ratio (aligned to the top-left, not
        /// the pixel center) and blends the four neighbors per channel. Because each result is a
        /// weighted average of bytes, it stays within 0–255.
        /// </summary>
        internal static byte[] ResizeBilinear(byte[] src, int srcW, int srcH, int dstW, int dstH)
        {
            byte[] dst = new byte[dstW * dstH * 4];
            double xRatio = srcW / (double)dstW;
            double yRatio = srcH / (double)dstH;

            for (int j = 0; j < dstH; j++)
            {
                double srcY = j * yRatio;
                int y0 = (int)srcY;
                // The second row is clamped to the last source row. For example, with srcH = 500
                // and dstH = 512, j = 511 gives srcY ≈ 499.02, y0 = 499 and y1 = 499, so the
                // bottom edge is never read past.
                int y1 = Math.Min(y0 + 1, srcH - 1);
                double yDiff = srcY - y0;

                for (int i = 0; i < dstW; i++)
                {
                    double srcX = i * xRatio;
                    int x0 = (int)srcX;
                    int x1 = Math.Min(x0 + 1, srcW - 1);
                    double xDiff = srcX - x0;

                    for (int c = 0; c < 4; c++)
                    {
                        byte p00 = src[(y0 * srcW + x0) * 4 + c];
                        byte p10 = src[(y0 * srcW + x1) * 4 + c];
                        byte p01 = src[(y1 * srcW + x0) * 4 + c];
                        byte p11 = src[(y1 * srcW + x1) * 4 + c];
                        double top = p00 + (p10 - p00) * xDiff;
                        double bottom = p01 + (p11 - p01) * xDiff;
                        // Blends the top and bottom horizontal results by the vertical fraction,
                        // then rounds to the nearest byte.
                        dst[(j * dstW + i) * 4 + c] = (byte)Math.Round(top + (bottom - top) * yDiff);
                    }
                }
            }
            return dst;
        }
    }
}
