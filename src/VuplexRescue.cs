using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;

/// <summary>
/// Ends a hung Vuplex WebView process that belongs to this Curio install. Only Vuplex processes whose
/// executable lies under Curio's own directory are touched; any other pid is refused.
/// </summary>
internal static class VuplexRescue
{
    public const string ProcessName = "Vuplex WebView.vuplex";

    private sealed class Proc
    {
        public uint Pid, Parent;
        public string Path = "", Type = "";
    }

    /// <summary>Ends the named Vuplex process, or its whole browser tree.</summary>
    /// <param name="blockedPid">The Vuplex pid to end.</param>
    /// <param name="wholeBrowser">End the whole browser tree the pid belongs to, not just that process.
    ///  A browser process is always ended with its whole tree.</param>
    /// <returns>the Vuplex process type that was ended ("browser" for a whole tree), or null.</returns>
    public static string End(uint blockedPid, string curioExe, bool wholeBrowser)
    {
        // An empty path or a drive root is refused, so a prefix check can never match every Vuplex
        // process on a disk.
        string dir = SafeDir(curioExe);
        if (dir == null) return null;

        var all = VuplexProcessesUnder(dir);
        Proc hit;
        if (!all.TryGetValue(blockedPid, out hit))
        {
            Diag.Log("rescue: refused, pid " + blockedPid + " is not a Vuplex process of this SyveRix");
            return null;
        }

        var victims = new List<Proc>();
        if (wholeBrowser || hit.Type == "browser")
        {
            var root = hit;
            Proc up;
            while (all.TryGetValue(root.Parent, out up)) root = up;
            var queue = new Queue<Proc>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                victims.Add(p);
                // Breadth-first walk down from the root; a self-parented entry is skipped so it is
                // not queued twice.
                foreach (Proc q in all.Values) if (q.Parent == p.Pid && q.Pid != p.Pid) queue.Enqueue(q);
            }
        }
        else
        {
            victims.Add(hit);
        }

        var killed = new List<string>();
        foreach (Proc p in victims)
        {
            // A process that already ended or cannot be opened is skipped and left out of the
            // returned list.
            try { var q = Process.GetProcessById((int)p.Pid); try { q.Kill(); killed.Add(p.Type); } finally { q.Dispose(); } }
            catch { }
        }
        string tier = wholeBrowser || hit.Type == "browser" ? "browser" : hit.Type;
        Diag.Log("rescue: ended Vuplex " + tier + " (" + string.Join(", ", killed) + ")");
        // Null when nothing was ended, even though the pid passed the ownership check.
        return killed.Count == 0 ? null : tier;
    }

    private static Dictionary<uint, Proc> VuplexProcessesUnder(string dir)
    {
        var map = new Dictionary<uint, Proc>();
        using (var s = new ManagementObjectSearcher(
            "SELECT ProcessId, ParentProcessId, ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'Vuplex WebView.vuplex.exe'"))
        {
            using (var found = s.Get())
            foreach (ManagementObject o in found)
            {
                string path = o["ExecutablePath"] as string ?? "";
                if (!path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
                string type = TypeOf(o["CommandLine"] as string ?? "");
                var p = new Proc { Pid = Convert.ToUInt32(o["ProcessId"]), Parent = Convert.ToUInt32(o["ParentProcessId"]), Path = path, Type = type };
                map[p.Pid] = p;
            }
        }
        return map;
    }

    /// <summary>The Vuplex process type of a command line.</summary>
    internal static string TypeOf(string cmd)
    {
        string type = "browser";
        int i = cmd.IndexOf("--type=", StringComparison.Ordinal);
        // The type is the text after "--type=" up to the next space, with quotes trimmed;
        // no flag means the browser process itself.
        if (i >= 0) { int e = cmd.IndexOf(' ', i); type = (e < 0 ? cmd.Substring(i + 7) : cmd.Substring(i + 7, e - i - 7)).Trim('"'); }
        return type;
    }

    private static string SafeDir(string curioExe)
    {
        if (string.IsNullOrEmpty(curioExe)) return null;
        string dir = Path.GetDirectoryName(curioExe);
        if (string.IsNullOrEmpty(dir) || dir.Length < 4) return null;   // never a drive root
        // A trailing backslash keeps the prefix from matching a sibling folder such as "Game2"
        // when the directory is "Game".
        return dir.TrimEnd('\\') + "\\";
    }
}
