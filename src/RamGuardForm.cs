using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The main window: the guard with its settings, the live graph, the page file, the licence and the
/// tray icon that keeps the guard running while the window is hidden.
/// </summary>
internal sealed class RamGuardForm : Form
{
    internal readonly MemoryGuard Guard = new MemoryGuard();
    internal readonly RamGraphPanel Graph = new RamGraphPanel();
    internal readonly GuardSettings Settings = GuardSettings.Load();
    internal readonly NumericUpDown CapField = new NumericUpDown { Minimum = 1, Maximum = 4096, Width = 70 };
    internal readonly Button ReleaseButton = new Button { Text = "Release" };

    private readonly LicenseManager _license;
    private readonly GpuSampler _gpu = new GpuSampler();
    private readonly VramWatch _vram = new VramWatch();
    /// <summary>
    /// OnTick runs every 250 ms, and every fourth tick does the once-a-second work in OnSecond.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 250 };
    private readonly NotifyIcon _tray = new NotifyIcon();
    private readonly Font _font = Theme.Ui(9f, FontStyle.Regular);
    private readonly Label _status = Line("");
    private readonly Label _pageLine = Line("Page file: reading...");
    private readonly Label _licenseLine = Line("");
    private readonly Button _increase = Act("Increase page file", ButtonStyle.Secondary);
    private readonly Button _restore = Act("Default", ButtonStyle.Secondary);
    private readonly Button _deactivate = Act("Deactivate", ButtonStyle.Plain);
    private readonly Button _rescue = Act("Rescue", ButtonStyle.Primary);
    private readonly CheckBox _watch;
    private readonly CheckBox _background;
    private readonly FlowLayoutPanel _guide;
    private readonly FlowLayoutPanel _steam;
    private PageFilePlan _plan;
    private GameSession _session;
    private VuplexWatch _browser;
    private FreezeWatch _freezes;
    private string _gameExe;
    private int _ticks;
    /// <summary>
    /// MinValue makes the first OnSecond check the licence at once instead of an hour after start.
    /// </summary>
    private DateTime _nextLicenseCheck = DateTime.MinValue;
    /// <summary>
    /// Set while a licence refresh or deactivation is running, so only one licence job runs at a
    /// time.
    /// </summary>
    private bool _licenseBusy;
    /// <summary>
    /// One-shot: SetVisibleCore clears it on the first show.
    /// </summary>
    private bool _startHidden = Program.AutoStarted || Program.RestartHidden;
    private bool _exiting;

