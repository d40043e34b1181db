/*
 * Keeps the licence key, the last server token and the time of the last check as key=value lines
 * in a file under the user's local application data folder. Load tolerates a missing or broken
 * file by returning empty values. Save writes all three fields and lets failures reach the caller,
 * while Delete only logs its failures.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

// license.dat beside guard.log: the stored key, the server's last token and when it was checked,
// as key=value lines.
sealed class LicenseFile
{
    public string Key = "";
    public string Token = "";
    public DateTime LastCheckedUtc;

    // A missing or unreadable file gives an empty one.
    public static LicenseFile Load()
    {
        var f = new LicenseFile();
        try
        {
            string path = FilePath();
            if (!File.Exists(path)) return f;
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                // Lines without '=' or with an empty name are skipped, and unknown names are
                // ignored; names match regardless of case, and a repeated name keeps its last
                // value.
                if (i <= 0) continue;
                string name = line.Substring(0, i).Trim();
                string value = line.Substring(i + 1).Trim();
                DateTime when;
                if (name.Equals("Key", StringComparison.OrdinalIgnoreCase)) f.Key = value;
                else if (name.Equals("Token", StringComparison.OrdinalIgnoreCase)) f.Token = value;
                else if (name.Equals("LastCheckedUtc", StringComparison.OrdinalIgnoreCase)
                         && DateTime.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when))
                    f.LastCheckedUtc = when;
            }
        }
        catch (Exception e)
        {
            Diag.Log("license: could not read license.dat: " + e.Message);
            // A read error discards anything already parsed, so a half-read file never yields a
            // partly filled licence.
            return new LicenseFile();
        }
        return f;
    }

    public void Save()
    {
        var b = new StringBuilder();
        b.Append("Key=").Append(Key ?? "").Append("\r\n");
        b.Append("Token=").Append(Token ?? "").Append("\r\n");
        // The round-trip "o" format is what Load parses back; a time that cannot be parsed is left
        // at its default.
        b.Append("LastCheckedUtc=").Append(LastCheckedUtc.ToString("o", CultureInfo.InvariantCulture)).Append("\r\n");
        string path = FilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, b.ToString());
    }

    public static void Delete()
    {
        try { File.Delete(FilePath()); }
        catch (Exception e) { Diag.Log("license: could not delete license.dat: " + e.Message); }
    }

    static string FilePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenreRa", "WelvoVex", "license.dat");
    }
}
