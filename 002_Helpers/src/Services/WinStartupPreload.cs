using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace VallaTix.Services
{
    /// <summary>
    /// Housekeeping for the logon prewarm: removes prewarm entries that older
    /// builds left under HKCU\...\Run and checks the scheduled logon task that
    /// the installer creates.
    /// </summary>
    public static class WinStartupPreload
    {
        /// <summary>
        /// Run key that older builds used for the prewarm entries.
        /// </summary>
        private const string StartupRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string LegacyPrewarmValueName = "PrisarixPlayerPrewarm";
        private const string LegacyPreloadValueName = "VallaTixPreload";

        /// <summary>
        /// Name of the scheduled logon task (created by the installer).
        /// </summary>
        public const string TaskName = "PrisarixPlayerPrewarm";

        /// <summary>
        /// Deletes the legacy HKCU Run prewarm values if a previous build left them
        /// (harmless when absent).
        /// </summary>
        public static void RemoveLegacyRunEntries()
        {
            try
            {
                using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(StartupRunKeyPath, writable: true);
                if (runKey == null)
                    return;

                // The first name equals TaskName, but only the Run value is deleted here; the
                // scheduled task is left untouched.
                foreach (string valueName in new[] { LegacyPrewarmValueName, LegacyPreloadValueName })
                {
                    // Checked first so the log line appears only for values that actually existed.
                    if (runKey.GetValue(valueName) != null)
                    {
                        runKey.DeleteValue(valueName, throwOnMissingValue: false);
                        StartupDiagnostics.Log($"Legacy logon prewarm entry removed from Run: {valueName}");
                    }
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("Removing legacy logon prewarm entries failed", ex);
            }
        }

        /// <summary>
        /// Diagnostic only; never mutates: queries the task and logs it when it is
        /// missing or points at another executable. Only runs for the installed copy.
        /// </summary>
        public static void VerifyLogonTask()
        {
            if (!WinStartupService.IsInstalledCopy())
                return;
            // Fire-and-forget on the thread pool so the schtasks query never delays startup; the
            // outcome goes only to the log.
            _ = Task.Run(() =>
            {
                try
                {
                    string? exe = Process.GetCurrentProcess().MainModule?.FileName;
                    var psi = new ProcessStartInfo("schtasks.exe", $"/Query /TN \"{TaskName}\" /FO LIST /V")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using Process? p = Process.Start(psi);
                    if (p == null)
                        return;
                    // Stdout is read to the end before waiting, otherwise a full pipe could stall
                    // the child and the wait.
                    string output = p.StandardOutput.ReadToEnd();
                    // If schtasks has not exited within 5 seconds, reading ExitCode throws and the
                    // catch below logs it.
                    p.WaitForExit(5000);
                    if (p.ExitCode != 0)
                    {
                        StartupDiagnostics.Log($"Logon prewarm task '{TaskName}' NOT found (schtasks exit {p.ExitCode}); the installer must create it");
                        return;
                    }
                    foreach (string line in output.Split('\n'))
                    {
                        string t = line.Trim();
                        // Matches the "Task To Run" field of the verbose LIST output; only the
                        // first such line is checked.
                        if (t.StartsWith("Task To Run", StringComparison.OrdinalIgnoreCase))
                        {
                            // An unknown own path counts as a mismatch. This is a case-insensitive
                            // substring test, so quotes or arguments around the path still match.
                            if (string.IsNullOrEmpty(exe) || t.IndexOf(exe, StringComparison.OrdinalIgnoreCase) < 0)
                                StartupDiagnostics.Log("Logon prewarm task points elsewhere: " + t);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Log("Verifying the logon prewarm task failed", ex);
                }
            });
        }
    }
}
