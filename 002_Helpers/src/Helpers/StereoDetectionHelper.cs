/*
 * Decides a stereo layout label for a media file (SBS_LR, TB_OU or 2D) and stores it through
 * DbHelper. DetectStereoModeAsync tries sources in order and stops at the first answer: the
 * filename pattern, the stored value, a raw byte scan of the file's start and end checked by
 * MatchStereoKeywords, and, for non-video files, a pixel comparison of the decoded image halves in
 * CheckVisualParallaxAsync. Computed results, including the 2D fallback, are written back. A later
 * call without forceReanalysis therefore returns the stored value without scanning or decoding the
 * file.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using VallaTix.Database;

namespace VallaTix.Helpers;
///<Summary> Provides logic to detect the stereo format of media files using filename analysis, fast metadata header scanning, and fallback to exact visual parallax analysis. </Summary>
public static class StereoDetectionHelper
{
    ///<Summary> Attempts to detect the 3D format from filename patterns. </Summary>
    public static string DetectStereoModeFromFileName(string filePath)
    {
        return StereoModes.FromFileName(filePath);
    }

    ///<Summary> Detects the stereo mode, trusting the filename first (authoritative user intent), then the DB cache, then metadata header scanning, and finally visual parallax analysis. </Summary>
    public static async Task<string> DetectStereoModeAsync(string filePath, bool allowVisualParallax = true, bool forceReanalysis = false)
    {
        // Missing or empty paths return 2D without writing anything.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return "2D";
        }

        // 1. Filename detection always wins and is always persisted.
        string? namedMode = DetectStereoModeFromFileName(filePath);
        // The stored value is read first, so the write happens only when it differs (case
        // ignored). A filename pattern therefore overrides an earlier analysis result.
        if (namedMode is not null)
        {
            if (!string.Equals(DbHelper.GetMediaStereoModeCached(filePath), namedMode, StringComparison.OrdinalIgnoreCase))
            {
                await DbHelper.SetMediaStereoModeAsync(filePath, namedMode);
            }
            return namedMode;
        }

        // MONO_2D from the store is reported as 2D. The synchronous cached lookup is tried before
        // the asynchronous one; if both are empty, detection falls through to analysis.
        if (!forceReanalysis)
        {
            // 2. DB value from a previous analysis is trusted.
            string cached = DbHelper.GetMediaStereoModeCached(filePath);
            if (string.Equals(cached, "MONO_2D", StringComparison.OrdinalIgnoreCase))
            {
                cached = "2D";
            }
            if (!string.IsNullOrEmpty(cached)) return cached;

            cached = await DbHelper.GetMediaStereoModeAsync(filePath);
            if (string.Equals(cached, "MONO_2D", StringComparison.OrdinalIgnoreCase))
            {
                cached = "2D";
            }
            if (!string.IsNullOrEmpty(cached)) return cached;
        }
        else
        {
            // Forced reanalysis still keeps a previously stored 3D mode.
            string cached = DbHelper.GetMediaStereoModeCached(filePath);
            // Only a stored 2D, MONO_2D or empty value is analysed again; a stored SBS_LR or TB_OU
            // is returned unchanged. This branch checks only the synchronous lookup.
            if (!string.IsNullOrEmpty(cached) && !string.Equals(cached, "2D", StringComparison.OrdinalIgnoreCase) && !string.Equals(cached, "MONO_2D", StringComparison.OrdinalIgnoreCase))
            {
                return cached;
            }
        }

        // 3. Fast metadata-header scan (no full decode) for in-file stereo markers.
        string? metaMode;
        try
        {
            // An I/O error while opening or reading the file is swallowed here, and detection
            // moves on to parallax probing.
            metaMode = ScanMetadataHeader(filePath);
            if (!string.IsNullOrEmpty(metaMode))
            {
                await DbHelper.SetMediaStereoModeAsync(filePath, metaMode);
                return metaMode;
            }
        }
        catch
        {
            // ignore and continue
        }

        // 4. Visual parallax probing only for non-video files.
        if (allowVisualParallax && !FileHelper.IsVideoPath(filePath))
        {
            // Videos, or calls with allowVisualParallax false, skip decoding and reach the 2D
            // fallback when the byte scan found nothing.
            try
            {
                metaMode = await CheckVisualParallaxAsync(filePath);
                if (!string.IsNullOrEmpty(metaMode))
                {
                    await DbHelper.SetMediaStereoModeAsync(filePath, metaMode);
                    return metaMode;
                }
            }
            catch
            {
                // ignore
            }
        }

        // Default fallback to 2D mono
        await DbHelper.SetMediaStereoModeAsync(filePath, "2D");
        return "2D";
    }

    ///<Summary> Scans the header and footer metadata chunks of the file to match `stereo_mode`, `sbs_lr`, `side-by-side`, or similar tags. </Summary>
    private static string? ScanMetadataHeader(string filePath)
    {
        using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Files under 64 bytes are skipped. The first 128 KB (131072 bytes) are always searched,
        // and the last 64 KB only when the file exceeds 512 KB (524288 bytes). A 300 KB file, for
        // example, is searched only in its first 128 KB.
        long length = stream.Length;
        if (length < 64) return null;

        // Read first 128KB
        int bytesToRead = (int)Math.Min(length, 131072);
        byte[] header = new byte[bytesToRead];
        int read = stream.Read(header, 0, bytesToRead);

        if (read > 0)
        {
            // Bytes are decoded as UTF-8 and lower-cased, so ASCII tag text inside binary data is
            // matched without regard to case. Non-text bytes become replacement characters, which
            // appear in no keyword.
            string headerStr = Encoding.UTF8.GetString(header, 0, read).ToLowerInvariant();
            string? match = MatchStereoKeywords(headerStr);
            if (match is not null) return match;
        }

        // Read last 64KB if file is large
        if (length > 524288)
        {
            // Because length is above 524288 here, the minimum is always 65536, and header and
            // footer never overlap. A 1048576-byte file is read from offset 983040 to its end.
            int footerBytes = (int)Math.Min(length, 65536);
            _ = stream.Seek(length - footerBytes, SeekOrigin.Begin);
            byte[] footer = new byte[footerBytes];
            int footerRead = stream.Read(footer, 0, footerBytes);
            if (footerRead > 0)
            {
                string footerStr = Encoding.UTF8.GetString(footer, 0, footerRead).ToLowerInvariant();
                string? match = MatchStereoKeywords(footerStr);
                if (match is not null) return match;
            }
        }

        return null;
    }

    ///<Summary> Matches keywords in metadata text against known stereo-mode tags. </Summary>
    private static string? MatchStereoKeywords(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;

        // The top-bottom words first: a generic tag (stereo_mode, stereoscopic) may hold them.
        if (text.Contains("\"top-bottom\"") || text.Contains("\"over-under\"") || text.Contains("top_bottom")
            || text.Contains("over_under") || text.Contains("\"tb_ou\"") || text.Contains("half-ou"))
        {
            return "TB_OU";
        }

        // Besides the explicit side-by-side words, the generic markers stereo_mode, stereoscopic
        // and stereoimage also give SBS_LR, so a stereo-tagged file with no top-bottom word is
        // labelled side-by-side. Quoted forms such as "sbs" need the quotes in the text, while
        // _sbs, -sbs and .sbs match anywhere as substrings.
        if (text.Contains("\"sbs\"") || text.Contains("_sbs") || text.Contains("-sbs") || text.Contains(".sbs")
            || text.Contains("stereoscopic") || text.Contains("side-by-side") || text.Contains("side_by_side")
            || text.Contains("stereo_mode") || text.Contains("half-sbs") || text.Contains("\"sbs_lr\"")
            || text.Contains("stereoimage"))
        {
            return "SBS_LR";
        }

        return null;
    }

    ///<Summary> Analyzes pixel color correlations (SBS_LR vs TB_OU) on 48x24 downscaled thumbnails of the image. </Summary>
    private static async Task<string?> CheckVisualParallaxAsync(string filePath)
    {
        // Opens the file and decodes it with the Windows imaging decoder. Any failure, including a
        // format the decoder cannot read, returns null, and images under 32x16 pixels are not
        // analysed.
        try
        {
            using FileStream fileStream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using IRandomAccessStream randomAccessStream = fileStream.AsRandomAccessStream();

            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(randomAccessStream);
            uint width = decoder.PixelWidth;
            uint height = decoder.PixelHeight;
            if (width < 32 || height < 16) return null;

            // The aspect ratio picks the test. 1920x1080 (1.78) and 1440x1080 (1.33) get the
            // side-by-side test, and 1080x1080 (1.0) gets the top-bottom test. 1200x1000 (1.2)
            // falls between 1.15 and 1.30, gets neither and returns null.
            double ratio = (double)width / height;

            if (ratio >= 1.30) // Strongly wide aspect ratio -> suspect Side-By-Side
            {
                // Scaling to 48x24 gives two 24x24 halves. Because EXIF orientation is respected,
                // the halves follow the image as displayed.
                BitmapTransform transform = new()
                {
                    ScaledWidth = 48,
                    ScaledHeight = 24,
                    InterpolationMode = BitmapInterpolationMode.Linear
                };

                PixelDataProvider provider = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
                byte[] pixels = provider.DetachPixelData();

                // 48 x 24 pixels x 4 bytes BGRA = 4608 bytes, the whole buffer that the indexing
                // below reads.
                if (pixels != null && pixels.Length >= 4608)
                {
                    const int stride = 48 * 4;

                    double leftRightDiff = 0;
                    double leftReverseDiff = 0;
                    double lumSum = 0;
                    // 576 = 24 x 24 pixel pairs, the divisor for averages over one half.
                    int count = 576;

                    bool hasStructure = false;
                    for (int y = 0; y < 24; y++)
                    {
                        int rowOffset = y * stride;
                        for (int x = 0; x < 24; x++)
                        {
                            // Each left pixel in column x is compared with the same position x+24
                            // in the right half and with the mirror column 47-x, which is 47 at
                            // x=0 and 24 at x=23. Luminance uses the 0.299/0.587/0.114 weights.
                            int offLeft = rowOffset + (x * 4);
                            int offRight = rowOffset + ((x + 24) * 4);
                            int offRightRev = rowOffset + ((47 - x) * 4);

                            byte lB = pixels[offLeft], lG = pixels[offLeft + 1], lR = pixels[offLeft + 2];
                            byte rB = pixels[offRight], rG = pixels[offRight + 1], rR = pixels[offRight + 2];
                            byte revB = pixels[offRightRev], revG = pixels[offRightRev + 1], revR = pixels[offRightRev + 2];

                            lumSum += (0.299 * lR) + (0.587 * lG) + (0.114 * lB);
                            leftRightDiff += (Math.Abs(lB - rB) + Math.Abs(lG - rG) + Math.Abs(lR - rR)) / 3.0;
                            leftReverseDiff += (Math.Abs(lB - revB) + Math.Abs(lG - revG) + Math.Abs(lR - revR)) / 3.0;
                        }

                        // After six rows (24 x 6 = 144 pairs), an average difference above 32
                        // means the halves clearly differ. The loop then stops and no side-by-side
                        // result is returned.
                        if (y == 5 && (leftRightDiff / (24 * 6)) > 32.0)
                        {
                            hasStructure = true;
                            break;
                        }
                    }

                    if (!hasStructure)
                    {
                        double avgLR = leftRightDiff / count;
                        double avgRev = leftReverseDiff / count;
                        double mean = lumSum / count;

                        // Luminance variance over the left half only. Requiring more than 100 (a
                        // standard deviation above 10) rejects flat images, whose halves match
                        // trivially.
                        double variance = 0;
                        for (int y = 0; y < 24; y++)
                        {
                            int rowOffset = y * stride;
                            for (int x = 0; x < 24; x++)
                            {
                                int offset = rowOffset + (x * 4);
                                byte b = pixels[offset], g = pixels[offset + 1], r = pixels[offset + 2];
                                double lum = (0.299 * r) + (0.587 * g) + (0.114 * b);
                                variance += (lum - mean) * (lum - mean);
                            }
                        }
                        variance /= count;

                        // Standard SBS: right half matches left half closely, better than the mirrored halves, on a textured image.
                        bool closeMatch = avgLR < 22.0 && avgLR < avgRev && variance > 100;
                        // Accepts a weaker match when the mirrored difference is more than twice
                        // as large: avgLR 28 with avgRev 60 passes (56 < 60), while avgLR 28 with
                        // avgRev 50 does not.
                        bool clearAdvantage = avgLR < 32.0 && avgLR * 2 < avgRev && variance > 100;
                        if (closeMatch | clearAdvantage)
                        {
                            return "SBS_LR";
                        }
                    }
                }
            }
            else if (ratio <= 1.15) // Near-square aspect ratio -> suspect Top-Bottom
            {
                // Scaling to 24x48 gives a 24x24 top half (rows 0-23) and a bottom half (rows
                // 24-47), each 2304 bytes.
                BitmapTransform transform = new()
                {
                    ScaledWidth = 24,
                    ScaledHeight = 48,
                    InterpolationMode = BitmapInterpolationMode.Linear
                };

                PixelDataProvider provider = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
                byte[] pixels = provider.DetachPixelData();

                if (pixels != null && pixels.Length >= 4608)
                {
                    const int stride = 24 * 4;
                    // Byte offset where the bottom half starts: 24 rows x 96 bytes = 2304.
                    int yOffsetEnd = 24 * stride;

                    double topBottomDiff = 0;
                    int count = 576;

                    bool hasStructure = false;
                    for (int y = 0; y < 24; y++)
                    {
                        int rowOffsetTop = y * stride;
                        int rowOffsetBottom = yOffsetEnd + (y * stride);

                        for (int x = 0; x < 24; x++)
                        {
                            int offTop = rowOffsetTop + (x * 4);
                            int offBot = rowOffsetBottom + (x * 4);

                            byte tR = pixels[offTop], tG = pixels[offTop + 1], tB = pixels[offTop + 2];
                            byte bR = pixels[offBot], bG = pixels[offBot + 1], bB = pixels[offBot + 2];

                            topBottomDiff += (Math.Abs(tR - bR) + Math.Abs(tG - bG) + Math.Abs(tB - bB)) / 3.0;
                        }

                        // Same six-row early exit as in the side-by-side test.
                        if (y == 5 && (topBottomDiff / (24 * 6)) > 32.0)
                        {
                            hasStructure = true;
                            break;
                        }
                    }

                    if (!hasStructure)
                    {
                        double avgTB = topBottomDiff / count;
                        // Unlike the side-by-side test, there is no mirrored comparison. A match
                        // needs avgTB under 22 and top-half luminance variance over 100; the 35
                        // limit only decides whether the variance passes run at all.
                        if (avgTB < 35.0)
                        {
                            // Mean and variance are computed in two separate passes over the top
                            // half only.
                            double mean = 0;
                            for (int y = 0; y < 24; y++)
                            {
                                int rowOffset = y * stride;
                                for (int x = 0; x < 24; x++)
                                {
                                    int offset = rowOffset + (x * 4);
                                    byte b = pixels[offset], g = pixels[offset + 1], r = pixels[offset + 2];
                                    double lum = (0.299 * r) + (0.587 * g) + (0.114 * b);
                                    mean += lum;
                                }
                            }
                            mean /= count;

                            double variance = 0;
                            for (int y = 0; y < 24; y++)
                            {
                                int rowOffset = y * stride;
                                for (int x = 0; x < 24; x++)
                                {
                                    int offset = rowOffset + (x * 4);
                                    byte b = pixels[offset], g = pixels[offset + 1], r = pixels[offset + 2];
                                    double lum = (0.299 * r) + (0.587 * g) + (0.114 * b);
                                    variance += (lum - mean) * (lum - mean);
                                }
                            }
                            variance /= count;

                            if (avgTB < 22.0 && variance > 100)
                            {
                                return "TB_OU";
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            return null;
        }

        return null;
    }
}
