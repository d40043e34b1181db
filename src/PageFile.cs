using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

// Grows the Windows page file on the system drive to about the size of the
// machine's RAM (16-64 GB), but only when there is enough free disk space left
// over and the gain is worth it.
//
// Operations done revert cleanly: the original registry value is backed up to
// C:\ProgramData\FenreRa\LoveCraftRamGuard\pagefile-backup.txt, and "Default"
// in the app writes that exact value back.
static class PageFile
{
    public const int MinTargetGb = 16;  // smallest target when it is safe
    public const int MaxTargetGb = 64;  // ceiling for the page file
    public const double MaxShareOfFreeDisk = 0.10; // at most 10% of the free disk
    public const double KeepFreeGb = 20;           // never leave less free than this
    public const double MinUsefulGainGb = 4;       // leave it alone when the gain is small

    // Elevated helper arguments.
    public const string ApplyArg = "--pagefile-apply";
    public const string RestoreArg = "--pagefile-restore";

    private const string MemoryKey =
        @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    private const string ValueName = "PagingFiles";

    // "C:\pagefile.sys 1024 2048" / "?:\pagefile.sys 0 0"
    private sealed class Entry
    {
        public int InitialMb;
        public int MaximumMb;
        public bool IsAutomatic;
        public string Raw = "";
        public string Drive = ""; // "C:" / "?:"
    }

    public static PageFilePlan Plan()
    {
        var plan = new PageFilePlan();

        var drive = SystemDrive();
        plan.Drive = drive;

        double commitGb, limitGb;
        Native.TryGetCommit(out commitGb, out limitGb);
        double ramGb, usedGb;
        Native.TryGetSystemRam(out ramGb, out usedGb);
        plan.RamGb = ramGb;
        plan.CommitLimitGb = limitGb;
        // Commit Limit is RAM plus every page file, so the part above RAM is what the page files
        // add; e.g. a 40 GB limit on 32 GB RAM gives 8 GB, and a negative result is clamped to 0.
        plan.CurrentPageGb = Math.Max(0, limitGb - ramGb);

        var entries = ReadEntries();
        // With no PagingFiles lines at all, or any "?:" or "0 0" line, Windows sizes the file
        // itself.
        plan.SystemManaged = entries.Count == 0 || entries.Any(e => e.IsAutomatic);
        var onDrive = entries.FirstOrDefault(e => e.Drive.Equals(drive, StringComparison.OrdinalIgnoreCase));
        plan.CurrentDescription = Describe(entries);

        try
        {
            // Bytes to GiB (2^30). Any failure counts as 0 GB free, so the disk checks below
            // refuse to grow the file.
            plan.FreeDiskGb = new DriveInfo(plan.Drive).AvailableFreeSpace / Units.Gb;
        }
        catch
        {
            plan.FreeDiskGb = 0;
        }

        // A failed native read leaves these at 0, and planning on them would aim at a nonsense
        // target.
        if (ramGb <= 0 || limitGb <= 0)
        {
            plan.Reason = "Could not read this PC's memory settings.";
            return plan;
        }

        int target;
        string reason;
        plan.CanIncrease = SafeTargetGb(ramGb,
            plan.CurrentPageGb,
            onDrive != null ? onDrive.InitialMb / 1024.0 : 0,
            onDrive != null ? onDrive.MaximumMb / 1024.0 : 0,
            plan.FreeDiskGb,
            out target, out reason);
        // Zero signals "nothing to apply"; RunCommand refuses any helper target above this.
        plan.TargetMb = plan.CanIncrease ? target * 1024 : 0;
        // SafeTargetGb leaves the drive as a placeholder so it stays independent of the live
        // system.
        plan.Reason = reason.Replace("{drive}", plan.Drive);
        return plan;
    }

