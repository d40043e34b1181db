using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

static class CrashReports
{
    // A crash server that is down or throttling us must never hang a tray thread
    // or delay a clean exit.
    const int TimeoutMs = 8000;

    const int MaxStack = 8000;

    // Reports older than this were never delivered; drop them so a machine that was
    // offline for months does not open with a burst of stale uploads.
    static readonly TimeSpan KeepUnsent = TimeSpan.FromDays(30);

    // Saved and drained from several threads (tray, background sender). Serializing
    // the queue keeps SendPending from listing or deleting files while another
    // thread is writing one.
    static readonly object Gate = new object();

    public static string Url { get { return LicenseKeys.ApiBase + "/api/crash/syverix-ram-guard"; } }

    // ---------------------------------------------------------------------
    // Save (synchronous, no network: the tray thread must never wait)
    // ---------------------------------------------------------------------

    public static void SaveAppCrash(Exception ex)
    {
        // A null exception writes no report at all.
        if (ex == null) return;
        try
        {
            string stack = Scrub(ex.ToString());
            // Scrub runs before the cut, so a placeholder is never split and a personal path is
            // never half-kept. The stack is capped at 8000 characters.
            if (stack.Length > MaxStack) stack = stack.Substring(0, MaxStack);
            Save("app", Json.Object("kind", "app",
                "at", Iso(DateTime.UtcNow),
                "version", "1.3.15",
                "arch", Telemetry.Arch,
                "os", Environment.OSVersion.Version.ToString(),
                "error", ex.GetType().FullName ?? "",
                "message", Clip(Scrub(ex.Message ?? ""), 500),
                "stack", stack));
        }
        catch { } // nothing left to do this far down the unwind
    }

    public static void SaveGameSession(GameSession s)
    {
        try
        {
            // Report what caused the problem, not every watchdog re-arm around it:
            // the session's most severe freeze stands in for all of them.
            FreezeInfo worst = null;
            foreach (FreezeInfo f in s.Freezes)
                if (worst == null || (!f.Recovered && worst.Recovered) ||
                    (f.Recovered == worst.Recovered && f.Seconds > worst.Seconds)) worst = f;
            double sessionMinutes = (s.EndUtc - s.StartUtc).TotalMinutes;
            Save("game", Json.Object(
                "kind", "game",
                "at", Iso(s.EndUtc),
                "start", Iso(s.StartUtc),
                "version", "1.3.15",
                "arch", Telemetry.Arch,
                "os", Environment.OSVersion.Version.ToString(),
                "sessionMinutes", Math.Round(sessionMinutes, 1),
                "commitPct", Math.Round(s.CommitPct, 1),
                "curioGb", Math.Round(s.CurioGb, 2),
                "peakCommitPct", Math.Round(s.PeakCommitPct, 1),
                "peakCurioGb", Math.Round(s.PeakCurioGb, 2),
                "capGb", s.CapGb,
                "hardCommit", s.HardCommit,
                "curioPid", s.CurioPid,
                "freezes", s.Freezes.Count,
                "freezeSeconds", worst == null ? 0 : Math.Round(worst.Seconds),
                "freezeRecovered", worst != null && worst.Recovered,
                "blockedBy", worst == null ? "" : Clip(worst.BlockedBy, 80),
                "blockedType", worst == null ? "" : Clip(worst.BlockedType, 60),
                "waitType", worst == null ? "" : Clip(worst.WaitType, 40),
                "freezeChain", worst == null ? "" : Clip(Scrub(worst.Chain), 500),
                "vramPct", Math.Round(s.VramPct, 1),
                "peakVramPct", Math.Round(s.PeakVramPct, 1),
                "curioVramGb", Math.Round(s.CurioVramGb, 2),
                "peakCurioVramGb", Math.Round(s.PeakCurioVramGb, 2),
                "vramTotalGb", Math.Round(s.VramTotalGb, 1),
                "browserDied", s.Browser != null,
                "browserExitCode", s.Browser == null ? "" : s.Browser.ExitCodeHex,
                "browserExitReason", s.Browser == null ? "" : s.Browser.Reason,
                "browserDiedMinutes", s.Browser == null ? 0.0 : s.Browser.SessionMinutes,
                "browserCommitPct", s.Browser == null ? 0.0 : Math.Round(s.Browser.CommitPct, 1),
                "browserVramPct", s.Browser == null ? 0.0 : Math.Round(s.Browser.VramPct, 1),
                // How the freeze ended, so crash reports show whether the
                // escalation ladder keeps rescuing games.
                "rescue", worst == null ? "" : worst.Rescue,
                "rescueWorked", worst != null && worst.RescueWorked));
        }
        catch (Exception ex)
        {
            // A session that cannot be saved is only logged, so the caller keeps running.
            Diag.Log("reports: could not save game session: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------------
    // Persistence + upload
    // ---------------------------------------------------------------------

    static void Save(string kind, string json)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Dir());
            // The millisecond UTC timestamp keeps names unique and sortable. Two saves of the same
            // kind within one millisecond would share a name, and the later one would overwrite
            // the earlier.
            string name = kind + "-" +
                DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".json";
            File.WriteAllText(Path.Combine(Dir(), name), json);
        }
    }

