using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Shared by every test class: a private data folder (set before the program's code first looks),
// and the stand-ins from stubs/ started as the README starts them.
internal static class TestEnv
{
    public static readonly string Home;
    public static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Stubs;

    static TestEnv()
    {
        Home = Path.Combine(Path.GetTempPath(), "welvovex-tests-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        GuardSettings.PathOverride = Path.Combine(Home, "settings.ini");
        string dir = OutDir;
        while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "fenrera.py"))) dir = Path.GetDirectoryName(dir);
        Stubs = Path.Combine(dir ?? OutDir, "stubs");
    }

    // Called first by each test class, so the static set-up above has run.
    public static void Init() { }

    public static string ReportsDir
    {
        get { return Path.Combine(Home, "data", "FenreRa", "WelvoVex", "reports"); }
    }

    // The game stand-in, started from the output folder; returns once its web view is listed too.
    public static Process StartGame(int gb)
    {
        var p = Process.Start(new ProcessStartInfo(Path.Combine(OutDir, "Curio.exe"), gb.ToString())
        {
            UseShellExecute = false,
            WorkingDirectory = OutDir
        });
        for (int i = 0; i < 100; i++)
        {
            var s = ProcessSnapshot.Take(MemoryGuard.CurioName, MemoryGuard.WebviewName);
            if (s.CurioRunning && s.WebviewPids.Count > 0 && s.CurioWorkingSetGb > 0) break;
            Thread.Sleep(100);
        }
        return p;
    }

    // Ends a process with SIGTERM (the game then ends its web view) and waits until no game or web
    // view is listed: an orphan stays listed until init reaps it.
    public static void Stop(Process p)
    {
        if (p == null) return;
        try
        {
            using (var kill = Process.Start(new ProcessStartInfo("kill", p.Id.ToString()) { UseShellExecute = false }))
                kill.WaitForExit();
            if (!p.WaitForExit(5000)) p.Kill();
        }
        catch { }
        p.Dispose();
        for (int i = 0; i < 100; i++)
        {
            var s = ProcessSnapshot.Take(MemoryGuard.CurioName, MemoryGuard.WebviewName);
            if (!s.CurioRunning && s.WebviewPids.Count == 0) break;
            Thread.Sleep(100);
        }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // The fenrera.org stand-in on a free port, storing crash reports in serverReports;
    // WELVOVEX_API_BASE points the program at it.
    public static Process StartFenrera(string serverReports)
    {
        int port = FreePort();
        var p = Process.Start(new ProcessStartInfo("python3",
            "\"" + Path.Combine(Stubs, "fenrera.py") + "\" " + port + " \"" + serverReports + "\"")
        {
            UseShellExecute = false
        });
        for (int i = 0; i < 100; i++)
        {
            try { using (var c = new TcpClient("127.0.0.1", port)) break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Environment.SetEnvironmentVariable("WELVOVEX_API_BASE", "http://127.0.0.1:" + port);
        return p;
    }
}
