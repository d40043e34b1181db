/*
 * Keeps the working sets of the target processes under a hard cap, and lifts the caps for a while
 * when a webview process starts or reloads or when a capped process pages heavily. The caller
 * drives it by calling Tick on a timer. Each Tick takes a snapshot, resets per-process state when
 * the target pid set changes or disappears, updates page-fault rates and tracks webview pids. It
 * then ends or extends an active relief window, starts a new one, or reapplies caps through Apply.
 * When the policy asks for hard commit, Apply also puts the target processes in a job object with
 * a per-process memory limit; BeginRelief and ReleaseAll remove these limits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal sealed class MemoryGuard : IDisposable
{
    public const string CurioName = "Curio";
    public const string WebviewName = "Vuplex WebView.vuplex";

    // The webview is capped generously and only once it has settled; it is
    // relieved rather than re-capped while it starts or reloads.
    private const long WebviewCapBytes = 3 * Units.GbL;
    /// <summary>
    /// A webview pid must have been seen for at least 15 seconds before EligibleWebviews returns
    /// it, so a process that is still starting is not capped.
    /// </summary>
    private const int WebviewMinAgeSeconds = 15;
    /// <summary>
    /// After a webview-triggered relief ends, new webview pids cannot start another one for 60
    /// seconds.
    /// </summary>
    private const int WebviewReliefCooldownSeconds = 60;
    private const int ThrashReliefCooldownSeconds = 120;
    /// <summary>
    /// When Apply failed and the signature has not changed, the next attempt waits at least 10
    /// seconds.
    /// </summary>
    private const int FailedRetrySeconds = 10;
    /// <summary>
    /// IsThrashing must hold on two enforcement ticks in a row before relief starts; any tick
    /// without thrashing resets the count.
    /// </summary>
    private const int ThrashConfirmChecks = 2;
    /// <summary>
    /// Each extension moves ReliefUntil 10 seconds ahead; extensions stop once 180 seconds have
    /// passed since the relief began, so a relief lasts at most about 190 seconds.
    /// </summary>
    private const int ReliefExtendSeconds = 10;
    private const int MaxReliefSeconds = 180;
    /// <summary>
    /// A process counts as at the cap once its working set reaches 90% of CapGb, for example 7.2 GB
    /// under an 8 GB cap.
    /// </summary>
    private const double AtCapFraction = 0.90;

    // Minimum working set passed with every limit.
    private static readonly UIntPtr MinWorkingSet = new UIntPtr(50 * Units.Mb);
    /// <summary>
    /// Passed as the maximum when a cap is lifted: 256 GB on 64-bit, and 0x80000000 bytes (2 GB) in
    /// a 32-bit process.
    /// </summary>
    private static readonly UIntPtr Unbounded = IntPtr.Size == 8
        ? new UIntPtr(256 * Units.GbL)
        : new UIntPtr(0x80000000UL);

    /// <summary>
    /// The job object handle is created lazily, only when the policy asks for hard commit. Zero
    /// means no job, and ReleaseAll closes it.
    /// </summary>
    private IntPtr _job;
    private readonly string _curioName;
    private readonly string _webviewName;
    /// <summary>
    /// The key, webview list and policy from the last Apply. Setting it to "" makes the next
    /// non-forced Apply run in full.
    /// </summary>
    private string _appliedSignature = "";
    /// <summary>
    /// The comma-joined target pids; any change in it resets the per-process state.
    /// </summary>
    private string _curioKey = "";
    private readonly Dictionary<int, DateTime> _webviewFirstSeen = new Dictionary<int, DateTime>();
    /// <summary>
    /// Only webview pids whose cap was set are lifted later, so webviews this code never touched
    /// keep their own settings.
    /// </summary>
    private readonly HashSet<int> _cappedWebviews = new HashSet<int>();
    /// <summary>
    /// The page-fault counter per pid from the previous sample, and the per-second rate derived
    /// from it.
    /// </summary>
    private readonly Dictionary<int, ulong> _lastFaults = new Dictionary<int, ulong>();
    private readonly Dictionary<int, double> _faultRates = new Dictionary<int, double>();
    /// <summary>
    /// The first TrackWebviews call only records the webview pids already running; later new pids
    /// count as spawned.
    /// </summary>
    private bool _webviewBaselineTaken;
    private bool _webviewEverLive;
    private DateTime _lastFaultsAt;
    private DateTime _lastWebviewReliefEnd = DateTime.MinValue;
    private DateTime _lastThrashReliefEnd = DateTime.MinValue;
    private DateTime _lastFailedApply = DateTime.MinValue;
    private DateTime _lastEnforce = DateTime.MinValue;
    private int _thrashChecks;
    private int _thrashReliefs;
    /// <summary>
    /// Records whether the cap should be reapplied when relief ends, even if watching is off.
    /// </summary>
    private bool _resumeAfterRelief;
    private DateTime _reliefStarted;

    public ProcessSnapshot Snapshot { get; private set; }
    public GuardState State { get; private set; }
    public string Message { get; private set; }
    public string ReliefReason { get; private set; }
    public DateTime ReliefUntil { get; private set; }
    public double FaultsPerSec { get; private set; }

    public bool Attached { get { return State == GuardState.Capped; } }
    public int ReliefSecondsLeft
    {
        // Rounds up and clamps at zero: 2.1 seconds left reads as 3, and a deadline already passed
        // reads as 0.
        get { return State == GuardState.Relief ? (int)Math.Max(0, Math.Ceiling((ReliefUntil - DateTime.UtcNow).TotalSeconds)) : 0; }
    }

    public MemoryGuard()
        : this(CurioName, WebviewName)
    {
    }

    public MemoryGuard(string curioName, string webviewName)
    {
        _curioName = curioName;
        _webviewName = webviewName;
        Snapshot = new ProcessSnapshot();
        State = GuardState.Idle;
        Message = "";
        ReliefReason = "";
    }

    private ProcessSnapshot TakeSnapshot()
    {
        return ProcessSnapshot.Take(_curioName, _webviewName);
    }

    public void Tick(GuardPolicy policy, bool watch)
    {
        Snapshot = TakeSnapshot();
        DateTime now = Snapshot.Taken;
        // The snapshot is refreshed on every call, so Snapshot stays current, but enforcement runs
        // at most about once a second.
        if ((now - _lastEnforce).TotalMilliseconds < 950) return;
        _lastEnforce = now;

        if (!Snapshot.CurioRunning) { OnCurioGone(); return; }
        OnCurioSeen(now);
        UpdateFaultRate(now);

        // Read before TrackWebviews sets it, so the first webview seen is reported as starting
        // rather than reloading.
        bool wasEverLive = _webviewEverLive;
        int spawned;
        TrackWebviews(now, out spawned);

        if (State == GuardState.Relief)
        {
            if (now < ReliefUntil) return;

            // Adaptive mode with heavy paging: extend the relief window in
            // short bursts instead of snapping straight back under the cap.
            if (policy.Adaptive && FaultsPerSec >= policy.ReliefFaultsPerSec / 2.0 &&
                (now - _reliefStarted).TotalSeconds < MaxReliefSeconds)
            {
                ReliefUntil = now.AddSeconds(ReliefExtendSeconds);
                Diag.Log(string.Format("relief extended {0}s (faults {1:0}/s still high)", ReliefExtendSeconds, FaultsPerSec));
                return;
            }
            // Each cooldown is chosen by matching text in the reason. Reasons built in Tick
            // contain "webview" or "paging", and a reason passed to Relief that contains either
            // word starts the same cooldown.
            if (ReliefReason.IndexOf("webview", StringComparison.OrdinalIgnoreCase) >= 0) _lastWebviewReliefEnd = now;
            if (ReliefReason.IndexOf("paging", StringComparison.OrdinalIgnoreCase) >= 0) _lastThrashReliefEnd = now;
            ReliefReason = "";
            // While watching, the cap is reapplied even if no cap was active before the relief.
            if (_resumeAfterRelief || watch)
            {
                Diag.Log("relief over; re-applying cap");
                Apply(policy, true);
            }
            else
            {
                Diag.Log("relief over; cap was not on, leaving it off");
                State = GuardState.Idle;
            }
            return;
        }

        if (!watch) return; // one-shot cap: nothing to adapt

        if (policy.Adaptive && State == GuardState.Capped)
        {
            // Only pids that appeared after the baseline count as spawned, so webviews already
            // running when the target was first seen never cause relief.
            if (spawned > 0 && (now - _lastWebviewReliefEnd).TotalSeconds >= WebviewReliefCooldownSeconds)
            {
                BeginRelief(wasEverLive ? "webview reloading" : "webview starting", policy.ReliefSeconds, now);
                return;
            }
            if (IsThrashing(policy))
            {
                _thrashChecks++;
                if (_thrashChecks >= ThrashConfirmChecks &&
                    (now - _lastThrashReliefEnd).TotalSeconds >= ThrashReliefCooldownSeconds)
                {
                    _thrashReliefs++;
                    BeginRelief(string.Format("heavy paging at the cap ({0:0}k faults/s)", FaultsPerSec / 1000.0), policy.ReliefSeconds, now);
                    return;
                }
            }
            else
            {
                _thrashChecks = 0;
            }
        }

        // Not forced, so an unchanged signature returns early while the cap is active.
        Apply(policy, false);
    }

    public void ApplyNow(GuardPolicy policy)
    {
        // The snapshot is retaken only if the cached one shows no target process, so a fresh start
        // is found without waiting for a Tick.
        if (!Snapshot.CurioRunning) Snapshot = TakeSnapshot();
        if (!Snapshot.CurioRunning)
        {
            State = GuardState.Idle;
            Message = "Curio.exe is not running. Start SyveRix first.";
            return;
        }
        ReliefReason = "";
        Apply(policy, true);
    }

    // Lifts every cap for a window; returns whether a cap was active.
    public bool Relief(string reason, int seconds)
    {
        if (!Snapshot.CurioRunning) Snapshot = TakeSnapshot();
        if (!Snapshot.CurioRunning)
        {
            Message = "Curio.exe is not running. Start SyveRix first.";
            return false;
        }
        // Read before BeginRelief switches the state to Relief.
        bool wasCapped = State == GuardState.Capped;
        BeginRelief(reason, seconds, DateTime.UtcNow);
        return wasCapped;
    }

    public void ReleaseAll()
    {
        ProcessSnapshot snap = TakeSnapshot();
        int released = 0;
        // The target pids are lifted without checking, but webviews only when this code capped
        // them.
        foreach (int pid in snap.CurioPids) { if (LiftWorkingSet(pid)) released++; }
        foreach (int pid in snap.WebviewPids)
        {
            if (_cappedWebviews.Contains(pid) && LiftWorkingSet(pid)) released++;
        }
        // Drop the commit limit before closing the job.
        if (_job != IntPtr.Zero)
        {
            int err;
            // The result is ignored, and the handle is closed and zeroed either way.
            Native.SetJobLimits(_job, BreakawayOnlyLimits(), out err);
            Native.CloseHandle(_job);
            _job = IntPtr.Zero;
        }
        _cappedWebviews.Clear();
        _appliedSignature = "";
        State = GuardState.Idle;
        Diag.Log("released caps on " + released + " process(es)");
    }

    public void Dispose()
    {
        // Runs ReleaseAll only when a cap, relief, job or capped webview may still be in effect.
        if (State != GuardState.Idle || _job != IntPtr.Zero || _cappedWebviews.Count > 0) ReleaseAll();
    }

    private void OnCurioSeen(DateTime now)
    {
        // The key depends on the order of CurioPids, so the same pids in another order also count
        // as a change.
        string key = string.Join(",", Snapshot.CurioPids);
        if (key != _curioKey)
        {
            Diag.Log("curio pids now [" + key + "]");
            _curioKey = key;
            _appliedSignature = "";
            _lastFaults.Clear();
            // The counters are seeded so the first rate is measured from now and not from the
            // whole fault count since the process started.
            foreach (ProcInfo p in Snapshot.Curio) _lastFaults[p.Id] = p.PageFaults;
            _faultRates.Clear();
            _lastFaultsAt = now;
            FaultsPerSec = 0;
            _thrashChecks = 0;
            _thrashReliefs = 0;
            // State falls back to Idle and the signature is cleared, so the next Apply caps the
            // new pids in full.
            State = GuardState.Idle;
            ReliefReason = "";
        }
    }

    private void OnCurioGone()
    {
        if (State != GuardState.Idle) Diag.Log("curio gone");
        State = GuardState.Idle;
        ReliefReason = "";
        _curioKey = "";
        _appliedSignature = "";
        _webviewFirstSeen.Clear();
        _cappedWebviews.Clear();
        _webviewBaselineTaken = false;
        _webviewEverLive = false;
        _thrashChecks = 0;
        _thrashReliefs = 0;
        FaultsPerSec = 0;
        _lastFaults.Clear();
        _faultRates.Clear();
    }

    private void UpdateFaultRate(DateTime now)
    {
        double elapsed = (now - _lastFaultsAt).TotalSeconds;
        // Samples closer together than half a second keep the previous rates, which avoids
        // dividing by a tiny interval.
        if (elapsed < 0.5) return;
        double max = 0;
        foreach (ProcInfo p in Snapshot.Curio)
        {
            ulong prev;
            // An unknown pid, or a counter that went down, gives 0. Otherwise 150000 faults after
            // 100000 over 2 seconds gives 25000/s.
            double rate = _lastFaults.TryGetValue(p.Id, out prev) && p.PageFaults >= prev
                ? (p.PageFaults - prev) / elapsed
                : 0.0;
            _faultRates[p.Id] = rate;
            _lastFaults[p.Id] = p.PageFaults;
            if (rate > max) max = rate;
        }
        // The reported rate is the highest rate of any single process, not the sum.
        FaultsPerSec = max;
        _lastFaultsAt = now;
    }

    public double FaultRateOf(int pid)
    {
        double r;
        return _faultRates.TryGetValue(pid, out r) ? r : 0.0;
    }

    private void TrackWebviews(DateTime now, out int spawned)
    {
        spawned = 0;
        HashSet<int> alive = new HashSet<int>(Snapshot.WebviewPids);
        foreach (int pid in alive)
        {
            if (!_webviewFirstSeen.ContainsKey(pid))
            {
                _webviewFirstSeen[pid] = now;
                if (_webviewBaselineTaken) spawned++;
            }
        }
        // Pids that have gone are collected first, because the dictionary cannot be changed while
        // its keys are enumerated.
        List<int> gone = new List<int>();
        foreach (int pid in _webviewFirstSeen.Keys)
        {
            if (!alive.Contains(pid)) gone.Add(pid);
        }
        foreach (int pid in gone)
        {
            _webviewFirstSeen.Remove(pid);
            _cappedWebviews.Remove(pid);
        }
        _webviewBaselineTaken = true;
        if (alive.Count > 0) _webviewEverLive = true;
    }

    // Webview processes old enough to be capped.
    private List<int> EligibleWebviews(DateTime now)
    {
        List<int> list = new List<int>();
        foreach (KeyValuePair<int, DateTime> pair in _webviewFirstSeen)
        {
            if ((now - pair.Value).TotalSeconds >= WebviewMinAgeSeconds) list.Add(pair.Key);
        }
        // Sorted so the signature string stays the same whatever order the dictionary returns.
        list.Sort();
        return list;
    }

    // Working set near the cap and faulting hard.
    private bool IsThrashing(GuardPolicy policy)
    {
        foreach (ProcInfo p in Snapshot.Curio)
        {
            double wsGb = p.WorkingSet / Units.Gb;
            // Processes below 90% of the cap are skipped whatever their fault rate.
            if (wsGb < policy.CapGb * AtCapFraction) continue;
            if (FaultRateOf(p.Id) >= policy.ReliefFaultsPerSec) return true;
        }
        return false;
    }

    private void Apply(GuardPolicy policy, bool force)
    {
        DateTime now = DateTime.UtcNow;
        List<int> webviews = policy.IncludeWebview ? EligibleWebviews(now) : new List<int>();
        // A change in pids, eligible webviews or policy settings changes the signature and forces
        // a full apply.
        string signature = _curioKey + "|" + string.Join(",", webviews) + "|" + policy.Signature();
        if (!force && signature == _appliedSignature)
        {
            if (State == GuardState.Capped) return;
            // Failed apply: retried on a slow timer rather than on every tick.
            if (State == GuardState.Failed && (now - _lastFailedApply).TotalSeconds < FailedRetrySeconds) return;
        }

        // The job is configured before the processes are capped, so CapProcess can add them to it.
        SyncJob(policy);

        bool ok = false;
        // The result is true if any target process was capped; webview results never affect State.
        foreach (int pid in Snapshot.CurioPids) ok |= CapProcess(pid, policy.CapBytes, policy.HardCommit);

        // Iterates over a copy because the set is changed in the loop. Webviews that are no longer
        // eligible, such as when the policy stops including webviews, have their caps lifted.
        foreach (int pid in new List<int>(_cappedWebviews))
        {
            if (webviews.Contains(pid)) continue;
            LiftWorkingSet(pid);
            _cappedWebviews.Remove(pid);
        }
        // Webviews get the smaller of 3 GB and the policy cap, and never join the job.
        long webviewCap = Math.Min(WebviewCapBytes, policy.CapBytes);
        foreach (int pid in webviews)
        {
            if (CapProcess(pid, webviewCap, false)) _cappedWebviews.Add(pid);
        }

        _appliedSignature = signature;
        _thrashChecks = 0;
        State = ok ? GuardState.Capped : GuardState.Failed;
        if (ok)
        {
            Message = "Cap applied. Keep this window/tray running.";
            if (_thrashReliefs >= 2)
                Message += " SyveRix keeps paging hard at this cap; a higher cap may run smoother.";
        }
        else _lastFailedApply = now;
        Diag.Log(string.Format("apply cap={0:0.#}GB hardCommit={1} curio=[{2}] webviews=[{3}] -> {4}{5}",
            policy.CapGb, policy.HardCommit, _curioKey, string.Join(",", webviews), State, ok ? "" : " (" + Message + ")"));
    }

    private void BeginRelief(string reason, int seconds, DateTime now)
    {
        // A relief started during another relief keeps the earlier intent to resume.
        _resumeAfterRelief = State == GuardState.Capped || (State == GuardState.Relief && _resumeAfterRelief);
        _reliefStarted = now;
        // The window is at least 5 seconds long even when a smaller value is passed.
        ReliefUntil = now.AddSeconds(Math.Max(5, seconds));
        ReliefReason = reason;
        State = GuardState.Relief;
        _appliedSignature = "";
        _thrashChecks = 0;

        if (_job != IntPtr.Zero)
        {
            int err;
            // Replacing the limits removes the per-process memory limit but keeps the job and its
            // membership for the next Apply.
            Native.SetJobLimits(_job, BreakawayOnlyLimits(), out err);
        }

        foreach (int pid in Snapshot.CurioPids) LiftWorkingSet(pid);
        foreach (int pid in Snapshot.WebviewPids)
        {
            if (_cappedWebviews.Contains(pid)) LiftWorkingSet(pid);
        }
        // The set is cleared even when a lift failed, so failed pids are not retried.
        _cappedWebviews.Clear();
        Diag.Log(string.Format("relief {0}s: {1}", seconds, reason));
    }

    private void SyncJob(GuardPolicy policy)
    {
        if (_job == IntPtr.Zero)
        {
            // A job is created only for hard commit. An existing job under a policy without hard
            // commit is reset to breakaway-only limits.
            if (!policy.HardCommit) return;
            _job = Native.CreateJobObject(IntPtr.Zero, null);
            if (_job == IntPtr.Zero)
            {
                Message = "CreateJobObject failed: " + Marshal.GetLastWin32Error();
                return;
            }
        }

        Native.JobExtendedLimit info = BreakawayOnlyLimits();
        if (policy.HardCommit)
        {
            info.BasicLimitInformation.LimitFlags |=
                Native.JOB_OBJECT_LIMIT_PROCESS_MEMORY;
            // The commit limit equals the working-set cap in bytes.
            info.ProcessMemoryLimit = new UIntPtr((ulong)policy.CapBytes);
        }
        int err;
        if (!Native.SetJobLimits(_job, info, out err))
            Message = "SetInformationJobObject failed: " + err;
    }

    private static Native.JobExtendedLimit BreakawayOnlyLimits()
    {
        Native.JobExtendedLimit info = new Native.JobExtendedLimit();
        // These flags let child processes of jobbed processes be created outside the job.
        info.BasicLimitInformation.LimitFlags =
            Native.JOB_OBJECT_LIMIT_BREAKAWAY_OK | Native.JOB_OBJECT_LIMIT_SILENT_BREAKAWAY_OK;
        return info;
    }

    private bool CapProcess(int pid, long capBytes, bool joinJob)
    {
        uint access = Native.PROCESS_SET_QUOTA | Native.PROCESS_QUERY_INFORMATION | Native.PROCESS_SET_INFORMATION;
        // Adding a process to a job needs terminate access as well as set-quota access.
        if (joinJob && _job != IntPtr.Zero) access |= Native.PROCESS_TERMINATE;

        IntPtr h = Native.OpenProcess(access, false, pid);
        if (h == IntPtr.Zero)
        {
            Message = "OpenProcess failed (" + Marshal.GetLastWin32Error() + "). Try running the guard as Administrator.";
            return false;
        }
        try
        {
            if (joinJob && _job != IntPtr.Zero)
            {
                bool inJob;
                // If IsProcessInJob fails, assignment is still attempted.
                if (!Native.IsProcessInJob(h, _job, out inJob) || !inJob)
                {
                    // A failed assignment is only logged; the working-set cap below still applies.
                    if (!Native.AssignProcessToJobObject(_job, h))
                        Diag.Log("AssignProcessToJobObject(" + pid + ") failed: " + Marshal.GetLastWin32Error() + " (hard commit will not apply to this process)");
                }
            }
            // The minimum is soft and the maximum is hard, so the process is trimmed to stay at or
            // under capBytes.
            if (!Native.SetProcessWorkingSetSizeEx(h, MinWorkingSet, new UIntPtr((ulong)capBytes),
                Native.QUOTA_LIMITS_HARDWS_MIN_DISABLE | Native.QUOTA_LIMITS_HARDWS_MAX_ENABLE))
            {
                Message = "SetProcessWorkingSetSizeEx failed: " + Marshal.GetLastWin32Error();
                return false;
            }
            return true;
        }
        finally { Native.CloseHandle(h); }
    }

    // Hard limits off and the maximum back to unbounded.
    private static bool LiftWorkingSet(int pid)
    {
        uint access = Native.PROCESS_SET_QUOTA | Native.PROCESS_QUERY_INFORMATION | Native.PROCESS_SET_INFORMATION;
        IntPtr h = Native.OpenProcess(access, false, pid);
        // A process that cannot be opened, or that has exited, reports false without touching
        // Message.
        if (h == IntPtr.Zero) return false;
        try
        {
            return Native.SetProcessWorkingSetSizeEx(h, MinWorkingSet, Unbounded,
                Native.QUOTA_LIMITS_HARDWS_MIN_DISABLE | Native.QUOTA_LIMITS_HARDWS_MAX_DISABLE);
        }
        finally { Native.CloseHandle(h); }
    }
}