    // A new install must not inherit a previous one's backlog and send it under
    // its own install id. Every file is removed regardless of consent or age,
    // because there is no install to attribute it to.
    public static void DeletePending()
    {
        lock (Gate)
        {
            try
            {
                // A missing folder means nothing is queued.
                if (!Directory.Exists(Dir())) return;
                foreach (string file in Directory.GetFiles(Dir(), "*.json"))
                {
                    // A file that cannot be deleted is skipped so the rest are still removed.
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }
    }

    public static void SendPendingAsync(string installId, bool enabled, int delayMs)
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            // Sleeping happens on a pool thread, so the caller returns at once even with a long
            // delay.
            if (delayMs > 0) Thread.Sleep(delayMs);
            SendPending(installId, enabled);
        });
    }

    static void SendPending(string installId, bool enabled)
    {
        string[] files;
        // Only the listing is taken under the gate. Files written after this point wait for the
        // next run rather than being picked up halfway through a write.
        lock (Gate)
        {
            try
            {
                files = Directory.Exists(Dir()) ? Directory.GetFiles(Dir(), "*.json") : new string[0];
            }
            catch { return; }
        }
        Dictionary<string, object> report;
        // File names start with the kind and a UTC timestamp; ordinal order
        // sends each kind's reports in the order their sessions ended.
        foreach (string file in files.OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > KeepUnsent) { File.Delete(file); continue; }
                // The user turned reporting off: keep the files (they
                // belong to their next decision).
                if (!enabled) continue;
                report = Json.ParseObject(File.ReadAllText(file));
                // The outcome is resolved at send time, not save time, so the event log has had
                // time to record events up to five minutes after the session ended. Reports that
                // already carry "outcome" are not looked up again.
                if (Json.GetString(report, "kind") == "game" && !report.ContainsKey("outcome"))
                    ResolveGameOutcome(report);
                // The pid is removed only after ResolveGameOutcome has used it for event matching.
                report.Remove("curioPid"); // implementation detail, not something we ask users for
                // Pin the current install id.
                report["installId"] = installId;
                string body = Json.Object("report", report);
                if (Post(body))
                {
                    // The delete takes the gate so it cannot interleave with Save or DeletePending
                    // listing the same folder. The network call above stays outside the lock so a
                    // slow server never blocks a save.
                    lock (Gate) { File.Delete(file); }
                    Diag.Log("reports: sent " + Path.GetFileName(file));
                }
            }
            catch (Exception ex)
            {
                // Leave it; a later run retries.
                Diag.Log("reports: " + Path.GetFileName(file) + " not sent (" + ex.Message + ")");
            }
        }
    }

    static void ResolveGameOutcome(Dictionary<string, object> report)
    {
        DateTime start;
        DateTime end;
        // A start or end that cannot be parsed gives "unknown" with no module or code keys, unlike
        // the other outcomes, which always set both.
        if (!TryIso(Json.GetString(report, "start"), out start) ||
            !TryIso(Json.GetString(report, "at"), out end))
        {
            report["outcome"] = "unknown";
            return;
        }
        string outcome = "exit";
        string module = "";
        string code = "";
        // Matching the recorded process id to the event avoids blaming an
        // unrelated Curio crash in the same time window.
        int reportPid;
        // If the pid is absent or unparsable, TryParse leaves reportPid at 0, which disables pid
        // matching below.
        int.TryParse(Json.GetString(report, "curioPid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out reportPid);
        try
        {
            // Application Error (1000) and Application Hang (1002) events between
            // the session start and five minutes after its end.
            const string iso = "yyyy-MM-ddTHH:mm:ss.fffZ";
            string query = string.Format(CultureInfo.InvariantCulture,
                "*[System[(EventID=1000 or EventID=1002) and TimeCreated[" +
                "@SystemTime>='{0}' and @SystemTime<='{1}']]]",
                start.ToString(iso, CultureInfo.InvariantCulture),
                end.AddMinutes(5).ToString(iso, CultureInfo.InvariantCulture));
            using (var reader = new EventLogReader(new EventLogQuery("Application", PathType.LogName, query)))
            {
                for (EventRecord evt = reader.ReadEvent(); evt != null; evt = reader.ReadEvent())
                using (evt)
                {
                    IList<EventProperty> p = evt.Properties;
                    if (p.Count == 0) continue;
                    string faultingApp = Convert.ToString(p[0].Value, CultureInfo.InvariantCulture) ?? "";
                    if (!faultingApp.Equals("Curio.exe", StringComparison.OrdinalIgnoreCase)) continue;

                    // Application Error and Application Hang use different layouts:
                    // the process id sits at index 8 in one and 2 in the other, and
                    // only Application Error carries the faulting module and code.
                    int pidIndex = evt.Id == 1000 ? 8 : 2;
                    // A pid mismatch skips the event only when both pids are known. A report
                    // without a pid (reportPid 0) or an event too short to hold one still counts,
                    // so older reports can be resolved by time window alone.
                    if (reportPid > 0 && p.Count > pidIndex && ParsePid(p[pidIndex].Value) != reportPid) continue;

                    if (evt.Id == 1000)
                    {
                        outcome = "crash";
                        module = p.Count > 3 ? Convert.ToString(p[3].Value, CultureInfo.InvariantCulture) : "";
                        code = p.Count > 6 ? FormatCode(p[6].Value) : "";
                    }
                    else if (outcome != "crash") outcome = "hang";
                }
            }
        }
        catch (Exception ex)
        {
            // No access to the log: honest answer rather than a guess.
            Diag.Log("reports: event log lookup failed: " + ex.Message);
            outcome = "unknown";
        }
        report["outcome"] = outcome;
        // Module names are app-chosen; clip and scrub like any other free text.
        report["module"] = Clip(Scrub(module ?? ""), 120);
        report["code"] = code;
    }

    static int ParsePid(object value)
    {
        // Numeric values are used as they are; text is read as hex, with or without "0x".
        if (value is uint) return (int)(uint)value;
        if (value is int) return (int)value;
        string text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
        int pid;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid)) return pid;
        // Plain text is parsed as hex too, so "1234" reads as 0x1234 (4660), not decimal 1234.
        // Unparsable text returns -1, which never equals a positive reportPid.
        if (int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid)) return pid;
        return -1;
    }

    static string FormatCode(object value)
    {
        if (value == null) return "";
        if (value is uint) return ((uint)value).ToString("x8", CultureInfo.InvariantCulture);
        // A negative Int32 code is reinterpreted as its unsigned bits, so -1073741819 prints as
        // "c0000005" rather than with a minus sign.
        if (value is int) return ((uint)(int)value).ToString("x8", CultureInfo.InvariantCulture);
        return Clip(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", 16);
    }

    static bool Post(string body)
    {
        // TLS 1.2 is OR-ed into the process-wide setting, which .NET Framework 4.5 does not enable
        // by default. Existing protocols are kept and other callers are affected.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        var req = (HttpWebRequest)WebRequest.Create(Url);
        req.Method = "POST";
        req.ContentType = "application/json";
        req.UserAgent = "WelvoVex/1.3.15";
        req.Timeout = TimeoutMs;
        req.ReadWriteTimeout = TimeoutMs;
        req.ContentLength = bytes.Length;
        using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        // A 400 means the report itself was unacceptable; resending it would
        // fail forever and clog the local queue. Anything else - 5xx, a dead
        // network - keeps the file.
        try
        {
            // Any 2xx counts as delivered. A redirect or other 3xx returns false, so the file
            // stays for a retry.
            using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode < 300;
        }
        catch (WebException ex)
        {
            using (var resp = ex.Response as HttpWebResponse)
                if (resp != null && resp.StatusCode == HttpStatusCode.BadRequest) return true;
            // Rethrown errors reach SendPending's catch, which logs them and keeps the file.
            throw;
        }
    }

    // ---------------------------------------------------------------------
    // Privacy
    // ---------------------------------------------------------------------

    // Replace machine-specific strings (username, PC name, USERPROFILE) with
    // placeholders so approved reports never carry personal paths.
    public static string Scrub(string s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile path is replaced before the user name. Otherwise the name inside the path
        // would become "<user>" first and the full path would no longer match.
        if (!string.IsNullOrEmpty(home)) s = ReplaceIgnoreCase(s, home, "%USERPROFILE%");
        string user = Environment.UserName;
        // Names shorter than three characters are skipped because replacing one or two letters
        // everywhere would mangle ordinary words in stack traces.
        if (!string.IsNullOrEmpty(user) && user.Length >= 3) s = ReplaceIgnoreCase(s, user, "<user>");
        string machine = Environment.MachineName;
        if (!string.IsNullOrEmpty(machine) && machine.Length >= 3) s = ReplaceIgnoreCase(s, machine, "<pc>");
        return s;
    }

    static string ReplaceIgnoreCase(string s, string find, string with)
    {
        var sb = new StringBuilder();
        int start = 0;
        while (true)
        {
            int i = s.IndexOf(find, start, StringComparison.OrdinalIgnoreCase);
            if (i < 0) break;
            sb.Append(s, start, i - start).Append(with);
            // The search resumes after the replaced text, so a replacement that contains the
            // search text cannot loop forever. This relies on find being non-empty, which every
            // caller checks.
            start = i + find.Length;
        }
        sb.Append(s, start, s.Length - start);
        return sb.ToString();
    }

    static string Clip(string s, int max)
    {
        return s.Length <= max ? s : s.Substring(0, max);
    }

    static string Iso(DateTime utc)
    {
        return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    static bool TryIso(string s, out DateTime utc)
    {
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
    }

    static string Dir()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenreRa", "WelvoVex", "reports");
    }
}

