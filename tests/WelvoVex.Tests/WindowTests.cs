/*
 * Drives the main form on a single-threaded apartment thread that OnSta starts, joins and rethrows
 * from. Pump waits for a condition while running Application.DoEvents, so the form's timers and
 * events fire. Each form test first saves settings through GuardSettings with UsageStats off. The
 * tests then check the cap and the graph, the game report saved when the game ends, a hidden start
 * with Close hiding instead of disposing, and how loading settings clamps or rejects values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    public WindowTests()
    {
        TestEnv.Init();
    }

    [Fact]
    public void WindowCapsTheGameFeedsTheGraphAndReleases()
    {
        var s = GuardSettings.Load();
        s.Watch = true;
        s.UsageStats = false;
        s.Save();
        OnSta(delegate
        {
            Process game = TestEnv.StartGame(1);
            try
            {
                using (var form = new RamGuardForm(new LicenseManager()))
                {
                    form.Show();
                    // Changing the cap field saves CapGb at once, and the settings carry a
                    // 32-character install id.
                    form.CapField.Value = 3;
                    Assert.Equal(3, GuardSettings.Load().CapGb);
                    Assert.Equal(32, form.Settings.InstallId.Length);

                    // Waits up to 15 s for the timer to cap the game and feed a reading to the
                    // graph.
                    Assert.True(Pump(() => form.Guard.State == GuardState.Capped && form.Graph.LastLoveCraftGb > 0, 15000));
                    Assert.Contains("apply cap=3GB", File.ReadAllText(Diag.LogPath));
                    Assert.True(form.Graph.LastSystemGb > 0 && form.Graph.LastTotalGb > 0);

                    form.ReleaseButton.PerformClick();
                    Pump(() => false, 1500); // the timer keeps ticking; the cap must stay off
                    Assert.Equal(GuardState.Idle, form.Guard.State);
                }
            }
            finally { TestEnv.Stop(game); }
        });
    }

    [Fact]
    public void GameSessionIsSavedWhenTheGameEnds()
    {
        var s = GuardSettings.Load();
        s.CapGb = 5;
        s.UsageStats = false;
        s.Save();
        CrashReports.DeletePending();
        string[] reports = null;
        OnSta(delegate
        {
            Process game = TestEnv.StartGame(1);
            using (var form = new RamGuardForm(new LicenseManager()))
            {
                try
                {
                    form.Show();
                    // About 2.5 s of pumping lets the form see the game running before it is
                    // stopped.
                    Pump(() => false, 2500);
                }
                finally { TestEnv.Stop(game); }
                // The session report is written only after the game ends, so the test pumps for up
                // to 5 s waiting for it.
                Assert.True(Pump(() => Directory.Exists(TestEnv.ReportsDir)
                    && (reports = Directory.GetFiles(TestEnv.ReportsDir, "game-*.json")).Length > 0, 5000));
            }
        });

        Dictionary<string, object> report = Json.ParseObject(File.ReadAllText(Assert.Single(reports)));
        // The timestamps are compared as ordinal text, so start must sort before at.
        Assert.True(string.CompareOrdinal(Json.GetString(report, "start"), Json.GetString(report, "at")) < 0);
        // The saved cap of 5 is recorded as the text "5".
        Assert.Equal("5", Json.GetString(report, "capGb"));
        Assert.True(double.Parse(Json.GetString(report, "curioGb"), CultureInfo.InvariantCulture) > 0);
    }

    [Fact]
    public void AutostartStaysInTheTrayAndCloseKeepsGuarding()
    {
        var s = GuardSettings.Load();
        s.RunInBackground = true;
        s.UsageStats = false;
        s.Save();
        // AutoStarted keeps the shown form hidden; finally resets it so other tests get a normal
        // start.
        Program.AutoStarted = true;
        try
        {
            OnSta(delegate
            {
                using (var form = new RamGuardForm(new LicenseManager()))
                {
                    form.Show();
                    Assert.True(Pump(() => form.Graph.LastTotalGb > 0, 5000)); // the guard ticks while hidden
                    Assert.False(form.Visible);

                    form.Show();
                    // With RunInBackground on, Close leaves the form hidden but not disposed.
                    form.Close();
                    Pump(() => false, 500);
                    Assert.False(form.Visible || form.IsDisposed);
                }
            });
        }
        finally { Program.AutoStarted = false; }
    }

    [Fact]
    public void SettingsLoadClampsKeepsDefaultsAndRefusesBadIds()
    {
        // CapGb=0 rises to 1, ReliefSeconds=9999 falls to 600 and ReliefFaultsPerSec=5 rises to
        // 1000. A 3-character InstallId becomes empty, and keys missing from the file keep their
        // defaults.
        File.WriteAllText(GuardSettings.PathOverride, "CapGb=0\r\nReliefSeconds=9999\r\nReliefFaultsPerSec=5\r\nInstallId=abc\r\n");
        var s = GuardSettings.Load();
        Assert.Equal(1, s.CapGb);
        Assert.Equal(600, s.ReliefSeconds);
        Assert.Equal(1000, s.ReliefFaultsPerSec);
        Assert.Equal("", s.InstallId);
        Assert.True(s.Watch && s.IncludeWebview && s.AdaptiveCap && s.UsageStats && !s.HardCommit);

        string id = Guid.NewGuid().ToString("N");
        // A CapGb above the range is cut to 4096, a 32-hex-digit id is kept, and a missing
        // ReliefSeconds takes the default.
        File.WriteAllText(GuardSettings.PathOverride, "CapGb=99999\r\nInstallId=" + id + "\r\n");
        s = GuardSettings.Load();
        Assert.Equal(4096, s.CapGb);
        Assert.Equal(id, s.InstallId);
        Assert.Equal(GuardSettings.DefaultReliefSeconds, s.ReliefSeconds);
    }

    static bool Pump(Func<bool> done, int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        // Checks the condition, then runs pending window messages and sleeps 20 ms; the final call
        // reports whether the condition held when time ran out.
        while (!done() && watch.ElapsedMilliseconds < timeoutMs)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return done();
    }

    // Windows Forms wants a single-threaded apartment; xunit's threads are not one.
    static void OnSta(ThreadStart body)
    {
        // An exception on the STA thread is captured and rethrown on the test thread after Join,
        // with its original stack trace.
        ExceptionDispatchInfo failure = null;
        var t = new Thread(delegate()
        {
            try { body(); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (failure != null) failure.Throw();
    }
}
