using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace VallaTix.Services
{
    /// <summary>
    /// Toggles the per-user "start PrisarixPlayer with Windows" entry
    /// (HKCU\...\Run).
    /// </summary>
    public static class WinStartupService
    {
        private const string StartupRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupValueName = "PrisarixPlayer";

        /// <summary>
        /// True only for the installed copy (under Program Files). Other builds
        /// must never touch the startup entry, so it cannot end up pointing at a
        /// development executable.
        /// </summary>
        public static bool IsInstalledCopy()
        {
            try
            {
                string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath))
                    return false;
                string? programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                // The prefix test ignores case, as Windows paths do. The Program Files folder
                // returned depends on the process bitness.
                return !string.IsNullOrEmpty(programFiles)
                       && exePath!.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any failure while reading the module path counts as not installed, so callers
                // skip all registry writes.
                return false;
            }
        }

        /// <summary>
        /// Writes or deletes the Run value. It does nothing outside the installed copy, and errors
        /// are only logged.
        /// </summary>
        public static void SetStartWithWindows(bool enable)
        {
            if (!IsInstalledCopy())
            {
                StartupDiagnostics.Log($"SetStartWithWindows({enable}) skipped: not the installed copy (dev builds must not touch the logon entry)");
                return;
            }

            // CreateSubKey opens the Run key or creates it when absent, so enabling also works on
            // a fresh profile.
            try
            {
                using RegistryKey? runKey = Registry.CurrentUser.CreateSubKey(StartupRunKeyPath);
                if (enable)
                {
                    string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    // The path is quoted so it survives spaces. The format must match the expected
                    // value in EnsureOwnedEntryPath, or every start rewrites the entry.
                    if (!string.IsNullOrEmpty(exePath))
                        runKey?.SetValue(StartupValueName, $"\"{exePath}\" --tray");
                }
                else
                {
                    // A missing value is not an error, so disabling twice is harmless.
                    runKey?.DeleteValue(StartupValueName, throwOnMissingValue: false);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("SetStartWithWindows failed", ex);
            }
        }

        /// <summary>
        /// When the startup entry exists, keeps its path pointing at the running
        /// installed copy. Never creates an entry the user switched off -- we only
        /// fix a path we own.
        /// </summary>
        public static void EnsureOwnedEntryPath()
        {
            if (!IsInstalledCopy())
                return;
            try
            {
                string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath))
                    return;
                using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(StartupRunKeyPath, writable: true);
                if (runKey == null)
                    return;

                string? current = runKey.GetValue(StartupValueName) as string;
                if (string.IsNullOrEmpty(current))
                    return; // switched off by the user: leave it alone.

                string expected = $"\"{exePath}\" --tray";
                // Casing alone never triggers a rewrite; any other difference, including the
                // arguments, is replaced.
                if (!string.Equals(current, expected, StringComparison.OrdinalIgnoreCase))
                {
                    runKey.SetValue(StartupValueName, expected);
                    StartupDiagnostics.Log($"Startup entry repaired: '{current}' -> '{expected}'");
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("EnsureOwnedEntryPath failed", ex);
            }
        }

        /// <summary>
        /// Enabled means a non-empty string value exists. Unlike the writers, this check runs in
        /// any copy, installed or not.
        /// </summary>
        public static bool IsStartWithWindowsEnabled()
        {
            try
            {
                using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(StartupRunKeyPath, writable: false);
                string? value = runKey?.GetValue(StartupValueName) as string;
                return !string.IsNullOrEmpty(value);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("IsStartWithWindowsEnabled failed", ex);
                return false;
            }
        }
    }
}