// Lightweight file logging so "it stopped working" reports are diagnosable from
// a single log file. Rotates at 384 KB (keeps the newest half).
static class Diag
{
    const long MaxBytes = 384L * 1024;
    static readonly object Gate = new object();
    static string _path;

    public static string LogPath
    {
        get
        {
            if (_path == null)
            {
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenreRa", "WelvoVex");
                    Directory.CreateDirectory(dir);
                    _path = Path.Combine(dir, "guard.log");
                }
                catch { _path = ""; }
            }
            return _path;
        }
    }

    public static void Log(string message)
    {
        string path = LogPath;
        if (string.IsNullOrEmpty(path)) return;
        lock (Gate)
        {
            try
            {
                var fi = new FileInfo(path);
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    string all = File.ReadAllText(path);
                    // Halving by characters can start the kept text mid-line. Log files stay near
                    // 384 KB, and the newest half always survives.
                    File.WriteAllText(path, all.Substring(all.Length / 2));
                }
                // Local time is used so log lines match the player's clock. Report timestamps, by
                // contrast, are UTC.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + "\r\n");
            }
            catch { /* logging must never break the guard */ }
        }
    }
}

// Per-process GPU utilisation and VRAM in use, read from the system counters:
//   \GPU Engine(pid_<n>_luid_...)\Utilization Percentage
//   \GPU Process Memory(pid_<n>_luid_...)\Dedicated Usage | Shared Usage
//
// Two reading paths:
//   1. PDH (pdh.dll + PdhGetFormattedCounterArray) - one wildcard query that
//      covers all processes at once.
//   2. The CLR PerformanceCounter path - one counter per matching instance,
//      used when the PDH query cannot be opened.
//
// Rate counters need two samples, so the first reading is not used.
internal sealed class GpuSampler
{
    public bool Available;
    public float UtilPct;      // peak across the sampled processes' engines, 0-100
    public double DedicatedGb; // VRAM on the local adapter
    public double SharedGb;    // VRAM in GPU-visible system RAM

