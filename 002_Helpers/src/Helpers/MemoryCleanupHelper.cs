using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using VallaTix.Services;

namespace VallaTix.Helpers
{
    public static class MemoryCleanupHelper
    {
        // Debounce: never run more than 1 (now-gated) GC.Collect per 10s.
        private static readonly object _syncLock = new();
        private static bool _trimScheduled = false;
        private static long _lastTrimTicks = 0;
        private static long _lastActivityTicks = 0;
        private const long MinTrimIntervalTicks = 10_000 * TimeSpan.TicksPerMillisecond; // 10s

        public static void NoteActivity()
        {
            _lastActivityTicks = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Schedule a background Gen2 GC 600ms after the caller's intention.
        /// Coalesced: consecutive calls within 10s are ignored.
        /// </summary>
        public static void ScheduleTrim(int delayMs = 600)
        {
            lock (_syncLock)
            {
                if (_trimScheduled) return;
                if ((DateTime.UtcNow.Ticks - _lastTrimTicks) < MinTrimIntervalTicks) return;
                _trimScheduled = true;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    if (delayMs > 0) await Task.Delay(delayMs);

                    // eco-boost: if the user has interacted (clicked/typed/tapped) in
                    // the last 1.5s, defer the GC a bit. This avoids stall spikes
                    // that can interrupt navigation, image loads, or search typing
                    // mid-action.
                    var lastAct = Volatile.Read(ref _lastActivityTicks);
                    long sinceMs = (DateTime.UtcNow.Ticks - lastAct) / TimeSpan.TicksPerMillisecond;
                    const int IdleGateMs = 1500;
                    if (sinceMs < IdleGateMs)
                    {
                        await Task.Delay(IdleGateMs - (int)sinceMs);
                    }

                    // Gen2 collection: reclaims large objects that Gen0/Gen1 rarely promote. Safe in background.
                    GC.Collect(2, GCCollectionMode.Default, blocking: false, compacting: false);

                    // Log the private memory size
                    var mem = Process.GetCurrentProcess().PrivateMemorySize64 / 1024 / 1024;
                    PerfLog.Mark($"MemoryCleanupHelper: trim complete, PrivateMemory={mem} MB");
                }
                catch { }
                finally
                {
                    lock (_syncLock) { _lastTrimTicks = DateTime.UtcNow.Ticks; _trimScheduled = false; }
                }
            });
        }
    }
}
