using System;
using System.Diagnostics;
using System.IO;
using global::VallaTix.Helpers;

namespace VallaTix.Services
{
    /// <summary>
    /// One unified clock for the whole open chain on this app (startup + ShellPage +
    /// page navigation). Every stage is appended to perf.log in the local data folder
    /// with its ABSOLUTE cost from process start and its DELTA from the session start.
    /// The log file is rotated once it reaches MaxLogBytes.
    /// </summary>
    internal static class PerfLog
    {
        private static readonly object SyncRoot = new();
        private static readonly Stopwatch Uptime = Stopwatch.StartNew();
        const long MaxLogBytes = 1 << 20; // 1 MB
        private static long _sessionStartMs;

        /// <summary>Start/restart a timing session (once per page open / launch).</summary>
        public static void BeginSession(string label)
        {
            global::VallaTix.Helpers.MemoryCleanupHelper.NoteActivity();
            _sessionStartMs = Uptime.ElapsedMilliseconds;
            Mark("=== OPEN [" + label + "] ===");
        }

        /// <summary>Log one stage: absolute ms from process start + ms since the session began.</summary>
        public static void Mark(string stage)
        {
            string line = $"{Uptime.ElapsedMilliseconds,7}ms | +{Uptime.ElapsedMilliseconds - _sessionStartMs,6}ms | T{System.Environment.CurrentManagedThreadId,2} | {stage}";
            try
            {
                lock (SyncRoot)
                {
                    RotatingLogFile.Append(Path.Combine(AppSettings.LocalDataFolder, "perf.log"), line + Environment.NewLine, MaxLogBytes);
                }
            }
            catch { }
        }

        public static void Mark(string stage, long elapsedMs) => Mark($"{stage} in {elapsedMs} ms");

        /// <summary>Current clock reading in ms, to be passed to ElapsedSinceMark later.</summary>
        public static long StopwatchMark() => Uptime.ElapsedMilliseconds;

        public static long ElapsedSinceMark(long markMs) => Uptime.ElapsedMilliseconds - markMs;
    }
}