    bool _probed;
    bool _usePdh;
    bool _primed;
    int _ticks;

    // PDH handles (0 = none).
    IntPtr _query = IntPtr.Zero;
    IntPtr _utilCounter = IntPtr.Zero;
    IntPtr _dedicatedCounter = IntPtr.Zero;
    IntPtr _sharedCounter = IntPtr.Zero;

    readonly Dictionary<string, PerformanceCounter> _util = new Dictionary<string, PerformanceCounter>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, PerformanceCounter> _dedicated = new Dictionary<string, PerformanceCounter>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, PerformanceCounter> _shared = new Dictionary<string, PerformanceCounter>(StringComparer.OrdinalIgnoreCase);

    // pids: Curio.exe plus (optionally) its WebView2 children.
    public void Sample(int[] pids)
    {
        if (!_probed) Probe();
        // No target processes means zero readings. A sampler that is unavailable keeps its last
        // values instead.
        if (pids == null || pids.Length == 0) { UtilPct = 0; DedicatedGb = 0; SharedGb = 0; return; }
        if (!Available) return;

        if (_usePdh)
        {
            try { SamplePdh(pids); }
            catch { /* keep the previous reading rather than fabricating one */ }
            return;
        }

        // CLR fallback.
        _ticks++;
        // Build the counter set on the first tick, then refresh it every fifth
        // tick so new and exited processes are picked up.
        if (_ticks == 1 || _ticks % 5 == 0) Rebuild(pids);

        float maxAny = 0f;
        float max3D = 0f;
        bool saw3D = false;
        foreach (var kv in _util)
        {
            try
            {
                float v = kv.Value.NextValue();
                if (v > maxAny) maxAny = v;
                if (kv.Key.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    saw3D = true;
                    if (v > max3D) max3D = v;
                }
            }
            catch { }
        }
        // Prefer the 3D engine; fall back to the busiest engine only if no 3D
        // engine reported.
        UtilPct = saw3D ? max3D : maxAny;
        ClampUtil();

        DedicatedGb = ReadBytes(_dedicated);
        SharedGb = ReadBytes(_shared);
    }

