/*
 * Exposes a debug switch that turns thumbnails off, read once from an environment variable and
 * cached for the rest of the process.
 */
using VallaTix.Services;
using System;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Debug switches, read from environment variables at first use:
    /// PRISARIX_NOTHUMBS=1.
    /// </summary>
    public static class AppSwitches
    {
        private static bool _logged;

        public static bool NoThumbnails
        {
            get
            {
                // A value of -1 means the variable has not been read yet. Only the exact text "1"
                // turns the switch on, and the log mark is written once.
                if (_noThumbnails == -1)
                {
                    _noThumbnails = string.Equals(Environment.GetEnvironmentVariable("PRISARIX_NOTHUMBS"), "1", StringComparison.Ordinal) ? 1 : 0;
                    if (!_logged) { _logged = true; PerfLog.Mark($"AppSwitches: NoThumbnails={NoThumbnails}"); }
                }
                return _noThumbnails == 1;
            }
        }

        private static int _noThumbnails = -1;
    }
}
