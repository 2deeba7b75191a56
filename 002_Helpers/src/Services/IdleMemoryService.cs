/*
 * Moves the app into and out of a low-memory idle state. EnterIdle marks idle at once, but trims
 * caches, memory and the gallery webview only after a 2.5 second delay on a pool thread. ExitIdle
 * clears the flag and restores the webview immediately on the caller's thread. A generation
 * counter under one lock lets a later enter or exit cancel a pending delayed trim.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using VallaTix.Helpers;
using VallaTix.Views;

namespace VallaTix.Services
{
    public static class IdleMemoryService
    {
        private const int IdleDelayMs = 2500;
        private static readonly object Sync = new();
        private static bool _idle;
        /// <summary>
        /// Incremented by each EnterIdle and ExitIdle that changes state; a delayed trim runs only
        /// if the value it captured is still current.
        /// </summary>
        private static int _generation;

        public static bool IsIdle
        {
            get { lock (Sync) return _idle; }
        }

        public static void EnterIdle()
        {
            int gen;
            lock (Sync)
            {
                if (_idle) return;
                _idle = true;
                gen = ++_generation;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(IdleDelayMs).ConfigureAwait(false);
                    lock (Sync)
                    {
                        // Example: EnterIdle sets generation 1 and ExitIdle within 2.5 s makes it
                        // 2, so this check drops the stale trim even if idle is entered again
                        // afterwards.
                        if (!_idle || gen != _generation) return;
                    }
                    ApplyIdle();
                }
                catch { }
            });
        }

        public static void ExitIdle()
        {
            lock (Sync)
            {
                if (!_idle) return;
                _idle = false;
                _generation++;
            }
            ApplyWake();
        }

        private static void ApplyIdle()
        {
            try { MediaGalleryServer.Instance.TrimCaches(); } catch { }
            try
            {
                MemoryHub.EnforceBudget();
                MemoryHub.PruneDeadEntries();
            }
            catch { }

            RunOnUi(() => TestGalleryPage.SetIdleWebview(true));

            TrimWorkingSet();
            PerfLog.Mark($"IdleMemory: idle ON (priv={PrivateMb()} MB)");
        }

        private static void ApplyWake()
        {
            RunOnUi(() => TestGalleryPage.SetIdleWebview(false));
            try { MemoryCleanupHelper.NoteActivity(); } catch { }
            PerfLog.Mark($"IdleMemory: idle OFF (priv={PrivateMb()} MB)");
        }

        private static long PrivateMb()
        {
            // Integer division, so 157,286,400 bytes reports as 150 MB.
            return Process.GetCurrentProcess().PrivateMemorySize64 / 1024 / 1024;
        }

        private static void RunOnUi(Action action)
        {
            try
            {
                var q = WindowHelper.DispatcherQueue;
                if (q == null) return;
                // Runs the action inline on the UI thread and queues it otherwise; with no
                // dispatcher queue the action is dropped.
                if (q.HasThreadAccess) action();
                else q.TryEnqueue(() => action());
            }
            catch { }
        }

        private static void TrimWorkingSet()
        {
            try
            {
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                // Finalizers run between two full compacting collections, so the objects they
                // release are reclaimed by the second pass.
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

                try
                {
                    var heap = GetProcessHeap();
                    if (heap != IntPtr.Zero)
                        HeapCompact(heap, 0);
                }
                catch { }

                using var proc = Process.GetCurrentProcess();
                // Asks the OS to page out the process working set after the managed and native
                // heaps have been compacted.
                EmptyWorkingSet(proc.Handle);
            }
            catch { }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcessHeap();

        [DllImport("kernel32.dll")]
        private static extern IntPtr HeapCompact(IntPtr hHeap, uint dwFlags);

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr hProcess);
    }
}