    // ---------- PDH ----------

    void Probe()
    {
        _probed = true;
        // Every step is checked: if the PDH query cannot be opened or no counter
        // can be added, the CLR counters below are used instead.
        try
        {
            IntPtr q;
            if (Native.PdhOpenQuery(null, IntPtr.Zero, out q) == 0)      // 0 == ERROR_SUCCESS
            {
                IntPtr u, d, s;
                bool okU = Native.PdhAddEnglishCounter(q, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out u) == 0;
                bool okD = Native.PdhAddEnglishCounter(q, @"\GPU Process Memory(*)\Dedicated Usage", IntPtr.Zero, out d) == 0;
                bool okS = Native.PdhAddEnglishCounter(q, @"\GPU Process Memory(*)\Shared Usage", IntPtr.Zero, out s) == 0;
                // One working counter is enough to use PDH. Failed ones are stored as zero, and
                // ReadPdh skips them, which leaves those readings at 0.
                if (okU || okD || okS)
                {
                    _query = q;
                    _utilCounter = okU ? u : IntPtr.Zero;
                    _dedicatedCounter = okD ? d : IntPtr.Zero;
                    _sharedCounter = okS ? s : IntPtr.Zero;
                    Native.PdhCollectQueryData(q);                       // first sample for the rate counters
                    _usePdh = true;
                    Available = true;
                    return;
                }
                // The query is closed only when no counter was added. On success it is kept for
                // the lifetime of the sampler.
                Native.PdhCloseQuery(q);
            }
        }
        catch { /* fall back to the CLR path below */ }

        try
        {
            // The fallback counts as available if either category exists. A missing category
            // simply yields no instances in Sync.
            Available = PerformanceCounterCategory.Exists("GPU Engine") ||
                        PerformanceCounterCategory.Exists("GPU Process Memory");
        }
        catch { Available = false; }
    }

