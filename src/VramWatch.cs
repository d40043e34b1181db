using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

/// <summary>
/// Watches the dedicated GPU memory of the adapter the Curio processes use, and warns when it nears full.
///
/// The used figure comes from Windows' own GPU accounting: the performance counters
/// "GPU Process Memory" and "GPU Adapter Memory", counter "Dedicated Usage". The capacity is the
/// adapter's DedicatedVideoMemory as reported by DXGI. Read on demand by the main window.
/// </summary>
internal sealed class VramWatch
{
    /// <summary>The warning point and the hysteresis floor.</summary>
    public const double WarnFraction  = 0.95;
    /// <summary>
    /// Warning turns on at 0.95 and off only below 0.88, so a gauge hovering near 0.95 does not
    /// flip the warning on and off every sample.
    /// </summary>
    public const double ClearFraction = 0.88;

    /// <summary>Fire again this long after the last warning while the gauge stays above the floor.</summary>
    public static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Reading both GPU counter categories is slow, so Update samples at most once per five seconds
    /// and returns false in between.
    /// </summary>
    private static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(5);

    /// <summary>IDXGIFactory1::EnumAdapters1 and IDXGIAdapter1::GetDesc1, by vtable slot. IUnknown owns 0-2 and
    ///  IDXGIObject 3-6, so EnumAdapters1 is slot 12 and GetDesc1 is slot 10. DescSize is the size of
    ///  DXGI_ADAPTER_DESC1 in a 64-bit process.</summary>
    private const int EnumAdapters1Slot = 12;
    private const int GetDesc1Slot = 10;
    private const int DescSize = 312;

    public bool Warning { get; private set; }
    public bool Available { get; private set; }
    public double UsedGb { get; private set; }
    public double TotalGb { get; private set; }
    public string AdapterName { get; private set; }

    /// <summary>Used / Capacity of the adapter the Curio processes use most, 0 until the first read.</summary>
    public double Fraction { get { return TotalGb > 0 ? UsedGb / TotalGb : 0; } }

    public VramWatch() { AdapterName = ""; }

    /// <summary>Update fires a warning the moment the line is first crossed, again after RepeatAfter while it
    ///  stays up, and clears when it drops back below ClearFraction.</summary>
    private DateTime _lastSample = DateTime.MinValue, _lastAlert = DateTime.MinValue;

    public bool Update(int[] curioPids, DateTime nowUtc)
    {
        // With no Curio processes the warning and per-process figures are reset at once, so a
        // later session starts fresh and can warn straight away.
        if (curioPids.Length == 0) { Warning = false; CurioGb.Clear(); return false; }
        if (nowUtc - _lastSample < SampleEvery) return false;
        _lastSample = nowUtc;
        if (!Sample(curioPids)) return false;

        double f = Fraction;
        // Order matters: clearing is checked first, so a warning that drops below the floor never
        // also counts as a repeat.
        if (Warning && f < ClearFraction) { Warning = false; return false; }
        if (!Warning && f >= WarnFraction) { Warning = true; _lastAlert = nowUtc; return true; }
        // While warning and at or above 0.88, a repeat fires every 20 minutes; for example warned
        // at 10:00, still at 0.90 at 10:20, it fires again.
        if (Warning && nowUtc - _lastAlert >= RepeatAfter) { _lastAlert = nowUtc; return true; }
        return false;
    }

    /// <summary>Dedicated GPU memory each Curio process is holding, in GB, by pid.
    ///  "GPU Process Memory" instances are named "pid_&lt;pid&gt;_luid_0x&lt;HighPart&gt;_0x&lt;LowPart&gt;_phys_&lt;n&gt;";
    ///  "GPU Adapter Memory" instances carry the same luid part.</summary>
    public readonly Dictionary<int, double> CurioGb = new Dictionary<int, double>();

    private sealed class AdapterInfo
    {
        public string Name = "";
        public ulong DedicatedBytes;
    }

