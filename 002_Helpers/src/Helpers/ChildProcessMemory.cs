/*
 * Finds the processes this one started, directly or through others, by taking a Toolhelp32
 * snapshot of every process, grouping the entries by parent id and walking that map breadth-first
 * from this process's own id. GetTreePrivateBytes then opens each matching descendant and adds up
 * its private bytes. The snapshot is one moment in time, so processes started or ended after it
 * are missed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Memory of the processes this process started, directly or not (e.g. the WebView2
    /// browser, renderer and GPU processes), found with a Toolhelp32 snapshot.
    /// </summary>
    public static class ChildProcessMemory
    {
        /// <summary>Sum of the private bytes of the descendants named <paramref name="exeName"/>, and their count.</summary>
        public static (long privateBytes, int count) GetTreePrivateBytes(string exeName)
        {
            long total = 0;
            int count = 0;
            foreach (var pid in GetDescendantIds(exeName))
            {
                var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
                // A process that ended after the snapshot, or that cannot be opened with limited
                // query rights, gives a null handle and is skipped without being counted.
                if (process == IntPtr.Zero) continue;
                try
                {
                    // cb tells the call how large the struct is, so it fills the extended layout,
                    // the only one that has PrivateUsage.
                    var counters = new ProcessMemoryCountersEx { cb = Marshal.SizeOf<ProcessMemoryCountersEx>() };
                    if (K32GetProcessMemoryInfo(process, ref counters, counters.cb))
                    {
                        total += (long)counters.PrivateUsage;
                        // Only processes whose counters were read are counted, so the count can be
                        // lower than the number of ids found.
                        count++;
                    }
                }
                finally
                {
                    CloseHandle(process);
                }
            }
            return (total, count);
        }

        /// <summary>Ids of this process's descendants whose image name is <paramref name="exeName"/> (any name when null).</summary>
        internal static List<int> GetDescendantIds(string exeName)
        {
            var result = new List<int>();
            var children = new Dictionary<int, List<(int id, string name)>>();
            var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
            // A failed snapshot returns INVALID_HANDLE_VALUE (-1); that and zero both give an
            // empty list.
            if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return result;
            try
            {
                var entry = new ProcessEntry32 { dwSize = Marshal.SizeOf<ProcessEntry32>() };
                for (var more = Process32First(snapshot, ref entry); more; more = Process32Next(snapshot, ref entry))
                {
                    // Every process in the snapshot is filed under its parent's id, matching or
                    // not, so the walk below can pass through any of them.
                    if (!children.TryGetValue(entry.th32ParentProcessID, out var list))
                        children[entry.th32ParentProcessID] = list = new List<(int, string)>();
                    list.Add((entry.th32ProcessID, entry.szExeFile));
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }

            var pending = new Queue<int>();
            // Starting with this process's id in seen means it is never reported itself. Windows
            // reuses ids, so a stale parent id can point back into the tree; seen stops such a
            // loop from cycling forever.
            var seen = new HashSet<int> { Environment.ProcessId };
            pending.Enqueue(Environment.ProcessId);
            while (pending.Count > 0)
            {
                if (!children.TryGetValue(pending.Dequeue(), out var list)) continue;
                foreach (var (id, name) in list)
                {
                    if (!seen.Add(id)) continue;
                    // Non-matching processes are still walked, so in a chain like this process →
                    // launcher → msedgewebview2.exe the grandchild is found.
                    pending.Enqueue(id);
                    if (exeName == null || string.Equals(name, exeName, StringComparison.OrdinalIgnoreCase))
                        result.Add(id);
                }
            }
            return result;
        }

        /// <summary>
        /// TH32CS_SNAPPROCESS and PROCESS_QUERY_LIMITED_INFORMATION from the Win32 headers.
        /// </summary>
        private const uint Th32csSnapProcess = 0x00000002;
        private const uint ProcessQueryLimitedInformation = 0x1000;

        /// <summary>
        /// Must match PROCESSENTRY32W field for field. The Unicode charset pairs with the W entry
        /// points, and szExeFile holds MAX_PATH (260) characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry32
        {
            public int dwSize;
            public int cntUsage;
            public int th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public int th32ModuleID;
            public int cntThreads;
            public int th32ParentProcessID;
            public int pcPriClassBase;
            public int dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        /// <summary>
        /// Mirrors PROCESS_MEMORY_COUNTERS_EX. Its size_t fields are UIntPtr so the layout is right
        /// in both 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessMemoryCountersEx
        {
            public int cb;
            public int PageFaultCount;
            public UIntPtr PeakWorkingSetSize;
            public UIntPtr WorkingSetSize;
            public UIntPtr QuotaPeakPagedPoolUsage;
            public UIntPtr QuotaPagedPoolUsage;
            public UIntPtr QuotaPeakNonPagedPoolUsage;
            public UIntPtr QuotaNonPagedPoolUsage;
            public UIntPtr PagefileUsage;
            public UIntPtr PeakPagefileUsage;
            public UIntPtr PrivateUsage;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, int th32ProcessID);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool Process32First(IntPtr hSnapshot, ref ProcessEntry32 lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool Process32Next(IntPtr hSnapshot, ref ProcessEntry32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool K32GetProcessMemoryInfo(IntPtr hProcess, ref ProcessMemoryCountersEx counters, int cb);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