    void SamplePdh(int[] pids)
    {
        if (_query == IntPtr.Zero) return;
        Native.PdhCollectQueryData(_query);
        if (!_primed)
        {
            // Rate counters need two samples; the first tick keeps the previous reading.
            _primed = true;
            return;
        }

        double maxAll = 0, max3D = 0;
        bool any3D = false;
        ReadPdh(_utilCounter, pids, (name, value) =>
        {
            if (value > maxAll) maxAll = value;
            if (name.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                any3D = true;
                if (value > max3D) max3D = value;
            }
        });
        // Prefer the 3D engine. Fall back to the busiest engine only if no 3D
        // engine reported.
        UtilPct = (float)(any3D ? max3D : maxAll);
        ClampUtil();

        DedicatedGb = SumPdhGb(_dedicatedCounter, pids);
        SharedGb = SumPdhGb(_sharedCounter, pids);
    }

    void ClampUtil()
    {
        if (UtilPct < 0f) UtilPct = 0f;
        if (UtilPct > 100f) UtilPct = 100f;
    }

    delegate void PdhValue(string name, double value);
    static double SumPdhGb(IntPtr counter, int[] pids)
    {
        double total = 0;
        // Negative or zero values are ignored so a counter glitch cannot lower the total. Bytes
        // are converted to GiB by dividing by 1024^3; for example, 2147483648 bytes gives 2.0.
        ReadPdh(counter, pids, (name, value) => { if (value > 0) total += value; });
        return total / Units.Gb;
    }

