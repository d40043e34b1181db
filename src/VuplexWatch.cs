using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;

/// <summary>What is known about the moment Curio's web browser process ended.</summary>
internal sealed class BrowserDeath
{
    public DateTime AtUtc;
    public int ExitCode;
    public double SessionMinutes;
    public double CommitPct;
    public double VramPct;
    public string ExitCodeHex { get { return "0x" + ((uint)ExitCode).ToString("X8", CultureInfo.InvariantCulture); } }
    public string Reason = "";
}

/// <summary>
/// Notices when Curio's own web browser process dies. It has no window of its own, so the watch
/// follows the process instead and records when it ended, with what exit code, and how full commit
/// and GPU memory were at that moment. Read on demand by the main window.
/// </summary>
internal sealed class VuplexWatch
{
    private Process _browser;
    private int _browserPid;
    private readonly HashSet<int> _checked = new HashSet<int>();

    public BrowserDeath Death { get; private set; }

    /// <summary>True once the browser has been seen dead and is no longer watched.</summary>
    public bool Gone { get { return Death != null && _browser == null; } }

    /// <returns>the death, if the browser has just ended.</returns>
    public BrowserDeath Tick(int curioPid, string curioDir, IList<int> webviewPids, int clientCount, DateTime nowUtc, DateTime sessionStartUtc, double commitPct, double vramPct)
    {
        if (_browser != null)
        {
            bool exited;
            // A handle that can no longer be queried is treated as exited, so the watch still
            // records a death rather than staying stuck.
            try { exited = _browser.HasExited; } catch { exited = true; }
            if (!exited) return null;

            // -1 stands when the exit code cannot be read; Describe reports 0xFFFFFFFF as killed
            // or unavailable.
            int code = -1;
            try { code = _browser.ExitCode; } catch { }
            _browser.Dispose();
            _browser = null;

            Death = new BrowserDeath
            {
                AtUtc = nowUtc,
                ExitCode = code,
                Reason = Describe(code),
                SessionMinutes = Math.Round((nowUtc - sessionStartUtc).TotalMinutes, 1),
                CommitPct = commitPct,
                VramPct = vramPct,
            };
            Diag.Log("browser: SyveRix's web browser (pid " + _browserPid + ") ended with "
                + Death.ExitCodeHex + " (" + Death.Reason + ")");
            return Death;
        }

        if (string.IsNullOrEmpty(curioDir)) return null;
        var live = new HashSet<int>(webviewPids);
        // Forgets pids that have vanished, so a reused pid is examined afresh instead of staying
        // skipped.
        _checked.RemoveWhere(pid => !live.Contains(pid));

        foreach (int pid in webviewPids)
        {
            if (_checked.Contains(pid)) continue;
            // Marked before the WMI query, so a pid that fails the query or the checks is not
            // queried again each tick.
            _checked.Add(pid);
            int parent; string path, type;
            if (!Describe(pid, out parent, out path, out type)) continue;
            // Only a browser process whose executable lies under Curio's own directory.
            if (type != "browser" || !path.StartsWith(curioDir, StringComparison.OrdinalIgnoreCase)) continue;
            // Two Curios mean two browsers, and only one is ours:
            //  - its parent is our process: always ours
            //  - otherwise: ours only while a single Curio is running
            if (parent != curioPid && clientCount > 1) continue;

            try
            {
                var browser = Process.GetProcessById(pid);
                // Open the handle now so the exit code can still be read once the process has ended.
                IntPtr handle = browser.Handle;
                // Without a handle the exit code could not be read later, so that process is not
                // watched.
                if (handle == IntPtr.Zero)
                {
                    browser.Dispose();
                    continue;
                }
                _browser = browser;
                _browserPid = pid;
                Diag.Log("browser: watching SyveRix's web browser pid " + pid + " for game pid " + curioPid);
                break;           // the first matching browser wins
            }
            catch { }
        }
        return null;
    }

    private static bool Describe(int pid, out int parent, out string path, out string type)
    {
        parent = 0; path = ""; type = "";
        try
        {
            using (var s = new ManagementObjectSearcher("SELECT ParentProcessId, ExecutablePath, CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
            {
                using (var found = s.Get())
                foreach (ManagementObject o in found)
                {
                    parent = Convert.ToInt32(o["ParentProcessId"]);
                    path = o["ExecutablePath"] as string ?? "";
                    string cmd = o["CommandLine"] as string ?? "";
                    // Only presence of --type= matters here: any flagged process is a child, which
                    // the check below rejects.
                    type = cmd.IndexOf("--type=", StringComparison.Ordinal) >= 0 ? "child" : "browser";
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>Human reading of a process exit code; unknown codes are shown as raw hex.</summary>
    public static string Describe(int code)
    {
        // Compared unsigned so NTSTATUS and HRESULT codes, negative as int, match their usual hex
        // form.
        switch ((uint)code)
        {
            case 0:                   return "closed normally";
            case 1:                   return "ended by another program (killed)";
            case 0xC0000005u:         return "crashed (access violation)";
            case 0xC0000409u:         return "crashed (fail-fast / security check)";
            case 0xC00000FDu:         return "crashed (stack overflow)";
            case 0x80000003u:         return "crashed (breakpoint / assertion)";
            case 0xC0000017u:
            case 0xC000012Du:
            case 0xE0000008u:         return "out of memory";
            case 0x887A0005u:
            case 0x887A0006u:
            case 0x887A0007u:         return "graphics device lost (driver reset)";
            case 0xC0000142u:         return "failed to start (DLL init)";
            case 0x40010004u:         return "ended with the Windows session";
            case 0xFFFFFFFFu:         return "ended by another program (killed) or exit code unavailable";
            default:                  return "exit code 0x" + ((uint)code).ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
