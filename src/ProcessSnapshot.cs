/*
 * Takes one snapshot of processes and system RAM. Take walks every running process once, compares
 * each name case-insensitively, and keeps memory figures for processes matching the curio name but
 * only the PIDs of those matching the webview name. It then sorts both lists by PID. The aggregate
 * properties recompute their sums from the Curio list on every read, so nothing is cached.
 * Page-fault counts come from a separate native query per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// One view of the running Curio and WebView2 processes plus the system's RAM figures, taken at one moment.
/// </summary>
sealed class ProcessSnapshot
{
    /// <summary>
    /// Filled only by Take, one entry per matching process, ordered by ascending Id.
    /// </summary>
    public readonly List<ProcInfo> Curio = new List<ProcInfo>();
    public readonly List<int> WebviewPids = new List<int>();
    public DateTime Taken;
    public double SystemTotalGb;   // 0 while unknown
    public double SystemUsedGb;

    public bool CurioRunning { get { return Curio.Count > 0; } }
    public int[] CurioPids
    {
        get
        {
            int[] pids = new int[Curio.Count];
            for (int i = 0; i < pids.Length; i++) pids[i] = Curio[i].Id;
            return pids;
        }
    }

    public double CurioWorkingSetGb
    {
        get { long sum = 0; for (int i = 0; i < Curio.Count; i++) sum += Curio[i].WorkingSet; return sum / Units.Gb; }
    }
    public double CurioPrivateGb
    {
        get { long sum = 0; for (int i = 0; i < Curio.Count; i++) sum += Curio[i].PrivateBytes; return sum / Units.Gb; }
    }
    /// <summary>
    /// Summed as ulong so that adding many per-process uint counts cannot overflow.
    /// </summary>
    public ulong CurioPageFaults
    {
        get { ulong sum = 0; for (int i = 0; i < Curio.Count; i++) sum += Curio[i].PageFaults; return sum; }
    }

    public static ProcessSnapshot Take(string curioName, string webviewName)
    {
        ProcessSnapshot s = new ProcessSnapshot();
        s.Taken = DateTime.UtcNow;
        double total, used;
        // When the native RAM query fails, both system figures stay 0.
        if (Native.TryGetSystemRam(out total, out used)) { s.SystemTotalGb = total; s.SystemUsedGb = used; }
        // Each Process is disposed in finally, including when reading its name or memory throws
        // and it is skipped.
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                string name = p.ProcessName;
                if (string.Equals(name, curioName, StringComparison.OrdinalIgnoreCase))
                    s.Curio.Add(new ProcInfo { Id = p.Id, WorkingSet = p.WorkingSet64,
                                               PrivateBytes = p.PrivateMemorySize64, PageFaults = ReadPageFaults(p.Id) });
                else if (string.Equals(name, webviewName, StringComparison.OrdinalIgnoreCase))
                    s.WebviewPids.Add(p.Id);
            }
            catch { /* the process exited between enumeration and inspection */ }
            finally { p.Dispose(); }
        }
        // Stable PID order.
        s.Curio.Sort(delegate(ProcInfo a, ProcInfo b) { return a.Id.CompareTo(b.Id); });
        s.WebviewPids.Sort();
        return s;
    }

    private static uint ReadPageFaults(int pid)
    {
        IntPtr handle = Native.OpenProcess(0x1000u /* PROCESS_QUERY_LIMITED_INFORMATION */, false, pid);
        // If the process cannot be opened (access denied or already exited), its fault count is 0
        // rather than failing the snapshot.
        if (handle == IntPtr.Zero) return 0;
        try
        {
            Native.ProcessMemoryCounters counters;
            uint cb = (uint)Marshal.SizeOf(typeof(Native.ProcessMemoryCounters));
            // cb tells the API the struct size; a false return also gives 0.
            return Native.GetProcessMemoryInfo(handle, out counters, cb)
                ? counters.PageFaultCount : 0u;
        }
        finally { Native.CloseHandle(handle); }
    }
}
