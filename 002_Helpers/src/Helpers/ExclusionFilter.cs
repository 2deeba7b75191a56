/*
 * Decides whether a path falls under any library exclusion by comparing it, case-insensitively,
 * with each stored path.
 */
using System;
using System.Collections.Generic;
using VallaTix.Database;

namespace VallaTix.Helpers
{
    /// <summary>The rule of the library's exclusions: an excluded file, or anything under an excluded folder.</summary>
    public static class ExclusionFilter
    {
        public static bool IsPathExcluded(string path, IEnumerable<ExcludedPathData> exclusions)
        {
            if (string.IsNullOrEmpty(path) || exclusions == null) return false;
            foreach (var ex in exclusions)
            {
                if (string.IsNullOrEmpty(ex.Path)) continue;
                if (string.Equals(ex.Path, path, StringComparison.OrdinalIgnoreCase)) return true;
                // Trailing separators are trimmed and one backslash is appended, so excluding
                // C:\Media matches C:\Media\a.mp4 but not C:\Media2\a.mp4.
                if (ex.IsDirectory && path.StartsWith(ex.Path.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