    [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDesc1Fn(IntPtr self, IntPtr desc);

    private bool Sample(int[] curioPids)
    {
        try
        {
            // DXGI adapters are listed once and cached; an empty list stays cached, so every later
            // sample reports unavailable.
            if (_adapters == null) _adapters = ReadAdapters();

            var mine = new HashSet<int>(curioPids);
            CurioGb.Clear();
            var byAdapter = new Dictionary<string, long>();

            var proc = new PerformanceCounterCategory("GPU Process Memory");
            var usage = proc.ReadCategory()["Dedicated Usage"];
            if (usage == null) { Available = false; return false; }

            foreach (object o in usage.Values)
            {
                var d = (InstanceData)o;
                int pid; string luid;
                if (!ParseInstance(d.InstanceName, out pid, out luid) || !mine.Contains(pid)) continue;
                // Several instances can share a pid, one per adapter and physical segment, so
                // values are summed rather than assigned.
                double old; CurioGb.TryGetValue(pid, out old); CurioGb[pid] = old + d.RawValue / Units.Gb;
                long prev; byAdapter.TryGetValue(luid, out prev); byAdapter[luid] = prev + d.RawValue;
            }
            if (byAdapter.Count == 0) { Available = false; return false; }

            string best = null; long most = -1;
            // The adapter is the one carrying the most Curio memory; for example 3 GB on one luid
            // and 0.2 GB on another picks the first.
            foreach (KeyValuePair<string, long> kv in byAdapter) if (kv.Value > most) { most = kv.Value; best = kv.Key; }

            long used = 0;
            var ad = new PerformanceCounterCategory("GPU Adapter Memory");
            var dedicated = ad.ReadCategory()["Dedicated Usage"];
            if (dedicated != null)
                foreach (object o in dedicated.Values)
                {
                    var d = (InstanceData)o;
                    // Matches every adapter instance containing the luid text and sums them, so
                    // this is the whole adapter's use by all processes, not only Curio's.
                    if (d.InstanceName.IndexOf(best, StringComparison.OrdinalIgnoreCase) >= 0) used += d.RawValue;
                }

            AdapterInfo info;
            // Without a DXGI entry for this luid, or with a zero capacity, no fraction can be
            // formed, so the sample is refused instead of reporting 0.
            if (!_adapters.TryGetValue(best, out info) || info.DedicatedBytes == 0) { Available = false; return false; }

            UsedGb = used / Units.Gb;
            TotalGb = info.DedicatedBytes / Units.Gb;
            AdapterName = info.Name;
            Available = true;
            return true;
        }
        catch (Exception e)
        {
            // Logged only on the first failure after a good sample, so a persistent failure does
            // not log every five seconds.
            if (Available) Diag.Log("vram: sampling failed " + e.Message);
            Available = false;
            return false;
        }
    }

    /// <summary>"pid_14536_luid_0x00000000_0x0000D192_phys_0" → 14536, "luid_0x00000000_0x0000d192".
    ///  The luid part is lower-cased so it matches the key built from DXGI.</summary>
    private static bool ParseInstance(string name, out int pid, out string luid)
    {
        pid = 0; luid = null;
        if (name == null || !name.StartsWith("pid_", StringComparison.OrdinalIgnoreCase)) return false;
        int i = name.IndexOf("_luid_", StringComparison.OrdinalIgnoreCase);
        if (i < 0 || !int.TryParse(name.Substring(4, i - 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) return false;
        // s skips the leading underscore, so the luid text starts with "luid_" and matches the key
        // format built in ReadAdapters.
        int s = i + 1;
        int p = name.IndexOf("_phys", s, StringComparison.OrdinalIgnoreCase);
        luid = (p < 0 ? name.Substring(s) : name.Substring(s, p - s)).ToLowerInvariant();
        return true;
    }

    private static Dictionary<string, AdapterInfo> ReadAdapters()
    {
        var map = new Dictionary<string, AdapterInfo>();
        var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");   // IDXGIFactory1
        IntPtr factory;
        if (CreateDXGIFactory1(ref iid, out factory) != 0 || factory == IntPtr.Zero) return map;
        IntPtr desc = Marshal.AllocHGlobal(DescSize);
        try
        {
            var enumAdapters1 = Method<EnumAdapters1Fn>(factory, EnumAdapters1Slot);
            // At most 16 adapters are read; enumeration stops at the first failing index, which
            // also covers the end of the list.
            for (uint i = 0; i < 16; i++)
            {
                IntPtr adapter;
                if (enumAdapters1(factory, i, out adapter) != 0 || adapter == IntPtr.Zero) break;
                try
                {
                    var getDesc1 = Method<GetDesc1Fn>(adapter, GetDesc1Slot);
                    if (getDesc1(adapter, desc) != 0) continue;
                    // Description is a 128-character UTF-16 field at the start of
                    // DXGI_ADAPTER_DESC1, padded with nulls.
                    string name = Marshal.PtrToStringUni(desc, 128).TrimEnd('\0');
                    ulong dedicated = (ulong)Marshal.ReadInt64(desc, 272);    // offset 272 = DedicatedVideoMemory
                    uint luidLow = (uint)Marshal.ReadInt32(desc, 296);        // offset 296 = AdapterLuid.LowPart
                    int luidHigh = Marshal.ReadInt32(desc, 300);              // offset 300 = AdapterLuid.HighPart
                    // Both parts are printed as eight lower-case hex digits so the key equals the
                    // lower-cased luid from ParseInstance.
                    string key = string.Format(CultureInfo.InvariantCulture, "luid_0x{0:x8}_0x{1:x8}", luidHigh, luidLow);
                    map[key] = new AdapterInfo { Name = name, DedicatedBytes = dedicated };
                }
                finally { Marshal.Release(adapter); }
            }
        }
        catch (Exception e) { Diag.Log("vram: DXGI adapter list failed " + e.Message); }
        finally { Marshal.FreeHGlobal(desc); Marshal.Release(factory); }
        return map;
    }

    private static T Method<T>(IntPtr comObject, int slot) where T : class
    {
        // The first pointer-sized word of a COM object is its vtable; each slot is one pointer
        // wide, so slot 12 in a 64-bit process lies 96 bytes in.
        IntPtr table = Marshal.ReadIntPtr(comObject);
        IntPtr fn = Marshal.ReadIntPtr(table, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer(fn, typeof(T)) as T;
    }

    private Dictionary<string, AdapterInfo> _adapters;
}
