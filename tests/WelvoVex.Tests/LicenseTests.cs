/*
 * Each test starts with no licence file. It points the program, through WELVOVEX_API_BASE, either
 * at a local test server that ServerUp starts or, through ServerDown, at a free loopback port with
 * nothing listening. Licence checks go through LicenseManager and LicenseFile. Reports go through
 * CrashReports' queue in TestEnv.ReportsDir, and SendPending polls until that queue is empty and
 * the server's folder holds the stored report. Dispose kills any server this instance started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The licence jobs and the crash and game report uploads, against the fenrera.org stand-in.
public class LicenseTests : IDisposable
{
    /// <summary>
    /// A key already in the shape Normalize produces: the FNLC prefix and four groups of five
    /// letters or digits, joined by hyphens.
    /// </summary>
    const string Key = "FNLC-ABCDE-12345-FGHIJ-67890";
    /// <summary>
    /// Set only by ServerUp; while it is null, Dispose has nothing to stop.
    /// </summary>
    Process _server;

    public LicenseTests()
    {
        TestEnv.Init();
        LicenseFile.Delete();
    }

    public void Dispose()
    {
        if (_server == null) return;
        // Errors here are swallowed, since the server may exit between the HasExited check and the
        // kill.
        try { if (!_server.HasExited) { _server.Kill(); _server.WaitForExit(5000); } } catch { }
        _server.Dispose();
    }

    static string LicenseDat
    {
        get { return Path.Combine(TestEnv.Home, "data", "FenreRa", "WelvoVex", "license.dat"); }
    }

    static void ServerDown()
    {
        // FreePort hands back a port that was free a moment ago, so requests to it end as network
        // failures and reach no server.
        Environment.SetEnvironmentVariable("WELVOVEX_API_BASE", "http://127.0.0.1:" + TestEnv.FreePort());
    }

    string ServerUp()
    {
        // A new GUID folder on each call keeps every server's stored reports apart from those of
        // other tests.
        string dir = Path.Combine(TestEnv.Home, "fenrera-" + Guid.NewGuid().ToString("N"));
        _server = TestEnv.StartFenrera(dir);
        return dir;
    }

    // Sends the queue and returns the one report the stand-in stored, once none is left here.
    static Dictionary<string, object> SendPending(string serverDir)
    {
        // The returned task is not awaited; the loop below polls the folders instead.
        CrashReports.SendPendingAsync("0123456789abcdef0123456789abcdef", true, 0);
        string[] stored = new string[0];
        // Polls every 100 ms for at most about 10 s. It stops once the server folder holds a
        // report and no queued report is left locally, and Assert.Single then requires exactly one
        // stored report.
        for (int i = 0; i < 100 && (stored.Length == 0 || Directory.GetFiles(TestEnv.ReportsDir, "*.json").Length > 0); i++)
        {
            Thread.Sleep(100);
            stored = Directory.Exists(serverDir) ? Directory.GetFiles(serverDir, "*.json") : new string[0];
        }
        Assert.Empty(Directory.GetFiles(TestEnv.ReportsDir, "*.json"));
        return Json.ParseObject(File.ReadAllText(Assert.Single(stored)));
    }

    static void StoreKey(string token)
    {
        // Writes a licence file marked as checked just now, so LoadOffline finds a fresh stored
        // key with the given token.
        new LicenseFile { Key = Key, Token = token, LastCheckedUtc = DateTime.UtcNow }.Save();
    }

    [Fact]
    public void MalformedKeyIsRefusedWithoutAsking()
    {
        ServerDown();
        var m = new LicenseManager();
        // With only four groups the key fails the format check, so no request is made.
        LicenseResult r = m.ActivateOnline("FNLC-ABCDE-12345-FGHIJ");
        Assert.Equal("INVALID_KEY", r.Code);
        Assert.False(r.Network); // a request to the dead port would have come back as Network
        Assert.Equal(LicenseStatus.NotActivated, m.Status);
    }

    [Fact]
    public void UnknownKeyGetsTheServersRefusal()
    {
        ServerUp();
        var m = new LicenseManager();
        m.LoadOffline();
        // Lower case, spaces and surrounding blanks are normalized before sending, so the server
        // receives a well-formed key and answers NOT_FOUND.
        LicenseResult r = m.ActivateOnline(" fnlc abcde 12345 fghij 67890 ");
        Assert.False(r.Ok);
        Assert.False(r.Network);
        Assert.Equal("NOT_FOUND", r.Code);
        Assert.Equal("This key is not registered.", r.Message);
        Assert.Equal(LicenseStatus.NotActivated, m.Status);
        Assert.False(m.AllowsRunning);
        // A refused activation writes nothing to disk.
        Assert.False(File.Exists(LicenseDat));
    }

    [Fact]
    public void ServerDownKeepsTheStoredKey()
    {
        StoreKey("");
        ServerDown();
        var m = new LicenseManager();
        m.LoadOffline();
        string before = m.Message;
        // A network failure keeps the stored key, the message and NeedsOnlineCheck instead of
        // dropping the licence.
        LicenseResult r = m.RefreshOnline();
        Assert.True(r.Network);
        Assert.Equal(LicenseStatus.NeedsOnlineCheck, m.Status);
        Assert.Equal(before, m.Message);
        Assert.Equal(Key, m.Key);
        Assert.Equal(Key, LicenseFile.Load().Key);
    }

    [Fact]
    public void StoredTokenThatCannotBeVerifiedNeedsAnOnlineCheck()
    {
        // Well-shaped ("{}" . "signature"), but this build holds no signing key.
        StoreKey("e30.c2lnbmF0dXJl");
        // The token is dropped (Token is null), but the key stays and KeyHint shows its last
        // group.
        var m = new LicenseManager();
        m.LoadOffline();
        Assert.Equal(LicenseStatus.NeedsOnlineCheck, m.Status);
        Assert.Null(m.Token);
        Assert.False(m.AllowsRunning);
        Assert.True(m.ShouldRefresh);
        Assert.Contains("no signing key", m.Message);
        Assert.Equal("67890", m.KeyHint);
    }

    [Fact]
    public void DeactivateAnsweredNotFoundForgetsTheLicence()
    {
        StoreKey("");
        ServerUp();
        var m = new LicenseManager();
        m.LoadOffline();
        // A NOT_FOUND answer to deactivation deletes license.dat and clears the key in memory.
        LicenseResult r = m.DeactivateOnline();
        Assert.Equal("NOT_FOUND", r.Code);
        Assert.False(File.Exists(LicenseDat));
        Assert.Equal(LicenseStatus.NotActivated, m.Status);
        Assert.Equal("", m.Key);
    }

    [Fact]
    public void AppCrashReportIsSentAndDropped()
    {
        string serverDir = ServerUp();
        CrashReports.DeletePending();
        // The message holds a quote, a tab and a newline, to check that JSON escaping survives the
        // queue and the server unchanged.
        CrashReports.SaveAppCrash(new InvalidOperationException("boom \"quoted\"\tand\nmore"));
        Assert.Single(Directory.GetFiles(TestEnv.ReportsDir, "*.json"));

        // The id passed to SendPendingAsync is the installId the server receives.
        Dictionary<string, object> report = SendPending(serverDir);
        Assert.Equal("0123456789abcdef0123456789abcdef", Json.GetString(report, "installId"));
        Assert.Equal("app", Json.GetString(report, "kind"));
        Assert.Equal("System.InvalidOperationException", Json.GetString(report, "error"));
        Assert.Equal("boom \"quoted\"\tand\nmore", Json.GetString(report, "message"));
    }

    [Fact]
    public void KeyFormatAndJsonRules()
    {
        // Normalize upper-cases the input, strips blanks and re-inserts hyphens. A wrong prefix, a
        // sixth character in the last group or a non-alphanumeric character gives null, and Hash
        // gives the same result for spaced lower-case input as for the normalized key.
        Assert.Equal(Key, LicenseKeyFormat.Normalize(" fnlc-abcde-12345-fghij-67890 "));
        Assert.Equal(Key, LicenseKeyFormat.Normalize("FNLCABCDE12345FGHIJ67890"));
        Assert.Null(LicenseKeyFormat.Normalize("FNLX-ABCDE-12345-FGHIJ-67890"));
        Assert.Null(LicenseKeyFormat.Normalize("FNLC-ABCDE-12345-FGHIJ-678901"));
        Assert.Null(LicenseKeyFormat.Normalize("FNLC-ABCDE-12345-FGHIJ-6789_"));
        Assert.Equal(LicenseKeyFormat.Hash(Key), LicenseKeyFormat.Hash("fnlc abcde 12345 fghij 67890"));

        // What CrashReports does to a queued report: parse, add to it, write it back inside another object.
        string text = Json.Object("s", "a\"b\\c\u0001\u00e9", "n", 1234, "d", 0.1, "b", true, "z", null,
            "list", new List<object> { 1.5, "x", null });
        // The parsed object is nested back into Json.Object, so each value must survive a write,
        // parse, write and parse cycle.
        Dictionary<string, object> map = Json.ParseObject(Json.Object("report", Json.ParseObject(text)));
        var inner = (Dictionary<string, object>)map["report"];
        Assert.Equal("a\"b\\c\u0001\u00e9", Json.GetString(inner, "s"));
        // GetString returns numbers as their text: 1234 as "1234" and 0.1 as "0.1".
        Assert.Equal("1234", Json.GetString(inner, "n"));
        Assert.Equal("0.1", Json.GetString(inner, "d"));
        Assert.True(Json.GetBool(inner, "b", false));
        // A JSON null reads back as a null string.
        Assert.Null(Json.GetString(inner, "z"));
        Assert.Equal(new List<object> { 1.5, "x", null }, (List<object>)inner["list"]);
        Assert.Equal("\u00e9\n", Json.GetString(Json.ParseObject("{\"u\":\"\\u00e9\\n\"}"), "u"));
        // Trailing text after the object and empty input both throw FormatException.
        Assert.Throws<FormatException>(() => Json.ParseObject("{\"a\":1} x"));
        Assert.Throws<FormatException>(() => Json.ParseObject(""));
    }

    [Fact]
    public void GameReportKeepsTheWorstFreezeAndIsSentWithItsOutcome()
    {
        string serverDir = ServerUp();
        CrashReports.DeletePending();
        // A 30-minute session with two freezes: the first lasts 40 s and was rescued, the second
        // lasts 9 s and did not recover.
        var session = new GameSession { StartUtc = DateTime.UtcNow.AddMinutes(-30), EndUtc = DateTime.UtcNow, CapGb = 12, CurioPid = 4242 };
        session.Freezes.Add(new FreezeInfo { Seconds = 40, Recovered = true, Rescue = "relief", RescueWorked = true });
        session.Freezes.Add(new FreezeInfo { Seconds = 9, BlockedBy = "Vuplex WebView.vuplex", BlockedType = "gpu-process", WaitType = "Alpc" });
        session.Browser = new BrowserDeath { ExitCode = unchecked((int)0xC0000005), Reason = "crashed (access violation)", SessionMinutes = 12.5 };
        CrashReports.SaveGameSession(session);

        // A report whose outcome is known already: under Mono an event log lookup would keep it queued.
        string file = Assert.Single(Directory.GetFiles(TestEnv.ReportsDir, "game-*.json"));
        // Adds the outcome key by replacing the opening brace, so the queued report is sent as it
        // stands.
        File.WriteAllText(file, "{\"outcome\":\"exit\"," + File.ReadAllText(file).Substring(1));

        Dictionary<string, object> report = SendPending(serverDir);
        Assert.Equal("exit", Json.GetString(report, "outcome"));
        Assert.Equal("0123456789abcdef0123456789abcdef", Json.GetString(report, "installId"));
        // The game's process id is kept out of the report that is sent.
        Assert.False(report.ContainsKey("curioPid"));
        // The report carries the 9-second freeze, not the 40-second one: its recovered flag is
        // false, its blocked type is sent and its rescue is empty, so the unrecovered freeze
        // counts as the worst.
        Assert.Equal("2", Json.GetString(report, "freezes"));
        Assert.Equal("9", Json.GetString(report, "freezeSeconds"));
        Assert.False(Json.GetBool(report, "freezeRecovered", true));
        Assert.Equal("gpu-process", Json.GetString(report, "blockedType"));
        Assert.Equal("", Json.GetString(report, "rescue"));
        // The browser exit code is sent as eight upper-case hex digits.
        Assert.Equal("0xC0000005", Json.GetString(report, "browserExitCode"));
    }

    [Fact]
    public void BrowserExitCodesReadAsCauses()
    {
        // Known codes map to causes; any other code is shown as hex, so 42 becomes 0x0000002A.
        Assert.Equal("closed normally", VuplexWatch.Describe(0));
        Assert.Equal("ended by another program (killed)", VuplexWatch.Describe(1));
        Assert.Equal("crashed (access violation)", VuplexWatch.Describe(unchecked((int)0xC0000005)));
        Assert.Equal("out of memory", VuplexWatch.Describe(unchecked((int)0xE0000008)));
        Assert.Equal("exit code 0x0000002A", VuplexWatch.Describe(42));
    }
}
