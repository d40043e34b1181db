/*
 * Exercises the memory guard against a running copy of the game that TestEnv starts: a process
 * snapshot, applying and releasing a cap along with its log lines, the page-file size rule, and
 * the page-file command's argument checks and registry restore. The page-file test first runs the
 * pagefile-key helper so the Memory Management key exists. It then reads PagingFiles and writes
 * that value back in finally, because each restore changes the machine-wide value.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public sealed class GuardTests
{
    /// <summary>
    /// Registry path under HKLM whose multi-string PagingFiles value the page-file command reads
    /// and writes.
    /// </summary>
    private const string MemoryKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";

    public GuardTests()
    {
        TestEnv.Init();
    }

    [Fact]
    public void SnapshotSeesGameWebViewAndRam()
    {
        Process game = TestEnv.StartGame(1);
        try
        {
            // StartGame passes 1 to the game, and the test expects a working set between 0.9 and
            // 1.5 GB and exactly one web view process.
            ProcessSnapshot s = ProcessSnapshot.Take(MemoryGuard.CurioName, MemoryGuard.WebviewName);
            Assert.Equal(new[] { game.Id }, s.CurioPids);
            Assert.Single(s.WebviewPids);
            Assert.InRange(s.CurioWorkingSetGb, 0.9, 1.5);
            Assert.True(s.CurioPageFaults > 0);
            Assert.True(s.SystemUsedGb > 0 && s.SystemUsedGb < s.SystemTotalGb);
        }
        finally { TestEnv.Stop(game); }
    }

    [Fact]
    public void ApplyCapsTheGameAndReleaseLiftsIt()
    {
        var guard = new MemoryGuard();
        // 2L << 30 is 2 × 1,073,741,824 bytes, which the log reports as cap=2GB.
        var policy = new GuardPolicy { CapBytes = 2L << 30, HardCommit = true, IncludeWebview = true };
        // With no game running, ApplyNow leaves the guard Idle and explains why in Message instead
        // of throwing.
        guard.ApplyNow(policy);
        Assert.Equal(GuardState.Idle, guard.State);
        Assert.StartsWith("Curio.exe is not running", guard.Message);

        Process game = TestEnv.StartGame(1);
        try
        {
            // Only log text written after this offset is checked, so lines left by earlier tests
            // in the same log file do not count.
            long logStart = File.Exists(Diag.LogPath) ? new FileInfo(Diag.LogPath).Length : 0;
            guard.ApplyNow(policy);
            Assert.Equal(GuardState.Capped, guard.State);
            // The freeze ladder's first rung: relief counts only when a cap was on.
            Assert.True(guard.Relief("game not responding", 45));
            Assert.Equal(GuardState.Relief, guard.State);
            Assert.Equal("game not responding", guard.ReliefReason);
            // While the guard is already in Relief, the call returns false, so repeating it is not
            // counted twice.
            Assert.False(guard.Relief("game not responding", 45));
            guard.ReleaseAll();
            Assert.Equal(GuardState.Idle, guard.State);
            string log = File.ReadAllText(Diag.LogPath).Substring((int)logStart);
            Assert.Contains("apply cap=2GB hardCommit=True", log);
            Assert.Contains("-> Capped", log);
            Assert.Contains("released caps on 1 process(es)", log);
            Assert.DoesNotContain("failed", log);
        }
        finally { TestEnv.Stop(game); }
    }

    [Fact]
    public void SafeTargetRefusesOrPicksASize()
    {
        int target;
        string reason;
        // With 30 as the second argument the call refuses and names the 30 GB already there; with
        // 30 as the last argument and nothing allocated, it refuses for lack of free space.
        Assert.False(PageFile.SafeTargetGb(32, 30, 0, 0, 500, out target, out reason));
        Assert.Contains("already 30 GB", reason);
        Assert.False(PageFile.SafeTargetGb(32, 0, 0, 0, 30, out target, out reason));
        // At this point the reason still holds the literal {drive} placeholder.
        Assert.Contains("Not enough free space on {drive}", reason);
        // 200 GB free with 8 GB allocated: a tenth of the free disk plus the current file, 28.
        Assert.True(PageFile.SafeTargetGb(32, 8, 0, 0, 200, out target, out reason));
        Assert.Equal(28, target);
    }

    [Fact]
    public void PageFileCommandChecksSizeAndRestores()
    {
        // A missing size and a negative size both make RunCommand return exit code 2.
        Assert.Equal(2, PageFile.RunCommand(new[] { PageFile.ApplyArg }));
        Assert.Equal(2, PageFile.RunCommand(new[] { PageFile.ApplyArg, "-512" }));

        // Runs the compiled pagefile-key helper under mono, so HKLM holds a PagingFiles value
        // before any restore is tried.
        using (Process step = Process.Start(new ProcessStartInfo("mono",
            "\"" + Path.Combine(TestEnv.OutDir, "pagefile-key.exe") + "\"") { UseShellExecute = false }))
        {
            step.WaitForExit();
            Assert.Equal(0, step.ExitCode);
        }
        string backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"FenreRa\LoveCraftRamGuard\pagefile-backup.txt");
        string[] before = PagingFiles();
        try
        {
            // One backup line with a path and two sizes. Restoring writes that line back as the
            // only PagingFiles entry and deletes the backup, which turns HasBackup false.
            File.WriteAllText(backup, "C:\\pagefile.sys 4096 4096\n");
            Assert.True(PageFile.HasBackup);
            Assert.Equal(0, PageFile.RunCommand(new[] { PageFile.RestoreArg }));
            Assert.Equal(new[] { "C:\\pagefile.sys 4096 4096" }, PagingFiles());
            Assert.False(PageFile.HasBackup);

            // With no backup left, restore still returns 0 and sets PagingFiles to the single
            // "?:\pagefile.sys" entry.
            Assert.Equal(0, PageFile.RunCommand(new[] { PageFile.RestoreArg }));
            Assert.Equal(new[] { "?:\\pagefile.sys" }, PagingFiles());
        }
        finally
        {
            File.Delete(backup);
            // Puts back the PagingFiles value read before the test, whatever the restores wrote.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MemoryKey, true))
                key.SetValue("PagingFiles", before, RegistryValueKind.MultiString);
        }
    }

    private static string[] PagingFiles()
    {
        // GetValue gives null when the value is missing; otherwise the cast expects a
        // multi-string.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MemoryKey))
            return (string[])key.GetValue("PagingFiles");
    }
}