    internal static bool SafeTargetGb(double ramGb, double allocatedGb,
        double configuredInitialGb, double configuredMaxGb,
        double freeDiskGb, out int targetGb, out string reason)
    {
        targetGb = 0;
        reason = "";

        // RAM rounded up and clamped to 16..64; e.g. 12.8 GB RAM gives 16, 31.9 gives 32, 128
        // gives 64.
        var wanted = Math.Max(MinTargetGb,
            Math.Min(MaxTargetGb, (int)Math.Ceiling(ramGb)));
        // Size counts as the largest of what is allocated now and what is configured, so a pending
        // larger setting is not redone.
        var currentGb = Math.Max(allocatedGb,
            Math.Max(configuredInitialGb, configuredMaxGb));

        // With 32 wanted and 30 already there, the 2 GB gain is under 4 and nothing is changed.
        if (wanted - currentGb < MinUsefulGainGb)
        {
            reason = string.Format(CultureInfo.InvariantCulture,
                "The page file is already {0:0} GB, which is enough.", currentGb);
            return false;
        }

        // The current file's space is given back when it is replaced, so it is added to the free
        // space in both limits below.
        var currentFileGb = configuredInitialGb > 0 ? configuredInitialGb : allocatedGb;
        // E.g. 200 GB free and 8 GB allocated gives floor(20 + 8) = 28 by this rule and floor(180
        // + 8) = 188 by the next, so 28 is the cap.
        var safeByDisk = Math.Floor(freeDiskGb * MaxShareOfFreeDisk + currentFileGb);
        var safeByFree = Math.Floor(freeDiskGb - KeepFreeGb + currentFileGb);
        // When free space is below KeepFreeGb the result can be negative, and the next check then
        // refuses.
        var safe = (int)Math.Min(wanted, Math.Min(safeByDisk, safeByFree));

        if (safe - currentGb < MinUsefulGainGb)
        {
            reason = string.Format(CultureInfo.InvariantCulture,
                "Not enough free space on {{drive}} to safely make the page file bigger ({0:0} GB free).",
                freeDiskGb);
            return false;
        }

        targetGb = safe;
        return true;
    }

    public static bool HasBackup
    {
        get { return File.Exists(BackupPath()); }
    }

    // True while the registry points at a page file that the next boot has not
    // created yet (PagingFiles changed but Commit Limit still reflects RAM +
    // minimum). Lets the UI say so instead of reapplying the same change over
    // and over when the user reopens the app before rebooting.
    public static bool RestartPending()
    {
        var entries = ReadEntries();
        var onDrive = entries.FirstOrDefault(
            e => e.Drive.Equals(SystemDrive(), StringComparison.OrdinalIgnoreCase));
        if (onDrive == null || onDrive.IsAutomatic || onDrive.InitialMb <= 0)
            return false;

        double commitGb, limitGb, ramGb, usedGb;
        if (!Native.TryGetCommit(out commitGb, out limitGb) ||
            !Native.TryGetSystemRam(out ramGb, out usedGb))
            return false;

        // An applied size shows in the Commit Limit only after a reboot; the 1 GB slack absorbs
        // rounding between the two figures.
        return limitGb - ramGb < onDrive.InitialMb / 1024.0 - 1;
    }

