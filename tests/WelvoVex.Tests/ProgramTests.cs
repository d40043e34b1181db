/*
 * Runs the program's start path and its helpers. The start test launches the built executable with
 * the game's path and a size argument, then polls the shared diagnostic log from its length before
 * the start until the licence gate line appears. The other tests call the restart-argument filter
 * and old-file cleanup, point the registry's SteamPath at a temp folder holding a compiled older
 * copy and a config that names it, and check that the ARM64 relaunch does nothing on this machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The start and its helpers: the licence gate, a game handed over by Steam, update leftovers, the
// Steam copy check and the ARM64 hop.
public class ProgramTests
{
    public ProgramTests()
    {
        TestEnv.Init();
    }

    [Fact]
    public void StartLaunchesTheGameAndStopsAtTheLicenceGate()
    {
        // Nothing listens on this port, so the licence check cannot succeed and the program has to
        // stop at the key prompt.
        Environment.SetEnvironmentVariable("WELVOVEX_API_BASE", "http://127.0.0.1:" + TestEnv.FreePort());
        LicenseFile.Delete();
        long logStart = File.Exists(Diag.LogPath) ? new FileInfo(Diag.LogPath).Length : 0;
        // Starts the built program with the game path and 1 as arguments; it launches the game
        // itself before reaching the licence gate.
        var guard = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(TestEnv.OutDir, "WelvoVex.exe")
            + "\" \"" + Path.Combine(TestEnv.OutDir, "Curio.exe") + "\" 1") { UseShellExecute = false });
        ProcessSnapshot game = null;
        try
        {
            string log = "";
            // Reads the new log text every 100 ms for at most 20 s.
            for (int i = 0; i < 200 && !log.Contains("asking for a key"); i++)
            {
                Thread.Sleep(100);
                log = File.ReadAllText(Diag.LogPath).Substring((int)logStart);
            }
            Assert.Contains("launched game", log);
            Assert.Contains("license: NotActivated -> asking for a key", log);
            // This wait gives a crash time to happen; the program must still be running on the
            // activation dialog.
            Thread.Sleep(1500);
            Assert.False(guard.HasExited); // the activation dialog waits for a key
            Assert.DoesNotContain("fatal", log);
            // The snapshot lists the game the program started, which the finally block stops by
            // process id.
            game = ProcessSnapshot.Take(MemoryGuard.CurioName, MemoryGuard.WebviewName);
            Assert.True(game.CurioRunning);
        }
        finally
        {
            if (game != null)
                foreach (int pid in game.CurioPids) TestEnv.Stop(Process.GetProcessById(pid));
            TestEnv.Stop(guard);
        }
    }

    [Fact]
    public void UpdateLeftoversAreTakenOut()
    {
        bool updated, hidden;
        // --hidden and --updated are removed wherever they appear and set their out flags, while
        // the other arguments keep their order; --autostart sets neither flag.
        string[] rest = AutoUpdate.TakeRestartArgs(new[] { "--hidden", "C:\\Games\\Curio.exe", "--updated", "-screen" },
            out updated, out hidden);
        Assert.True(updated && hidden);
        Assert.Equal(new[] { "C:\\Games\\Curio.exe", "-screen" }, rest);
        AutoUpdate.TakeRestartArgs(new[] { "--autostart" }, out updated, out hidden);
        Assert.False(updated || hidden);

        string old = Path.Combine(TestEnv.OutDir, "WelvoVex.exe.old");
        File.WriteAllText(old, "");
        // Deletes the leftover .old file, while the running executable itself stays in place.
        AutoUpdate.CleanupOldFiles();
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(Arm64Hop.SelfPath()));
    }

    [Fact]
    public void SteamCopyCheckFindsAnOlderCopyAndSetInSteamPointsAtThisOne()
    {
        string steam = Path.Combine(TestEnv.Home, "steam");
        string config = Path.Combine(steam, "userdata", "42", "config", "localconfig.vdf");
        string oldCopy = Path.Combine(TestEnv.Home, "old", "WelvoVex.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        Directory.CreateDirectory(Path.GetDirectoryName(oldCopy));
        File.WriteAllText(oldCopy + ".cs", "[assembly: System.Reflection.AssemblyFileVersion(\"1.2.0.0\")] class P { static void Main() { } }");
        using (var mcs = Process.Start(new ProcessStartInfo("mcs", "-out:\"" + oldCopy + "\" \"" + oldCopy + ".cs\"") { UseShellExecute = false }))
            mcs.WaitForExit();
        // Launch options in the config's escaped form: a quoted path with doubled backslashes,
        // followed by %command%.
        string options = "\"LaunchOptions\"\t\t\"\\\"" + oldCopy.Replace("\\", "\\\\") + "\\\" %command%\"";
        File.WriteAllText(config, "\"UserLocalConfigStore\"\n{\n\t\t\t\t\t" + options + "\n}\n");

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
        {
            object before = key.GetValue("SteamPath");
            key.SetValue("SteamPath", steam);
            try
            {
                // OlderSteamCopy reports the version of the copy named in the launch options. Once
                // SetInSteam rewrites them to this executable, OlderSteamCopy returns null, and a
                // second SetInSteam returns false because nothing changes.
                Assert.Equal("1.2.0.0", SteamCopySync.OlderSteamCopy());
                Assert.True(SteamCopySync.SetInSteam());
                Assert.Contains("\"\\\"" + Arm64Hop.SelfPath().Replace("\\", "\\\\") + "\\\" %command%\"", File.ReadAllText(config));
                Assert.Null(SteamCopySync.OlderSteamCopy());
                Assert.False(SteamCopySync.SetInSteam());
            }
            finally
            {
                // Restores or removes SteamPath so the registry is left as it was found.
                if (before == null) key.DeleteValue("SteamPath");
                else key.SetValue("SteamPath", before);
            }
        }
    }

    [Fact]
    public void NoArm64HopOnAnX64Machine()
    {
        string native = Path.Combine(TestEnv.OutDir, "arm64", "WelvoVex.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(native));
        // Even with a build in the arm64 folder, TryRelaunch returns false on this x64 machine.
        File.Copy(Arm64Hop.SelfPath(), native, true);
        try
        {
            Assert.False(Arm64Hop.TryRelaunch(new string[0]));
        }
        finally { Directory.Delete(Path.GetDirectoryName(native), true); }
    }
}
