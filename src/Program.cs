using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    private const string MutexName = "Local\\FenreRa.LoveCraftRamGuard";

    // Set when the guard was launched *with* LoveCraft (Steam's LaunchCommand)
    // and started the game itself.
    public static bool LaunchedWithGame;

    // Set when a new version replaced us and restarted this copy.
    public static bool RestartHidden;

    // Set when this copy is the fresh process an auto-update just swapped in.
    // Single-instance handling skips its usual "already running" answer.
    public static bool JustUpdated;

    // Set when Windows itself launched this copy at sign-in.
    public static bool AutoStarted;

    // Set (version) when the guard Steam has registered lives in an *older*
    // copy than the one being run. The user should press "Set in Steam" once
    // LoveCraft is closed so future launches use this copy.
    public static string SteamCopyOlder;

    private static Mutex _single;

    [STAThread]
    static void Main(string[] args)
    {
        // Elevated helper invocation: adjust the paging file and exit.
        if (args.Length >= 1 && (args[0] == PageFile.ApplyArg || args[0] == PageFile.RestoreArg))
        {
            Environment.ExitCode = PageFile.RunCommand(args);
            return;
        }

        try
        {
            Diag.Log("start pid=" + Process.GetCurrentProcess().Id + " v1.3.15 path="
                + Arm64Hop.SelfPath());

            // On the x64 emulator, switch to the native ARM64 copy of ourselves
            // before anything else loads. Returns true when a native child was
            // started.
            if (Arm64Hop.TryRelaunch(args))
                return;

            bool justUpdated;
            // Restart markers are taken out first so that later argument checks see only the game
            // path or --autostart.
            args = AutoUpdate.TakeRestartArgs(args, out justUpdated, out RestartHidden);
            JustUpdated = justUpdated;
            if (args.Length > 0 && args[0] == "--autostart")
            {
                AutoStarted = true;
                args = args.Skip(1).ToArray();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) =>
            {
                Diag.Log("ui error: " + e.Exception);
                CrashReports.SaveAppCrash(e.Exception);
                MessageBox.Show("LoveCraft RAM Guard hit an unexpected error and will keep running.\n\n" + e.Exception.Message,
                    "LoveCraft RAM Guard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Diag.Log("fatal (background): " + e.ExceptionObject);
                CrashReports.SaveAppCrash(e.ExceptionObject as Exception);
            };

            AppChrome.Ensure();
            SteamCopyOlder = SteamCopySync.OlderSteamCopy();

            bool createdNew;
            // Only the first running copy removes files left from an update, so a running copy's
            // files stay untouched.
            _single = new Mutex(true, MutexName, out createdNew);
            if (createdNew)
                AutoUpdate.CleanupOldFiles();

            // Launched by Steam as the guard for LoveCraft (passes the game exe as the
            // first argument): start the game BEFORE the single-instance check, so a
            // duplicate copy still hands the game over instead of dropping it.
            if (LooksLikeGameLaunch(args))
            {
                LaunchedWithGame = true;
                // The game starts even when this copy is a duplicate and is about to exit.
                StartGame(args);
            }

            // The mutex is held for the life of the process; a second copy exits here without
            // starting its own UI.
            if (!createdNew)
            {
                Diag.Log("another guard is running; exiting");
                // Only tell the person when they deliberately clicked LoveCraft.
                // Windows runs the logon copy, the just-updated copy and Steam's
                // plain duplicate at the same time as the visible guard, and a
                // popup for each of those looked like the app was opening twice.
                // Those get one line in the log and leave quietly.
                if (!LaunchedWithGame && !justUpdated && !AutoStarted)
                {
                    var copyHint = SteamCopyOlder != null
                        ? "\n\nThe copy Steam starts with LoveCraft is older (v" + SteamCopyOlder
                          + "). Open this RAM Guard once LoveCraft is closed and press SET IN STEAM to update it."
                        : "";
                    MessageBox.Show(
                        "LoveCraft RAM Guard is already running (look for its icon in the system tray)."
                        + copyHint,
                        "LoveCraft RAM Guard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            var license = new LicenseManager();
            license.LoadOffline();
            // An online check runs only when the offline state asks for it, so startup needs no
            // network otherwise.
            if (LicenseKeys.Required && license.Status == LicenseStatus.NeedsOnlineCheck)
                license.RefreshOnline();
            if (LicenseKeys.Required && !license.AllowsRunning)
            {
                Diag.Log("license: " + license.Status + " -> asking for a key");
                // A first-time user sees the prompt with no note; an existing licence that failed
                // gets the server's message or a generic one.
                string note = license.Status == LicenseStatus.NotActivated ? null :
                    (string.IsNullOrEmpty(license.Message)
                        ? "Your license needs to be verified." : license.Message);
                if (!ActivationForm.Run(null, license, note))
                {
                    Diag.Log("license: activation cancelled; exiting");
                    return;
                }
            }

            Application.Run(new RamGuardForm(license));
        }
        catch (Exception ex)
        {
            Diag.Log("fatal: " + ex);
            CrashReports.SaveAppCrash(ex);
            // A plain temp file keeps a copy of the error even if the other logs fail.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "LoveCraftRamGuard.crash.txt"), ex.ToString()); } catch { }
            MessageBox.Show(ex.ToString(), "LoveCraft RAM Guard failed");
        }
    }

    private static bool LooksLikeGameLaunch(string[] args)
    {
        // Only an existing .exe path in the first argument counts as a game launch; anything else
        // goes to the normal tray startup.
        return args.Length >= 1 && File.Exists(args[0]) &&
               args[0].EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    // Starts the game with the exe path the LaunchCommand hands over, so whichever
    // build the user launches is the one that runs.
    private static void StartGame(string[] args)
    {
        var gameExe = args[0];
        var psi = new ProcessStartInfo
        {
            FileName = gameExe,
            Arguments = Native.QuoteArgs(args.Skip(1).ToArray()),
            WorkingDirectory = Path.GetDirectoryName(gameExe) ?? Environment.CurrentDirectory,
            UseShellExecute = false
        };
        // The handle is released right away; the game is not waited on or tracked here.
        using (Process.Start(psi)) { }
        Diag.Log("launched game " + gameExe);
    }
}