    // Runs the elevated helper (UAC prompt). Returns the helper exit code.
    public static int RunElevated(string arg, int targetMb)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = Arm64Hop.SelfPath(),
                Arguments = arg + (targetMb > 0
                    ? " " + targetMb.ToString(CultureInfo.InvariantCulture) : ""),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var p = Process.Start(psi))
            {
                // Process.Start can return null when the shell hands the start to an existing
                // process, so there is no exit code to wait for.
                if (p == null) return -1;
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        catch (Win32Exception)
        {
            // Declining the UAC prompt throws Win32Exception; the caller gets the same -1 as a
            // failed start.
            return -1; // cancelled UAC
        }
    }

    // Entry from the elevated helper.
    public static int RunCommand(string[] args)
    {
        try
        {
            // Restore needs no size argument; every other path must carry one.
            if (args[0] == RestoreArg) return Restore();

            int target;
            // NumberStyles.None accepts only plain digits, so signs, spaces and separators give
            // exit code 2.
            if (args.Length < 2 || !int.TryParse(args[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out target))
                return 2;

            // Re-plan here against the live Commit Limit (the parent could have
            // changed between asking and approving) and never write beyond it.
            var plan = Plan();
            // Target must be positive and no larger than the freshly planned maximum.
            if (!plan.CanIncrease || target <= 0 || target > plan.TargetMb)
            {
                Diag.Log("pagefile: refused " + target + " MB (" + plan.Reason + ")");
                return 2;
            }
            // Exit codes: 0 done, 2 refused or bad arguments, 3 unexpected error.
            return Apply(plan.Drive, target);
        }
        catch (Exception ex)
        {
            Diag.Log("pagefile: failed " + ex.Message);
            return 3;
        }
    }

    private static int Apply(string drive, int mb)
    {
        using (var key = OpenKey(true))
        {
            // A missing or non-multi-string value counts as empty, which is what the backup then
            // holds.
            var current = key.GetValue(ValueName) as string[] ?? new string[0];

            // Back up only the first time (the value before our change).
            var createdBackup = !File.Exists(BackupPath());
            if (createdBackup)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BackupPath()));
                // An empty backup file makes Restore fall back to a Windows-managed page file.
                File.WriteAllLines(BackupPath(), current);
            }

            // Keep every existing file that is not on our drive, and add ours
            // first so Windows treats it as the main one.
            var others = ParseEntries(current)
                .Where(e => !e.IsAutomatic && !e.Drive.Equals(drive,
                    StringComparison.OrdinalIgnoreCase))
                .Select(e => e.Raw);
            // Initial and maximum are the same, giving a fixed size that Windows does not shrink
            // or grow.
            var ours = drive + "\\pagefile.sys " + mb.ToString(CultureInfo.InvariantCulture)
                + " " + mb.ToString(CultureInfo.InvariantCulture);
            // Automatic entries are dropped, so the result is a purely custom configuration.
            var result = new[] { ours }.Concat(others).ToArray();

            try
            {
                key.SetValue(ValueName, result, RegistryValueKind.MultiString);
            }
            catch
            {
                // The backup was meant to be written together with the change;
                // if the change failed, there is nothing to restore and "Default"
                // must not offer a no-op that says it reverted the PC.
                if (createdBackup)
                {
                    try { File.Delete(BackupPath()); } catch { }
                }
                throw;
            }
            Diag.Log("pagefile: set [" + string.Join(" | ", result) + "] (was ["
                + string.Join(" | ", current) + "])");
        }
        return 0;
    }

    private static int Restore()
    {
        string[] original;
        if (File.Exists(BackupPath()))
        {
            original = File.ReadAllLines(BackupPath())
                .Where(l => l.Trim().Length > 0).ToArray();
            // A blank backup means the original value was empty; "?:\pagefile.sys" hands
            // management back to Windows.
            if (original.Length == 0) original = new[] { "?:\\pagefile.sys" };
        }
        else
        {
            original = new[] { "?:\\pagefile.sys" };
        }

        using (var key = OpenKey(true))
        {
            // The registry is written before the backup is deleted, so a failed write keeps the
            // backup for another try.
            key.SetValue(ValueName, original, RegistryValueKind.MultiString);
        }
        try { File.Delete(BackupPath()); } catch { }
        Diag.Log("pagefile: restored [" + string.Join(" | ", original) + "]");
        return 0;
    }

    // ---------- registry / parsing ----------

    private static List<Entry> ReadEntries()
    {
        try
        {
            using (var key = OpenKey(false))
                return ParseEntries(key.GetValue(ValueName) as string[] ?? new string[0]);
        }
        catch
        {
            return new List<Entry>();
        }
    }

    private static List<Entry> ParseEntries(string[] lines)
    {
        var list = new List<Entry>();
        foreach (var raw in lines)
        {
            var line = (raw ?? "").Trim();
            // A drive needs two characters, so shorter lines are skipped.
            if (line.Length < 2) continue;
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Sizes are the last two tokens, so a path holding spaces still parses; a failed parse
            // leaves them at 0.
            var e = new Entry { Raw = line, Drive = line.Substring(0, 2) };
            if (e.Drive.StartsWith("?")) e.IsAutomatic = true;
            if (parts.Length >= 3)
            {
                int.TryParse(parts[parts.Length - 2], out e.InitialMb);
                int.TryParse(parts[parts.Length - 1], out e.MaximumMb);
            }
            // "0 0" is the registry form of a system-managed size on a named drive.
            if (e.InitialMb == 0 && e.MaximumMb == 0) e.IsAutomatic = true;
            list.Add(e);
        }
        return list;
    }

    private static string Describe(List<Entry> entries)
    {
        // A single "?:" entry means Windows manages every drive, so one phrase covers all.
        if (entries.Count == 0 || entries.Any(e => e.Drive.StartsWith("?")))
            return "managed by Windows";
        return string.Join(", ", entries.Select(e => e.IsAutomatic
            ? e.Drive + " managed by Windows"
            : string.Format("{0} {1:0} GB", e.Drive, e.InitialMb / 1024.0)));
    }

    private static RegistryKey OpenKey(bool write)
    {
        // The 64-bit view reaches the real key even when the process runs as 32-bit.
        var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var key = root.OpenSubKey(MemoryKey, write);
        if (key == null) throw new InvalidOperationException("Memory Management key missing");
        return key;
    }

    private static string SystemDrive()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        // "C:\" becomes "C:" to match the two-character drive taken from each registry line.
        return root.TrimEnd('\\');
    }

    private static string BackupPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"FenreRa\LoveCraftRamGuard\pagefile-backup.txt");
    }
}