    public RamGuardForm(LicenseManager license)
    {
        _license = license;
        // First run only: the install id is made once and saved, then reused by every report
        // upload.
        if (string.IsNullOrEmpty(Settings.InstallId))
        {
            Settings.InstallId = Guid.NewGuid().ToString("N");
            CrashReports.DeletePending(); // a new install must not inherit an old backlog
            Settings.Save();
        }

        Text = "LoveCraft RAM Guard";
        Icon = AppChrome.Icon;
        Font = _font;
        BackColor = Theme.Window;
        ForeColor = Theme.Bright;
        ClientSize = new Size(680, 680);
        StartPosition = FormStartPosition.CenterScreen;

        // Settings.CapGb must lie in 1 to 4096 here, because NumericUpDown.Value throws outside
        // Minimum to Maximum.
        CapField.Value = Settings.CapGb;
        CapField.BackColor = Theme.PanelStrong;
        CapField.ForeColor = Theme.Bright;
        // Every change is saved at once, including the one OnGuide makes, so Policy() always reads
        // the value shown.
        CapField.ValueChanged += delegate { Settings.CapGb = (int)CapField.Value; Settings.Save(); };
        Theme.Style(ReleaseButton, ButtonStyle.Secondary);
        ReleaseButton.Click += OnRelease;
        Button apply = Act("Apply cap", ButtonStyle.Primary);
        apply.Click += delegate { Guard.ApplyNow(Policy()); ShowStatus(); };
        _watch = Check("Keep the cap on", Settings.Watch, v => Settings.Watch = v);
        _background = Check("Keep running in the tray when closed", Settings.RunInBackground, v => Settings.RunInBackground = v);

        Button guideSet = Act("Set 16 GB for me", ButtonStyle.Primary);
        guideSet.Click += OnGuide;
        Button guideHide = Act("Hide", ButtonStyle.Plain);
        guideHide.Click += delegate { Settings.GuideHidden = true; Settings.Save(); _guide.Visible = false; };
        // The Hide handler above reads _guide only when clicked, which is after this assignment.
        _guide = Row(Line("New here? A 16 GB cap suits most PCs."), guideSet, guideHide);
        _guide.Visible = !Settings.GuideHidden && !Settings.GuideCapDone;

        Button setInSteam = Act("SET IN STEAM", ButtonStyle.Primary);
        // The row hides only when SetInSteam reports success.
        setInSteam.Click += delegate { if (SteamCopySync.SetInSteam()) _steam.Visible = false; };
        _steam = Row(Line("The copy Steam starts with LoveCraft is older (v" + Program.SteamCopyOlder
            + "). Press SET IN STEAM once LoveCraft is closed."), setInSteam);
        _steam.Visible = Program.SteamCopyOlder != null;

        // _plan stays null until ReadPageFile's result arrives, and this button stays disabled
        // until then.
        _increase.Click += delegate { RunPageFile(PageFile.ApplyArg, _plan.TargetMb); };
        _restore.Click += delegate { RunPageFile(PageFile.RestoreArg, 0); };
        _deactivate.Click += OnDeactivate;
        _rescue.Visible = false;
        // Visible only while a session exists, so _freezes is set whenever this can be clicked.
        _rescue.Click += delegate { _freezes.Rescue(); _rescue.Visible = false; };
        Graph.Width = 640;

        var main = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12)
        };
        main.Controls.AddRange(new Control[]
        {
            Row(Line("Cap LoveCraft at"), CapField, Line("GB"), apply, ReleaseButton),
            Row(_watch,
                Check("Include the web view", Settings.IncludeWebview, v => Settings.IncludeWebview = v),
                Check("Hard commit limit", Settings.HardCommit, v => Settings.HardCommit = v),
                Check("Adaptive relief", Settings.AdaptiveCap, v => Settings.AdaptiveCap = v)),
            _status,
            _rescue,
            _guide,
            Graph,
            _pageLine,
            Row(_increase, _restore),
            Row(_licenseLine, _deactivate),
            _steam,
            Row(Check("Send usage and crash reports", Settings.UsageStats, v => Settings.UsageStats = v),
                Check("Rescue the game's web view", Settings.VuplexRescue, v => Settings.VuplexRescue = v),
                Check("Rescue it automatically", Settings.VuplexRescueAuto, v => Settings.VuplexRescueAuto = v),
                _background)
        });
        Controls.Add(main);

        _tray.Icon = AppChrome.Icon;
        _tray.Text = "LoveCraft RAM Guard";
        _tray.ContextMenu = new ContextMenu(new[]
        {
            new MenuItem("Open", delegate { Open(); }),
            new MenuItem("Exit", delegate { ExitApp(); })
        });
        _tray.DoubleClick += delegate { Open(); };
        _tray.Visible = true;

        CreateHandle(); // background results come back through BeginInvoke, even while hidden
        ShowStatus();
        ShowLicense(null);
        ReadPageFile();
        // The third argument is a delay in ms, so reports queued earlier go out 10 s after start.
        CrashReports.SendPendingAsync(Settings.InstallId, Settings.UsageStats, 10000);
        _timer.Tick += OnTick;
        // The timer starts last, once every field that OnTick touches exists.
        _timer.Start();
    }

    public void ShowNotice(string title, string text)
    {
        _tray.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);
    }

    protected override void SetVisibleCore(bool value)
    {
        // Started by Windows or by an update: the first show stays in the tray. The window is still
        // shown unseen once, because Mono runs no timer until the main window has loaded.
        if (_startHidden && value)
        {
            _startHidden = false;
            Opacity = 0;
            base.SetVisibleCore(true);
            base.SetVisibleCore(false);
            Opacity = 1;
            return;
        }
        base.SetVisibleCore(value);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close can be turned into hiding; ExitApp sets _exiting so its close goes
        // through.
        if (e.CloseReason == CloseReason.UserClosing && !_exiting)
        {
            if (!Settings.BackgroundAsked)
            {
                // Asked once; the answer is kept both in the checkbox and in the saved settings.
                _background.Checked = MessageBox.Show(this,
                    "Keep protecting Curio in the background?\n\nThe guard stays in the system tray; open or exit it from the tray icon.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                Settings.RunInBackground = _background.Checked;
                Settings.BackgroundAsked = true;
                Settings.Save();
            }
            if (Settings.RunInBackground)
            {
                // Cancelling keeps the form and the timer alive, so the guard keeps working from
                // the tray.
                e.Cancel = true;
                Hide();
                return;
            }
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Shutdown also runs from Dispose and ExitApp, so it must stay safe to call more than
        // once.
        Shutdown();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Shutdown();
        base.Dispose(disposing);
        // The font is disposed only after the controls that use it are gone.
        if (disposing) _font.Dispose();
    }

    private void OnTick(object sender, EventArgs e)
    {
        // Tick refreshes Guard.Snapshot, so every read below sees this tick's data.
        Guard.Tick(Policy(), Settings.Watch);
        if (_vram.Update(Guard.Snapshot.CurioPids, DateTime.UtcNow))
            ShowNotice("GPU memory nearly full", string.Format("{0:0}% of the GPU memory on {1} is in use.",
                _vram.Fraction * 100, _vram.AdapterName));
        // The first tick (0) runs OnSecond, then every fourth one does. If the counter wraps past
        // int.MaxValue, it lands on a multiple of 4, so the rhythm holds.
        if (_ticks++ % 4 == 0) OnSecond();
        ProcessSnapshot s = Guard.Snapshot;
        // Samples are still added while the window is hidden.
        Graph.Quiet = !Visible;
        Graph.AddSample((float)s.SystemUsedGb, (float)s.CurioWorkingSetGb, (float)s.SystemTotalGb,
            _gpu.UtilPct, (float)_gpu.DedicatedGb, _gpu.Available, s.CurioRunning);
        ShowStatus();
    }

    // The once-a-second work.
    private void OnSecond()
    {
        ProcessSnapshot s = Guard.Snapshot;
        // A new list, so AddRange leaves the snapshot's CurioPids unchanged.
        var pids = new List<int>(s.CurioPids);
        if (Settings.IncludeWebview) pids.AddRange(s.WebviewPids);
        _gpu.Sample(pids.ToArray());
        TrackSession(s);
        if (DateTime.UtcNow >= _nextLicenseCheck)
        {
            // The next check is set before the job starts, so a slow or failing refresh still
            // waits an hour, and a busy flag skips this hour.
            _nextLicenseCheck = DateTime.UtcNow.AddHours(1);
            if (_license.ShouldRefresh && !_licenseBusy)
            {
                _licenseBusy = true;
                LicenseResult r = null;
                // A parameterless anonymous method fits Action<Exception> and ignores the error.
                // If RefreshOnline throws, r stays null and AfterLicense shows no problem.
                Background(delegate { r = _license.RefreshOnline(); }, delegate { AfterLicense(r); });
            }
        }
    }

    // The play session: started when the game appears, brought up to date each second, and saved
    // and queued for sending once the game is gone.
    private void TrackSession(ProcessSnapshot s)
    {
        DateTime now = DateTime.UtcNow;
        if (!s.CurioRunning)
        {
            if (_session == null) return;
            _session.EndUtc = now;
            CrashReports.SaveGameSession(_session);
            // Sent after five minutes, so the event log lookup sees how the game ended.
            CrashReports.SendPendingAsync(Settings.InstallId, Settings.UsageStats, 5 * 60 * 1000);
            _session = null;
            _rescue.Visible = false;
            return;
        }
        if (_session == null)
        {
            // Cap and hard-commit are recorded as they were at game start; later changes are not
            // reflected in this session.
            _session = new GameSession { StartUtc = now, CurioPid = s.CurioPids[0], CapGb = Settings.CapGb, HardCommit = Settings.HardCommit };
            _browser = new VuplexWatch();
            _freezes = new FreezeWatch(Guard, Settings, ShowNotice);
            // MainModule can throw if the process has ended or access is denied; "" then means the
            // path is unknown.
            try { using (Process p = Process.GetProcessById(_session.CurioPid)) _gameExe = p.MainModule.FileName; }
            catch { _gameExe = ""; }
        }
        double commit, limit;
        // When commit can't be read or the limit is 0, the previous value is kept and there is no
        // division by zero. Example: 24 of 32 gives 75.
        if (Native.TryGetCommit(out commit, out limit) && limit > 0) _session.CommitPct = commit / limit * 100;
        _session.CurioGb = s.CurioPrivateGb;
        _session.PeakCommitPct = Math.Max(_session.PeakCommitPct, _session.CommitPct);
        _session.PeakCurioGb = Math.Max(_session.PeakCurioGb, _session.CurioGb);
        if (_vram.Available)
        {
            _session.VramPct = _vram.Fraction * 100;
            _session.VramTotalGb = _vram.TotalGb;
            // Reset before summing, so each second holds the current total. Example: 1.5 + 0.5
            // gives 2.0.
            _session.CurioVramGb = 0;
            foreach (double gb in _vram.CurioGb.Values) _session.CurioVramGb += gb;
            _session.PeakVramPct = Math.Max(_session.PeakVramPct, _session.VramPct);
            _session.PeakCurioVramGb = Math.Max(_session.PeakCurioVramGb, _session.CurioVramGb);
        }
        // The folder with exactly one trailing backslash, or "" when the exe is unknown.
        string dir = _gameExe == "" ? "" : Path.GetDirectoryName(_gameExe).TrimEnd('\\') + "\\";
        BrowserDeath death = _browser.Tick(_session.CurioPid, dir, s.WebviewPids, s.Curio.Count, now,
            _session.StartUtc, _session.CommitPct, _session.VramPct);
        if (death != null)
        {
            _session.Browser = death;
            ShowNotice("Curio's web browser ended", death.Reason);
        }
        _freezes.Tick(_session, _gameExe, now);
        _rescue.Visible = _freezes.RescueOffered;
    }

    private GuardPolicy Policy()
    {
        return new GuardPolicy
        {
            CapBytes = Settings.CapGb * Units.GbL,
            HardCommit = Settings.HardCommit,
            IncludeWebview = Settings.IncludeWebview,
            Adaptive = Settings.AdaptiveCap,
            ReliefSeconds = Settings.ReliefSeconds,
            ReliefFaultsPerSec = Settings.ReliefFaultsPerSec
        };
    }

    private void ShowStatus()
    {
        string text;
        if (Guard.State == GuardState.Relief)
            text = string.Format("Relief: {0}. Cap back in {1} s ({2:0} page faults/s).",
                Guard.ReliefReason, Guard.ReliefSecondsLeft, Guard.FaultsPerSec);
        else if (Guard.State == GuardState.Idle)
            text = Guard.Snapshot.CurioRunning ? "Idle: no cap on Curio." : "Idle: Curio is not running.";
        else
            text = Guard.State + ": " + Guard.Message;
        // Runs four times a second; skipping an unchanged Text saves an AutoSize relayout.
        if (_status.Text != text) _status.Text = text;
    }

    private void OnRelease(object sender, EventArgs e)
    {
        // Otherwise the watch would put the cap straight back.
        _watch.Checked = false;
        Guard.ReleaseAll();
        ShowStatus();
    }

    private void OnGuide(object sender, EventArgs e)
    {
        // This fires ValueChanged, which saves CapGb before Policy() reads it; _watch likewise
        // saves Watch.
        CapField.Value = 16;
        _watch.Checked = true;
        Guard.ApplyNow(Policy());
        Settings.GuideCapDone = true;
        Settings.Save();
        _guide.Visible = false;
        ShowStatus();
    }

    private void ReadPageFile()
    {
        // Disabled while reading, so no click can act on a stale or null _plan.
        _increase.Enabled = _restore.Enabled = false;
        PageFilePlan plan = null;
        bool backup = false, pending = false;
        Background(delegate
        {
            backup = PageFile.HasBackup;
            plan = PageFile.Plan();
            pending = PageFile.RestartPending();
        }, delegate(Exception error)
        {
            // _plan may be null after an error; _increase stays disabled then, so its handler
            // never reads it.
            _plan = plan;
            if (error != null) _pageLine.Text = "Page file: could not be read (" + error.Message + ").";
            else if (pending) _pageLine.Text = "Page file: changed; restart Windows to use it.";
            else _pageLine.Text = "Page file: " + plan.CurrentDescription + ". " + plan.Reason;
            _increase.Enabled = error == null && !pending && plan.CanIncrease;
            _restore.Enabled = backup;
        });
    }

    private void RunPageFile(string arg, int targetMb)
    {
        _increase.Enabled = _restore.Enabled = false;
        _pageLine.Text = "Page file: waiting for Windows...";
        // Starts at 3, so an exception in RunElevated reports "failed". 0 means changed, -1
        // cancelled, 2 refused.
        int code = 3;
        Background(delegate { code = PageFile.RunElevated(arg, targetMb); }, delegate
        {
            string result = code == 0 ? "The page file was changed. Restart Windows to use it."
                : code == -1 ? "The page file change was cancelled."
                : code == 2 ? "The page file change was refused." : "The page file change failed.";
            MessageBox.Show(this, result, Text, MessageBoxButtons.OK,
                code == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Re-reading shows the new state, such as a pending restart, and re-enables the
            // buttons.
            ReadPageFile();
        });
    }

    private void OnDeactivate(object sender, EventArgs e)
    {
        if (_licenseBusy) return;
        _licenseBusy = true;
        _deactivate.Enabled = false;
        LicenseResult r = null;
        Background(delegate { r = _license.DeactivateOnline(); }, delegate { AfterLicense(r); });
    }

    private void AfterLicense(LicenseResult r)
    {
        _deactivate.Enabled = true;
        // A null result, when the job threw, shows no problem text.
        ShowLicense(r == null || r.Ok ? null : r.Message);
        if (LicenseKeys.Required && !_license.AllowsRunning)
        {
            // A hidden owner would hide the dialog too.
            if (!ActivationForm.Run(Visible ? this : null, _license, _license.Message))
            {
                // Declining activation ends the app.
                ExitApp();
                return;
            }
            ShowLicense(null);
        }
        // Cleared last: timer ticks keep running under the modal activation dialog and must not
        // start another job.
        _licenseBusy = false;
    }

    private void ShowLicense(string problem)
    {
        string hint = _license.KeyHint;
        _licenseLine.Text = "License: " + _license.Status
            + (string.IsNullOrEmpty(hint) ? "" : ", key " + hint)
            + (string.IsNullOrEmpty(problem) ? "" : ". " + problem);
    }

    private void Open()
    {
        Show();
        // Show alone leaves a minimised window minimised.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ExitApp()
    {
        _exiting = true;
        Shutdown();
        Application.Exit();
    }

    // Caps released, timer stopped and tray icon gone; safe to call more than once.
    private void Shutdown()
    {
        _timer.Dispose();
        Guard.Dispose();
        _tray.Dispose();
    }

    // Runs work on a pool thread, then done on this window's thread with the error, if any.
    private void Background(Action work, Action<Exception> done)
    {
        // Exceptions from work are logged and handed to done, which always runs. BeginInvoke works
        // because the constructor created the handle.
        ThreadPool.QueueUserWorkItem(delegate
        {
            Exception error = null;
            try { work(); }
            catch (Exception e) { error = e; Diag.Log("background: " + e.Message); }
            try { BeginInvoke(done, error); }
            catch (InvalidOperationException) { } // the window is gone
        });
    }

    private CheckBox Check(string text, bool value, Action<bool> set)
    {
        var c = new CheckBox { Text = text, Checked = value, AutoSize = true };
        c.CheckedChanged += delegate { set(c.Checked); Settings.Save(); };
        return c;
    }

    private static Button Act(string text, ButtonStyle style)
    {
        var b = new Button { Text = text };
        Theme.Style(b, style);
        return b;
    }

    private static Label Line(string text)
    {
        // Height 0 puts no limit on height, so text wraps at 640 px.
        return new Label { Text = text, AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(3, 7, 3, 3) };
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // Rows wrap their controls at 650 px and grow downward.
        var row = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(650, 0), Margin = new Padding(0, 2, 0, 2) };
        row.Controls.AddRange(controls);
        return row;
    }
}
