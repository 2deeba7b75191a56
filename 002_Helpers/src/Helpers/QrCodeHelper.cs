using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;

namespace VallaTix.Helpers
{
    /// <summary>Draws a QR code (black on white) as a bitmap for the UI.</summary>
    public static class QrCodeHelper
    {
        /// <summary>A <paramref name="size"/> x <paramref name="size"/> pixel QR code of <paramref name="text"/>
        /// with a white border of <paramref name="borderModules"/> modules.</summary>
        public static WriteableBitmap GenerateQrBitmap(string text, int size, int borderModules)
        {
            using var generator = new QRCodeGenerator();
            var matrix = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
            const int builtInQuietZone = 4;
            int crop = Math.Max(0, builtInQuietZone - borderModules);
            int modules = matrix.Count - 2 * crop;

            var pixels = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool dark = matrix[crop + y * modules / size][crop + x * modules / size];
                    byte value = dark ? (byte)0 : (byte)255;
                    int i = (y * size + x) * 4;
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = value;
                    pixels[i + 3] = 255;
                }
            }

            var bitmap = new WriteableBitmap(size, size);
            using (Stream stream = bitmap.PixelBuffer.AsStream())
            {
                stream.Write(pixels, 0, pixels.Length);
            }
            bitmap.Invalidate();
            return bitmap;
        }
    }
}
