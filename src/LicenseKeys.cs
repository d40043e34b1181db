using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

// Where the license API lives and how tokens are verified.
static class LicenseKeys
{
    public const bool Required = true;

    // The vendor's RSA public key (XML) that signs license tokens. Not part of this source: with
    // none, no token verifies.
    public static readonly string PublicKeyXml = "";

    // WELVOVEX_API_BASE points a run at another server (read on every call).
    public static string ApiBase
    {
        get
        {
            string env = Environment.GetEnvironmentVariable("WELVOVEX_API_BASE");
            return string.IsNullOrWhiteSpace(env) ? "https://fenrera.org" : env.Trim().TrimEnd('/');
        }
    }
}

// Keys look like FNLC-XXXXX-XXXXX-XXXXX-XXXXX (letters and digits).
static class LicenseKeyFormat
{
    const string Prefix = "FNLC";

    // The canonical form, or null when the text is not key-shaped. Dashes and spaces are optional.
    public static string Normalize(string raw)
    {
        if (raw == null) return null;
        string s = raw.Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
        if (s.Length != Prefix.Length + 20 || !s.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var sb = new StringBuilder(Prefix);
        for (int i = Prefix.Length; i < s.Length; i++)
        {
            char c = s[i];
            if (!(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9')) return null;
            if ((i - Prefix.Length) % 5 == 0) sb.Append('-');
            sb.Append(c);
        }
        return sb.ToString();
    }

    // SHA-256 of the normalized key, as tokens carry it; "" for text that is not a key.
    public static string Hash(string key)
    {
        string n = Normalize(key);
        return n == null ? "" : Sha256Hex(n);
    }

    // The last group, shown as a hint ("" for no key).
    public static string Hint(string key)
    {
        string n = Normalize(key);
        return n == null ? "" : n.Substring(n.Length - 5);
    }

    internal static string Sha256Hex(string text)
    {
        using (var sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}

// A stable id for this PC: a hash of Windows' MachineGuid, else of the machine name.
static class MachineId
{
    static string _id;

    public static string Get()
    {
        if (_id == null) _id = LicenseKeyFormat.Sha256Hex(Source());
        return _id;
    }

    static string Source()
    {
        try
        {
            // The 64-bit view: a 32-bit process would otherwise read the WOW64 copy.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string guid = k == null ? null : k.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(guid)) return guid;
            }
        }
        catch (Exception e)
        {
            Diag.Log("license: MachineGuid unreadable: " + e.Message);
        }
        return Environment.MachineName;
    }
}
