/*
 * Holds one licence API answer and parses signed licence tokens. TryParse checks the token's
 * shape, then the RSA signature over the first segment, and reads the JSON payload only once the
 * signature holds. Every failure returns false, with a short reason in why and no token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

// One answer from the license API (see LicenseClient for what the fields mean).
sealed class LicenseResult
{
    public bool Ok;
    public string Code;
    public string Message;
    public bool Network;
    public LicenseToken Token;
}

// A signed license token: base64url(JSON payload) "." base64url(RSA-SHA256 signature of the first
// segment's ASCII bytes), signed with the vendor's key in LicenseKeys.
sealed class LicenseToken
{
    public string Raw { get; private set; }
    public string Product { get; private set; }
    public string MachineId { get; private set; }
    public string KeyHash { get; private set; }
    public string KeyHint { get; private set; }
    public DateTime IssuedAt { get; private set; }     // UTC
    public DateTime ValidUntil { get; private set; }   // UTC
    /// <summary>
    /// A token whose ValidUntil equals the current time already counts as expired.
    /// </summary>
    public bool Expired { get { return DateTime.UtcNow >= ValidUntil; } }

    public static bool TryParse(string raw, out LicenseToken token, out string why)
    {
        token = null;
        if (string.IsNullOrWhiteSpace(raw)) { why = "empty token"; return false; }

        raw = raw.Trim();
        // Exactly two dot-separated parts are required, and both must decode as unpadded
        // base64url.
        string[] parts = raw.Split('.');
        byte[] payload = parts.Length == 2 ? FromBase64Url(parts[0]) : null;
        byte[] signature = parts.Length == 2 ? FromBase64Url(parts[1]) : null;
        if (payload == null || signature == null) { why = "malformed token"; return false; }

        // No token can verify without a public key, so that case is reported before any RSA work.
        if (string.IsNullOrEmpty(LicenseKeys.PublicKeyXml)) { why = "no signing key in this build"; return false; }
        try
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(LicenseKeys.PublicKeyXml);
                // The signature covers the encoded first segment as it was sent, not the decoded
                // payload bytes.
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    why = "bad signature";
                    return false;
                }
            }
        }
        catch (Exception e)
        {
            why = "signature check failed: " + e.Message;
            return false;
        }

        // Only a signed payload is read.
        Dictionary<string, object> map;
        // Payload bytes are read as UTF-8; malformed JSON gives a reason instead of an exception.
        try { map = Json.ParseObject(Encoding.UTF8.GetString(payload)); }
        catch (FormatException) { why = "unreadable payload"; return false; }

        var t = new LicenseToken
        {
            Raw = raw,
            Product = Json.GetString(map, "product"),
            MachineId = Json.GetString(map, "machineId"),
            KeyHash = Json.GetString(map, "keyHash"),
            KeyHint = Json.GetString(map, "keyHint") ?? ""
        };
        DateTime issued, until;
        // Product, machine id, key hash and both times are required; only the key hint may be
        // absent, and it then becomes empty.
        if (string.IsNullOrEmpty(t.Product) || string.IsNullOrEmpty(t.MachineId) || string.IsNullOrEmpty(t.KeyHash)
            || !TryUtc(Json.GetString(map, "issuedAt"), out issued) || !TryUtc(Json.GetString(map, "validUntil"), out until))
        {
            why = "missing or bad fields";
            return false;
        }
        t.IssuedAt = issued;
        t.ValidUntil = until;
        token = t;
        why = "";
        return true;
    }

    static bool TryUtc(string s, out DateTime utc)
    {
        // A time without an offset is taken as UTC, and one with an offset is converted to UTC.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
    }

    // Null unless the text is unpadded base64url.
    static byte[] FromBase64Url(string s)
    {
        // A length of 1 mod 4 cannot be valid base64, since one character carries only six bits.
        if (s.Length == 0 || s.Length % 4 == 1) return null;
        foreach (char c in s)
            if (!(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '-' && c != '_')
                return null;
        string b64 = s.Replace('-', '+').Replace('_', '/');
        // Padding restores a multiple of four: 6 characters get two '=', 7 get one and 8 get none.
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}
