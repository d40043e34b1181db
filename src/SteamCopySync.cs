using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>
/// Steam starts the guard through the game's launch options ("...\WelvoVex.exe" %command%). This
/// finds launch options that start another, older copy of this exe and points them at this one.
/// </summary>
internal static class SteamCopySync
{
    // "LaunchOptions"		"\"C:\\Tools\\WelvoVex.exe\" %command%" in userdata\*\config\localconfig.vdf
    private static readonly Regex LaunchOptions = new Regex("(\"LaunchOptions\"\\s+\")((?:[^\"\\\\]|\\\\.)*)(\")");

    /// <summary>The version of the copy Steam starts when it is older than this one, else null.</summary>
    public static string OlderSteamCopy()
    {
        try
        {
            string self = Arm64Hop.SelfPath();
            Version ours = FileVersion(self);
            foreach (string config in Configs())
            {
                foreach (Match m in LaunchOptions.Matches(File.ReadAllText(config)))
                {
                    string exe = ExeIn(Unescape(m.Groups[2].Value), Path.GetFileName(self));
                    if (exe == null || SamePath(exe, self) || !File.Exists(exe)) continue;
                    Version theirs = FileVersion(exe);
                    if (ours != null && theirs != null && theirs < ours) return theirs.ToString();
                }
            }
        }
        catch (Exception e) { Diag.Log("steam: launch options not read: " + e.Message); }
        return null;
    }

    /// <summary>SET IN STEAM: points every launch option that starts another copy at this exe.</summary>
    public static bool SetInSteam()
    {
        bool changed = false;
        try
        {
            string self = Arm64Hop.SelfPath();
            foreach (string config in Configs())
            {
                string text = File.ReadAllText(config);
                string updated = LaunchOptions.Replace(text, m =>
                {
                    string value = Unescape(m.Groups[2].Value);
                    string exe = ExeIn(value, Path.GetFileName(self));
                    if (exe == null || SamePath(exe, self)) return m.Value;
                    return m.Groups[1].Value + Escape(value.Replace(exe, self)) + m.Groups[3].Value;
                });
                if (updated == text) continue;
                File.WriteAllText(config, updated);
                changed = true;
                Diag.Log("steam: launch options in " + config + " now start " + self);
            }
        }
        catch (Exception e) { Diag.Log("steam: SET IN STEAM failed: " + e.Message); }
        return changed;
    }

    private static List<string> Configs()
    {
        string steam;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            steam = key == null ? null : key.GetValue("SteamPath") as string;
        string userdata = string.IsNullOrEmpty(steam) ? null : Path.Combine(steam, "userdata");
        if (userdata == null || !Directory.Exists(userdata)) return new List<string>();
        return Directory.GetDirectories(userdata)
            .Select(d => Path.Combine(d, "config", "localconfig.vdf"))
            .Where(File.Exists).ToList();
    }

    // The exe path in a launch option, quoted or not, whose file name is this exe's.
    private static string ExeIn(string options, string exeName)
    {
        string name = Regex.Escape(exeName);
        Match m = Regex.Match(options, "\"([^\"]*" + name + ")\"|(\\S*" + name + ")", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        string exe = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        string file = exe.Substring(exe.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        return file.Equals(exeName, StringComparison.OrdinalIgnoreCase) ? exe : null;
    }

    private static Version FileVersion(string path)
    {
        Version v;
        return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion ?? "", out v) ? v : null;
    }

    private static bool SamePath(string a, string b)
    {
        return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string Unescape(string vdf)
    {
        return Regex.Replace(vdf, @"\\(.)", "$1");
    }

    private static string Escape(string text)
    {
        return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
