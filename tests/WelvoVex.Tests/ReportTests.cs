using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The game session report: what it says of the session's freezes and browser, and how it is sent.
public class ReportTests
{
    public ReportTests()
    {
        TestEnv.Init();
    }

    [Fact]
    public void GameReportKeepsTheWorstFreezeAndIsSentWithItsOutcome()
    {
        string serverDir = Path.Combine(TestEnv.Home, "fenrera-" + Guid.NewGuid().ToString("N"));
        Process server = TestEnv.StartFenrera(serverDir);
        try
        {
            CrashReports.DeletePending();
            var session = new GameSession { StartUtc = DateTime.UtcNow.AddMinutes(-30), EndUtc = DateTime.UtcNow, CapGb = 12, CurioPid = 4242 };
            session.Freezes.Add(new FreezeInfo { Seconds = 40, Recovered = true, Rescue = "relief", RescueWorked = true });
            session.Freezes.Add(new FreezeInfo { Seconds = 9, BlockedBy = "Vuplex WebView.vuplex", BlockedType = "gpu-process", WaitType = "Alpc" });
            session.Browser = new BrowserDeath { ExitCode = unchecked((int)0xC0000005), Reason = "crashed (access violation)", SessionMinutes = 12.5 };
            CrashReports.SaveGameSession(session);

            // A report whose outcome is known already: under Mono an event log lookup would keep it queued.
            string file = Assert.Single(Directory.GetFiles(TestEnv.ReportsDir, "game-*.json"));
            File.WriteAllText(file, "{\"outcome\":\"exit\"," + File.ReadAllText(file).Substring(1));
            CrashReports.SendPendingAsync("0123456789abcdef0123456789abcdef", true, 0);
            string[] stored = new string[0];
            for (int i = 0; i < 100 && stored.Length == 0; i++)
            {
                Thread.Sleep(100);
                stored = Directory.Exists(serverDir) ? Directory.GetFiles(serverDir, "*.json") : new string[0];
            }

            Dictionary<string, object> report = Json.ParseObject(File.ReadAllText(Assert.Single(stored)));
            Assert.Equal("exit", Json.GetString(report, "outcome"));
            Assert.Equal("0123456789abcdef0123456789abcdef", Json.GetString(report, "installId"));
            Assert.False(report.ContainsKey("curioPid"));
            Assert.Equal("2", Json.GetString(report, "freezes"));
            Assert.Equal("9", Json.GetString(report, "freezeSeconds"));
            Assert.False(Json.GetBool(report, "freezeRecovered", true));
            Assert.Equal("gpu-process", Json.GetString(report, "blockedType"));
            Assert.Equal("", Json.GetString(report, "rescue"));
            Assert.Equal("0xC0000005", Json.GetString(report, "browserExitCode"));
        }
        finally
        {
            server.Kill();
            server.WaitForExit(5000);
            server.Dispose();
        }
    }

    [Fact]
    public void BrowserExitCodesReadAsCauses()
    {
        Assert.Equal("closed normally", VuplexWatch.Describe(0));
        Assert.Equal("ended by another program (killed)", VuplexWatch.Describe(1));
        Assert.Equal("crashed (access violation)", VuplexWatch.Describe(unchecked((int)0xC0000005)));
        Assert.Equal("out of memory", VuplexWatch.Describe(unchecked((int)0xE0000008)));
        Assert.Equal("exit code 0x0000002A", VuplexWatch.Describe(42));
    }
}