    static void ReadPdh(IntPtr counter, int[] pids, PdhValue onValue)
    {
        if (counter == IntPtr.Zero) return;
        uint size = 0, count = 0;
        // First call returns PDH_MORE_DATA (0x800007D2) with the required size.
        // 0x200 is PDH_FMT_DOUBLE.
        uint status = Native.PdhGetFormattedCounterArray(counter, 0x200, ref size, out count, IntPtr.Zero);
        if (status != 0x800007D2 && status != 0) return;
        if (size == 0) return;

        // The size comes from the first call. A counter instance added between the two calls makes
        // the second call fail, and that tick is simply skipped.
        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (Native.PdhGetFormattedCounterArray(counter, 0x200, ref size, out count, buffer) != 0) return;
            int itemSize = Marshal.SizeOf(typeof(Native.PdhFmtItem));
            for (int i = 0; i < (int)count; i++)
            {
                var item = (Native.PdhFmtItem)Marshal.PtrToStructure(IntPtr.Add(buffer, i * itemSize), typeof(Native.PdhFmtItem));
                if (item.Name == IntPtr.Zero) continue;
                string name = Marshal.PtrToStringUni(item.Name);
                if (string.IsNullOrEmpty(name) || !MatchesPid(name, pids)) continue;
                onValue(name, item.Value.DoubleValue);
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    // ---------- CLR fallback ----------

    static double ReadBytes(Dictionary<string, PerformanceCounter> map)
    {
        double total = 0;
        foreach (var kv in map)
        {
            try { float v = kv.Value.NextValue(); if (v > 0) total += v; }
            catch { }
        }
        return total / Units.Gb;
    }

    // Reconcile counter instances with the live instance list: open counters for
    // every current match and drop those whose pid no longer matches, so VRAM
    // does not ratchet up with every refresh.
    void Rebuild(int[] pids)
    {
        Sync("GPU Engine", "Utilization Percentage", pids, _util);
        Sync("GPU Process Memory", "Dedicated Usage", pids, _dedicated);
        Sync("GPU Process Memory", "Shared Usage", pids, _shared);
    }

    static void Sync(string category, string counter, int[] pids, Dictionary<string, PerformanceCounter> map)
    {
        string[] names;
        try { names = new PerformanceCounterCategory(category).GetInstanceNames(); }
        catch { return; }

        // Instances missing from this listing are treated as gone. A failed listing returns early
        // and keeps the current set untouched.
        var wanted = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < names.Length; i++)
        {
            if (!MatchesPid(names[i], pids)) continue;
            wanted[names[i]] = true;
            if (map.ContainsKey(names[i])) continue;                    // already open
            try
            {
                var pc = new PerformanceCounter(category, counter, names[i], true);
                // The first NextValue of a rate counter is always 0. Taking it here means the
                // first real read in Sample already has a baseline.
                pc.NextValue();                                        // rate counters need a first sample
                map[names[i]] = pc;
            }
            catch { }
        }
        // Release instances whose process has gone (crash, restart). Without this
        // the kept value locks at the exited process's VRAM.
        var dead = new List<string>();
        // Dead keys are collected first because the dictionary cannot be modified while its keys
        // are enumerated.
        foreach (var key in map.Keys) if (!wanted.ContainsKey(key)) dead.Add(key);
        for (int i = 0; i < dead.Count; i++)
        {
            try { map[dead[i]].Dispose(); } catch { }
            map.Remove(dead[i]);
        }
    }

    // Instance names look like "pid_18624_luid_0x00000000_0x0001d172_engtype_3D".
    static bool MatchesPid(string instance, int[] pids)
    {
        for (int i = 0; i < pids.Length; i++)
        {
            // The trailing underscore stops pid 12 from matching "pid_123_...".
            string tag = "pid_" + pids[i] + "_";
            if (instance.IndexOf(tag, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }
}

// User-configurable options, persisted per install.
sealed class GuardSettings
{
    // Defaults used when a settings file has no value for these keys.
    public const int DefaultReliefSeconds = 45;
    public const int DefaultReliefFaultsPerSec = 20000;

    public int CapGb = 16;
    public bool Watch = true;
    public bool IncludeWebview = true;
    public bool HardCommit;

    // Keep protecting Curio after this window closes (tray icon stays).
    public bool RunInBackground;
    // The minimize prompt was answered at least once, so never ask again.
    public bool BackgroundAsked;

    // Learn the machine's healthy Curio commit size to tune the working cap.
    public bool AdaptiveCap = true;

    // Length of each relief window in seconds. Clamped to 5..600 on load.
    public int ReliefSeconds = DefaultReliefSeconds;

    // Fault-rate threshold for relief. Clamped to 1000..10000000 on load.
    public int ReliefFaultsPerSec = DefaultReliefFaultsPerSec;

    public bool GuideHidden;
    public bool GuideCapDone;      // pressed "Set 16 GB for me"
    // Usage statistics; on by default.
    public bool UsageStats = true;
    public string LastNotifiedVersion = "";
    public string LastSeenNewsId = "";

    // --- Support rescue ----------------------------------------------------
    public bool VuplexRescue = true;

    public bool VuplexRescueAuto;
    // Stable per-install id sent with every report. A random 32-character id
    // generated on first use. Empty until first generated.
    public string InstallId = "";

    public static GuardSettings Load()
    {
        var s = new GuardSettings();
        try
        {
            string path = FilePath();
            if (!File.Exists(path)) return s;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                // A line with no '=' or an empty key is skipped. For a repeated key, the last
                // value wins.
                if (i <= 0) continue;
                map[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            s.CapGb = ReadInt(map, "CapGb", s.CapGb, 1, 4096);
            s.Watch = ReadBool(map, "Watch", s.Watch);
            s.IncludeWebview = ReadBool(map, "IncludeWebview", s.IncludeWebview);
            s.HardCommit = ReadBool(map, "HardCommit", s.HardCommit);
            s.RunInBackground = ReadBool(map, "RunInBackground", s.RunInBackground);
            s.BackgroundAsked = ReadBool(map, "BackgroundAsked", s.BackgroundAsked);
            s.AdaptiveCap = ReadBool(map, "AdaptiveCap", s.AdaptiveCap);
            s.GuideHidden = ReadBool(map, "GuideHidden", s.GuideHidden);
            s.GuideCapDone = ReadBool(map, "GuideCapDone", s.GuideCapDone);
            s.UsageStats = ReadBool(map, "UsageStats", s.UsageStats);
            s.VuplexRescue = ReadBool(map, "VuplexRescue", s.VuplexRescue);
            s.VuplexRescueAuto = ReadBool(map, "VuplexRescueAuto", s.VuplexRescueAuto);
            s.ReliefSeconds = ReadInt(map, "ReliefSeconds", s.ReliefSeconds, 5, 600);
            s.ReliefFaultsPerSec = ReadInt(map, "ReliefFaultsPerSec", s.ReliefFaultsPerSec, 1000, 10000000);

            string version;
            if (map.TryGetValue("LastNotifiedVersion", out version)) s.LastNotifiedVersion = version ?? "";
            string id;
            // Only a 32-character id is accepted. Anything else leaves InstallId empty, so a fresh
            // id is generated.
            if (map.TryGetValue("InstallId", out id) && id != null && id.Length == 32) s.InstallId = id;
            string seenNews;
            if (map.TryGetValue("LastSeenNewsId", out seenNews)) s.LastSeenNewsId = seenNews ?? "";
        }
        catch { /* malformed settings: keep the safe defaults */ }
        // Running in background implies the minimize prompt was answered.
        if (s.RunInBackground) s.BackgroundAsked = true;
        return s;
    }

    public void Save()
    {
        var b = new StringBuilder();
        b.Append("CapGb=").Append(CapGb).Append("\r\n");
        b.Append("Watch=").Append(Flag(Watch)).Append("\r\n");
        b.Append("IncludeWebview=").Append(Flag(IncludeWebview)).Append("\r\n");
        b.Append("HardCommit=").Append(Flag(HardCommit)).Append("\r\n");
        b.Append("RunInBackground=").Append(Flag(RunInBackground)).Append("\r\n");
        b.Append("BackgroundAsked=").Append(Flag(BackgroundAsked)).Append("\r\n");
        b.Append("AdaptiveCap=").Append(Flag(AdaptiveCap)).Append("\r\n");
        b.Append("GuideHidden=").Append(Flag(GuideHidden)).Append("\r\n");
        b.Append("GuideCapDone=").Append(Flag(GuideCapDone)).Append("\r\n");
        b.Append("UsageStats=").Append(Flag(UsageStats)).Append("\r\n");
        b.Append("VuplexRescue=").Append(Flag(VuplexRescue)).Append("\r\n");
        b.Append("VuplexRescueAuto=").Append(Flag(VuplexRescueAuto)).Append("\r\n");
        b.Append("InstallId=").Append(InstallId ?? "").Append("\r\n");
        b.Append("ReliefSeconds=").Append(ReliefSeconds).Append("\r\n");
        b.Append("ReliefFaultsPerSec=").Append(ReliefFaultsPerSec).Append("\r\n");
        b.Append("LastNotifiedVersion=").Append(LastNotifiedVersion ?? "").Append("\r\n");
        b.Append("LastSeenNewsId=").Append(LastSeenNewsId ?? "").Append("\r\n");
        // The file is overwritten in place, so a crash mid-write can leave a partial file. Load
        // then falls back to defaults for the missing keys.
        File.WriteAllText(FilePath(), b.ToString());
    }

    static string Flag(bool v) { return v ? "1" : "0"; }

    static bool ReadBool(Dictionary<string, string> map, string key, bool fallback)
    {
        string v;
        if (!map.TryGetValue(key, out v)) return fallback;
        // Any value other than "1" or "true" reads as false, not as the default.
        return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    static int ReadInt(Dictionary<string, string> map, string key, int fallback, int min, int max)
    {
        string v;
        int n;
        // Parsing uses the current culture. An unparsable value keeps the default, and a parsed
        // one is clamped, so CapGb=0 loads as 1.
        if (!map.TryGetValue(key, out v) || !int.TryParse(v, out n)) return fallback;
        return Math.Max(min, Math.Min(max, n));
    }

    // Test-harness override: keeps test runs away from the live settings file.
    public static string PathOverride;

    static string FilePath()
    {
        // When set, the override path's folder is not created.
        if (!string.IsNullOrEmpty(PathOverride)) return PathOverride;
        // Per-user roaming data.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenreRa", "WelvoVex");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "settings.ini");
    }
}
