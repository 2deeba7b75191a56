/*
 * Reports the running assembly's version in several string forms and compares version strings,
 * treating missing or unparseable parts as zero.
 */
using System;
using System.Reflection;

namespace VallaTix.Helpers
{
    public static class AppInfoHelper
    {
        private static Version? _cachedVersion;

        public static Version CurrentVersion
        {
            get
            {
                if (_cachedVersion == null)
                {
                    var asm = Assembly.GetExecutingAssembly();
                    var v = asm.GetName().Version ?? new Version(1, 0, 1, 0);
                    // A Version's Build and Revision can be -1 when they are not given, so
                    // clamping to 0 keeps the formatted strings numeric; a version of 2.1 becomes
                    // 2.1.0.0.
                    _cachedVersion = new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
                }
                return _cachedVersion;
            }
        }

        public static string VersionString => $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";
        public static string FullVersionString => $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}.{CurrentVersion.Revision}";
        public static string FormattedVersion => "v" + VersionString;

        public static Version Parse(string? versionStr)
        {
            if (string.IsNullOrWhiteSpace(versionStr)) return new Version(0,0,0,0);
            versionStr = versionStr.Trim().TrimStart('v', 'V');
            var parts = versionStr.Split('.');
            int major = 0, minor = 0, build = 0, revision = 0;
            if (parts.Length > 0 && int.TryParse(parts[0], out int v1)) major = v1;
            if (parts.Length > 1 && int.TryParse(parts[1], out int v2)) minor = v2;
            if (parts.Length > 2 && int.TryParse(parts[2], out int v3)) build = v3;
            if (parts.Length > 3 && int.TryParse(parts[3], out int v4)) revision = v4;
            return new Version(major, minor, build, revision);
        }

        public static bool IsNewer(string? remoteVersion, string? currentVersion = null)
        {
            var r = Parse(remoteVersion);
            var c = string.IsNullOrEmpty(currentVersion) ? CurrentVersion : Parse(currentVersion);
            return r > c;
        }
    }
}
