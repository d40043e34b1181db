using System;
using System.IO;
using System.Linq;

/// <summary>What an update leaves behind: restart markers on the command line and *.old files.</summary>
internal static class AutoUpdate
{
    private const string UpdatedArg = "--updated";
    private const string HiddenArg = "--hidden";

    public static string[] TakeRestartArgs(string[] args, out bool justUpdated, out bool restartHidden)
    {
        justUpdated = args.Contains(UpdatedArg);
        restartHidden = args.Contains(HiddenArg);
        return args.Where(a => a != UpdatedArg && a != HiddenArg).ToArray();
    }

    public static void CleanupOldFiles()
    {
        try
        {
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Arm64Hop.SelfPath()), "*.old"))
            {
                try
                {
                    File.Delete(file);
                    Diag.Log("update: removed " + Path.GetFileName(file));
                }
                catch (Exception) { /* still in use: the next start tries again */ }
            }
        }
        catch (Exception e) { Diag.Log("update: cleanup failed: " + e.Message); }
    }
}
