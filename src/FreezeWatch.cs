/*
 * Watches whether the game's window stops answering, and once a hang has lasted five seconds
 * records a freeze in the session and works up to three escalating rungs. Tick is called
 * repeatedly with the current time. It keeps the hang start, the current rung and the time the
 * next rung is due, and it resets all of them once the window answers again. ReadWaitChain fills
 * in the freeze's chain and picks the first process outside the game that the window thread waits
 * on. Rescue, called by Tick or by the user while RescueOffered is set, ends that process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

/// <summary>
/// Watches the game's main window for freezes within one session, records each in the session and
/// climbs the rescue ladder while it lasts: relief of the cap, then the blocking Vuplex process, then
/// the whole Vuplex browser.
/// </summary>
internal sealed class FreezeWatch
{
    private const int FreezeSeconds = 5;
    /// <summary>
    /// The wait-chain node type that stands for a thread; every other type is an object the thread
    /// waits on.
    /// </summary>
    private const int WctThreadType = 8;
    /// <summary>
    /// Indexed by node type; index 0 is never used as a name, and types outside the table are shown
    /// as their number.
    /// </summary>
    private static readonly string[] WaitTypes =
    {
        "", "CriticalSection", "SendMessage", "Mutex", "Alpc", "Com", "ThreadWait", "ProcessWait",
        "Thread", "ComActivation", "Unknown", "SocketIo", "SmbIo"
    };

    private readonly MemoryGuard _guard;
    private readonly GuardSettings _settings;
    private readonly Action<string, string> _notice;
    private DateTime _hungSince = DateTime.MinValue;   // MinValue while the window answers
    private DateTime _nextRung;
    /// <summary>
    /// The freeze being recorded: null until a hang has lasted FreezeSeconds, and null again once
    /// the hang ends.
    /// </summary>
    private FreezeInfo _freeze;
    private int _rung;
    private int _blockerPid;
    private IntPtr _window;   // the window that hung, kept while the freeze lasts
    private string _exe = "";
    /// <summary>
    /// Set at the first failure, so only one failure is ever logged.
    /// </summary>
    private bool _failed;

    public FreezeWatch(MemoryGuard guard, GuardSettings settings, Action<string, string> notice)
    {
        _guard = guard;
        _settings = settings;
        _notice = notice;
    }

    /// <summary>True while a Vuplex rescue waits for the user's Rescue button.</summary>
    public bool RescueOffered { get; private set; }

    public void Tick(GameSession session, string curioExe, DateTime nowUtc)
    {
        _exe = curioExe;
        IntPtr window;
        // A failed check also lands here, so the game then counts as answering and any open freeze
        // is closed as recovered.
        if (!Hung(session.CurioPid, out window))
        {
            if (_freeze != null)
            {
                _freeze.Recovered = true;
                // A freeze counts as rescued when any rescue step recorded itself before the
                // window answered.
                _freeze.RescueWorked = _freeze.Rescue != "";
                Diag.Log("freeze: the game answers again after " + Math.Round(_freeze.Seconds) + " s");
            }
            _freeze = null;
            _hungSince = DateTime.MinValue;
            _window = IntPtr.Zero;
            RescueOffered = false;
            return;
        }
        if (_hungSince == DateTime.MinValue) _hungSince = nowUtc;
        _window = window;
        double seconds = (nowUtc - _hungSince).TotalSeconds;
        // For example, with a hang seen at 10:00:00, a tick at 10:00:03 does nothing and the
        // freeze is recorded on the first tick at or after 10:00:05.
        if (seconds < FreezeSeconds) return;
        if (_freeze == null)
        {
            _freeze = new FreezeInfo();
            session.Freezes.Add(_freeze);
            _rung = 0;
            _nextRung = nowUtc;
            ReadWaitChain(window, session.CurioPid);
            Diag.Log("freeze: the game does not answer; chain " + _freeze.Chain);
        }
        _freeze.Seconds = seconds;
        // After rung 3 nothing more is tried, but Seconds keeps growing until the window answers.
        if (_rung >= 3 || nowUtc < _nextRung) return;
        _rung++;
        // Rungs are spaced by the relief duration: with ReliefSeconds 30, rung 1 runs at 5 s of
        // hang, rung 2 at 35 s and rung 3 at 65 s.
        _nextRung = nowUtc.AddSeconds(_settings.ReliefSeconds);
        if (_rung == 3) ReadWaitChain(window, session.CurioPid);   // rung 2 may have ended the blocker
        if (_rung == 1)
        {
            if (_guard.Relief("game not responding", _settings.ReliefSeconds)) _freeze.Rescue = "relief";
        }
        else if (_freeze.BlockedType != "" && _settings.VuplexRescue)
        {
            // Rungs 2 and 3 act only when the blocker's web-view type was read and the setting
            // allows a rescue; otherwise the rung is still used up.
            if (_settings.VuplexRescueAuto) Rescue();
            else
            {
                RescueOffered = true;
                _notice("Curio is not responding", "Its web view (" + _freeze.BlockedType
                    + ") is holding it up. Press Rescue in the RAM Guard window to end it.");
            }
        }
    }

    /// <summary>Ends the blocking Vuplex process, or its whole browser on the last rung.</summary>
    public void Rescue()
    {
        RescueOffered = false;
        if (_freeze == null) return;
        try
        {
            // The rung reached at this moment decides the scope, so a late press of the Rescue
            // button acts at whatever rung Tick has reached since.
            string tier = VuplexRescue.End((uint)_blockerPid, _exe, _rung >= 3);
            if (tier != null) _freeze.Rescue = tier;
        }
        catch (Exception e) { Diag.Log("freeze: rescue failed " + e.Message); }
    }

    private bool Hung(int pid, out IntPtr window)
    {
        // A hung window may be hidden behind its ghost window, so the one found at the hang is asked again.
        window = _window;
        try
        {
            if (window == IntPtr.Zero)
                using (Process p = Process.GetProcessById(pid)) window = p.MainWindowHandle;
            return window != IntPtr.Zero && Native.IsHungAppWindow(window);
        }
        catch (Exception e)
        {
            Failed(e);
            return false;
        }
    }

    // The window thread's wait chain: Chain, WaitType, and the first other process it waits on.
    private void ReadWaitChain(IntPtr window, int curioPid)
    {
        IntPtr session = IntPtr.Zero, nodes = IntPtr.Zero;
        _blockerPid = 0;
        _freeze.BlockedBy = _freeze.BlockedType = _freeze.Chain = "";
        try
        {
            uint ignored;
            uint thread = Native.GetWindowThreadProcessId(window, out ignored);
            session = Native.OpenThreadWaitChainSession(0, IntPtr.Zero);
            if (session == IntPtr.Zero) return;
            // The buffer holds WCT_MAX_NODE_COUNT nodes; count goes in as that capacity and comes
            // back as the number of nodes filled.
            nodes = Marshal.AllocHGlobal(Native.WaitChainNodeSize * (int)Native.WCT_MAX_NODE_COUNT);
            uint count = Native.WCT_MAX_NODE_COUNT;
            bool cycle;
            if (!Native.GetThreadWaitChain(session, IntPtr.Zero, Native.WCTP_GETINFO_ALL_FLAGS, thread, ref count, nodes, out cycle)) return;
            var chain = new List<string>();
            for (int i = 0; i < count; i++)
            {
                IntPtr node = IntPtr.Add(nodes, i * Native.WaitChainNodeSize);
                int type = Marshal.ReadInt32(node);
                if (type != WctThreadType)
                {
                    string name = type > 0 && type < WaitTypes.Length ? WaitTypes[type] : type.ToString();
                    if (_freeze.WaitType == "") _freeze.WaitType = name;
                    // Object nodes carry their name as a UTF-16 string at offset 8; thread nodes
                    // carry the process id there and the thread id at offset 12.
                    string obj = Marshal.PtrToStringUni(IntPtr.Add(node, 8));
                    chain.Add(string.IsNullOrEmpty(obj) ? name : name + " " + obj);
                    continue;
                }
                int pid = Marshal.ReadInt32(node, 8);
                string process = NameOf(pid);
                chain.Add(string.Format("thread {0} of {1}", Marshal.ReadInt32(node, 12), process));
                // Only the first thread of another process becomes the blocker; the game's own
                // threads are listed but skipped.
                if (pid == curioPid || _blockerPid != 0) continue;
                _blockerPid = pid;
                _freeze.BlockedBy = process;
                if (process.Equals(VuplexRescue.ProcessName, StringComparison.OrdinalIgnoreCase)) _freeze.BlockedType = VuplexType(pid);
            }
            _freeze.Chain = string.Join(" > ", chain) + (cycle ? " (cycle)" : "");
        }
        catch (Exception e) { Failed(e); }
        finally
        {
            if (nodes != IntPtr.Zero) Marshal.FreeHGlobal(nodes);
            if (session != IntPtr.Zero) Native.CloseThreadWaitChainSession(session);
        }
    }

    private static string NameOf(int pid)
    {
        try { using (Process p = Process.GetProcessById(pid)) return p.ProcessName; }
        catch { return "pid " + pid; }
    }

    // The --type= of the process's command line, "browser" without one.
    private string VuplexType(int pid)
    {
        try
        {
            // Only the first matching row is read; no row or an error gives an empty type.
            using (var s = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
            using (var found = s.Get())
                foreach (ManagementObject o in found) return VuplexRescue.TypeOf(o["CommandLine"] as string ?? "");
        }
        catch (Exception e) { Failed(e); }
        return "";
    }

    private void Failed(Exception e)
    {
        if (_failed) return;
        _failed = true;
        Diag.Log("freeze: Windows could not be asked (" + e.Message + "); the game counts as answering");
    }
}
