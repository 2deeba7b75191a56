using System;
using System.Diagnostics;
using VallaTix.Helpers;

namespace VallaTix.Services;

/// <summary>
/// Debug-only memory tracing. The <c>[System.Diagnostics.Conditional("DEBUG")]</c>
/// attribute makes call sites in checkpoint code be omitted entirely (including
/// argument evaluation) from release builds, so instrumentation can live at
/// real checkpoints without any shipping cost.
/// </summary>
public static class MemoryTrace
{
    [Conditional("DEBUG")]
    public static void Log(string tag)
    {
        // Tracing must never throw into the checkpoint it measures.
        try
        {
            Process p = Process.GetCurrentProcess();
            long privMb = p.PrivateMemorySize64 / 1024 / 1024;
            long wsMb = p.WorkingSet64 / 1024 / 1024;
            // false skips forcing a collection, so measuring doesn't disturb the heap.
            long managedMb = GC.GetTotalMemory(false) / 1024 / 1024;
            string hub = string.Empty;
            // A failing hub leaves the suffix empty instead of losing the line.
            try { hub = MemoryHub.Describe(); } catch { }
            long webPrivMb = 0; int webProcs = 0;
            try
            {
                (long priv, int count) = ChildProcessMemory.GetTreePrivateBytes("msedgewebview2.exe");
                // webPrivMb holds bytes here; megabyte conversion happens when formatting.
                webPrivMb = priv; webProcs = count;
            }
            catch { }
            PerfLog.Mark($"MEMTRACE[{tag}]: priv={privMb}MB ws={wsMb}MB managed={managedMb}MB " +
                         $"web={webPrivMb / 1024 / 1024}MB/{webProcs}p {hub}");
        }
        catch { }
    }
}
