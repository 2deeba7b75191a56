/*
 * Maps loosely written stereoscopic layout strings onto four canonical tokens and answers
 * questions about them. Normalize is the core, and Is3D and BadgeText both go through it, so any
 * alias it accepts works for them too. FromFileName is separate: it scans a file name for
 * substrings and returns null, not 2D, when nothing matches.
 */
#pragma warning disable IDE1006

using System;

namespace VallaTix.Database
{
    /// <summary>
    /// Stereo mode tokens and helpers.
    /// </summary>
    public static class StereoModes
    {
        public const string TwoD = "2D";
        public const string SbsLr = "SBS_LR";
        public const string SbsRl = "SBS_RL";
        public const string TbOu = "TB_OU";

        /// <summary>Canonical token for any stored or passed value. Unknown values fall back to 2D.</summary>
        public static string Normalize(string mode)
        {
            // Null becomes empty and the text is trimmed and lowercased, so " SBS " and "sbs" both
            // give SBS_LR, and whitespace-only input lands on the empty case.
            switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "2d":
                case "2d_flat":
                case "mono_2d":
                case "mono":
                case "flat":
                case "mono2d":
                case "":
                    return TwoD;
                case "lr":
                case "hsbs":
                case "sbs_lr":
                case "mkx200":
                case "sbs":
                case "sbslr":
                case "3dsbs":
                case "half-sbs":
                case "half_sbs":
                case "full-sbs":
                case "full_sbs":
                    return SbsLr;
                case "rl":
                case "sbs_rl":
                case "sbsrl":
                    return SbsRl;
                case "ou":
                case "tb":
                case "outb":
                case "tbou":
                case "ou_tb":
                case "tb_ou":
                case "over-under":
                case "over_under":
                case "top-bottom":
                case "top_bottom":
                    return TbOu;
                default:
                    return TwoD;
            }
        }

        /// <summary>
        /// Everything except 2D aliases and unrecognized text counts as 3D; for example "tb"
        /// normalizes to TB_OU, so this returns true.
        /// </summary>
        public static bool Is3D(string mode) =>
            !string.Equals(Normalize(mode), TwoD, StringComparison.OrdinalIgnoreCase);

        /// <summary>Mode implied by the file name, or null when the name implies nothing.</summary>
        public static string FromFileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Only the name without its directory or extension is searched, and case is ignored.
            string name = System.IO.Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            // Right-left is checked first because "sbs_rl" also contains "sbs" and would otherwise
            // match the left-right rule below.
            if (name.Contains("sbs_rl") || name.Contains("sbsrl")) return SbsRl;
            if (name.Contains("sbs") || name.Contains("mkx200")) return SbsLr;
            if (name.Contains("tb_ou") || name.Contains("ou_tb") || name.Contains("tbou")
                || name.Contains("over-under") || name.Contains("over_under")
                || name.Contains("top-bottom") || name.Contains("top_bottom")
                || name.Contains("overunder") || name.Contains("topbottom"))
                return TbOu;
            return null;
        }

        /// <summary>The badge text for a mode.</summary>
        public static string BadgeText(string mode) =>
            string.Equals(Normalize(mode), TbOu, StringComparison.OrdinalIgnoreCase)
                ? "3D OU"
                : "3D";
    }
}
