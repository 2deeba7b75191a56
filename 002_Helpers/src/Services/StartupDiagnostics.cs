/*
 * Appends timestamped stage lines, with the full exception text when one is given, to a
 * size-capped startup log in the local data folder, falling back to a temp-folder file when that
 * folder cannot be resolved.
 */
using System;
using global::VallaTix.Helpers;
using global::System.IO;
using global::System.Text;

namespace VallaTix.Services
{
    internal static class StartupDiagnostics
    {
        private static readonly object SyncRoot = new();
        private static string? _logPath;
        const long MaxLogBytes = 1 << 20; // 1 MB
    
        // Log path'i tek sefer çözülür; sonraki satırlar aynı yolu kullanır.
        public static void Log(string stage, Exception? exception = null)
        {
            // The "O" round-trip format writes local time with its offset and fractional seconds.
            string entry = $"{DateTime.Now:O} | {stage}";
            if (exception is not null)
            {
                entry += Environment.NewLine + exception;
            }
    
            try
            {
                lock (SyncRoot)
                {
                    // A null result is not cached: while ResolveLogPath keeps returning null,
                    // every call tries again, and the entry is dropped.
                    _logPath ??= ResolveLogPath();
                    if (string.IsNullOrEmpty(_logPath)) return;
                    {
                        RotatingLogFile.Append(_logPath, entry + Environment.NewLine, MaxLogBytes);
                    }
                }
            }
            catch (Exception logEx)
            {
                // Logging hatası en azından IDE output'a düşsün.
                System.Diagnostics.Debug.WriteLine($"[StartupDiagnostics.Log] FAILED: {logEx}");
            }
        }

    private static string? ResolveLogPath()
    {
        try
        {
            // An exception from reading AppSettings.LocalDataFolder falls through to the
            // temp-folder path.
            return Path.Combine(AppSettings.LocalDataFolder, "startup.log");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StartupDiagnostics] LocalDataFolder unavailable: {ex.Message}");
        }

        try
        {
            return Path.Combine(Path.GetTempPath(), "PrisarixPlayer-startup.log");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StartupDiagnostics] Temp folder failed: {ex.Message}");
            // Null makes Log skip writing the entry.
            return null;
        }
    }
    }
}
