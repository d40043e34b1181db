using System;

/// <summary>
/// The licensing lifecycle: the stored key + token, how they are (re)validated, and the answers
/// the UI reads. Everything that touches the state runs under a lock.
///
/// Lifecycle rules (fail-open on no network, heal on next online check):
///   - Startup with a stored token whose product+machine+key still verify: trust it offline (Valid),
///     and flag a refresh if it is older than RefreshAfter. The online check then decides:
///     MACHINE_MISMATCH => InUseElsewhere, REVOKED => Revoked, network error => keep current state.
///   - Cached token missing/invalid but a key is stored: NeedsOnlineCheck.
///   - Activate: bind this PC to the key, store key + the server's token.
/// </summary>
sealed class LicenseManager
{
    // How old a stored token can get before a fresh one is asked for.
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(3);

    // We allow this much "license issued/refreshed in the future vs our clock" before declaring rollback.
    private static readonly TimeSpan ClockSkew = TimeSpan.FromHours(1);

    // The stored license state.
    private LicenseFile _file = new LicenseFile();

    public LicenseStatus Status { get; private set; }
    public LicenseToken Token { get; private set; }   // the verified token (null when none is trusted)
    public string Message { get; private set; }       // last human-readable reason (UI tooltip)
    public string Key { get { return _file.Key ?? ""; } }
    public string KeyHint { get { return LicenseKeyFormat.Hint(Key); } }
    /// <summary>
    /// Running needs all three conditions: Valid status, a token, and a token that has not expired.
    /// A Valid status holding a null or expired token does not allow running.
    /// </summary>
    public bool AllowsRunning { get { return Status == LicenseStatus.Valid && Token != null && !Token.Expired; } }
    /// <summary>An online check is wanted: the token is past its preferred re-validation age, or a check is pending.</summary>
    public bool ShouldRefresh
    {
        get
        {
            // Outside Valid, only NeedsOnlineCheck asks for a refresh. Revoked, InUseElsewhere and
            // NotActivated wait for the user to act.
            if (Status != LicenseStatus.Valid) return Status == LicenseStatus.NeedsOnlineCheck;
            TimeSpan age = DateTime.UtcNow - _file.LastCheckedUtc;
            // A negative age means the stored last-check time is ahead of the clock. Example:
            // LastCheckedUtc is 10:00 and now is 09:00, giving -1 h, which triggers a refresh.
            return age > RefreshAfter || age < TimeSpan.Zero; // also refresh when our clock says "in the future" (rollback probe)
        }
    }

    private readonly object _gate = new object();

    // ---- startup ---------------------------------------------------------------------------------

    public LicenseManager()
    {
        Status = LicenseStatus.NotActivated;
        Message = "";
    }

    /// <summary>Load license.dat and set an initial status from the offline checks only. No network.</summary>
    public void LoadOffline()
    {
        lock (_gate) LoadOfflineLocked();
    }

    private void LoadOfflineLocked()
    {
        // Token is cleared first, so every early return below leaves no trusted token behind.
        _file = LicenseFile.Load();
        Token = null;

        if (string.IsNullOrEmpty(_file.Key))
        {
            Status = LicenseStatus.NotActivated;
            Message = "";
            return;
        }

        LicenseToken t;
        string why;
        if (!LicenseToken.TryParse(_file.Token, out t, out why))
        {
            Status = LicenseStatus.NeedsOnlineCheck;
            Message = "Stored license could not be verified (" + why + ").";
            Diag.Log("license: stored token invalid: " + why);
            return;
        }
        // A token copied from another PC, or paired with a different key, is dead weight.
        if (t.Product != "syverix-ram-guard" || t.MachineId != MachineId.Get()
            || t.KeyHash != LicenseKeyFormat.Hash(_file.Key))
        {
            Status = LicenseStatus.NeedsOnlineCheck;
            Message = "Stored license belongs to another PC or key.";
            Diag.Log("license: stored token does not match this PC/key");
            return;
        }

        // Anti clock-rollback for the "keep working while offline" decision: "now" must not be earlier than
        // the moment this token was issued, nor earlier than our own recorded last-check time (beyond skew).
        DateTime now = DateTime.UtcNow;
        // Example: a token issued at 12:00 with a clock reading 10:30 is more than 1 h of skew
        // behind, so the token is rejected. A clock reading of 11:30 still passes.
        if (now < t.IssuedAt - ClockSkew || now < _file.LastCheckedUtc - ClockSkew)
        {
            Token = null; // ignore the token while the clock is lying
            Status = LicenseStatus.NeedsOnlineCheck;
            Message = "The system clock looks wrong. Connect to the internet so the license can be re-checked.";
            Diag.Log("license: clock rollback suspected (now < issuedAt/lastChecked)");
            return;
        }

        // An expired token is kept on Token so its details stay readable. AllowsRunning still
        // refuses it, because the status is NeedsOnlineCheck.
        Token = t;
        if (t.Expired)
        {
            Status = LicenseStatus.NeedsOnlineCheck;
            Message = "License check is overdue. Connect to the internet so it can be verified.";
        }
        else
        {
            Status = LicenseStatus.Valid;
            Message = "";
        }
    }

    // ---- online operations (synchronous; run them on a background thread) -------------------------

    /// <summary>Bind this PC to <paramref name="rawKey"/> and adopt the server's fresh token.
    /// When the server cannot be reached, nothing is stored.</summary>
    public LicenseResult ActivateOnline(string rawKey)
    {
        // Normalize returns null for anything that is not key-shaped. Such a key is refused
        // locally and the server is never contacted.
        string normalized = LicenseKeyFormat.Normalize(rawKey);
        if (normalized == null)
            return new LicenseResult { Code = "INVALID_KEY", Message = "That does not look like a SyveRix RAM Guard key (FNLC-XXXXX-XXXXX-XXXXX-XXXXX)." };

        // The network call runs outside the lock, so state readers are not blocked for up to 10 s.
        // Only Absorb takes the lock.
        LicenseResult r = LicenseClient.Activate(normalized);
        lock (_gate) Absorb(normalized, r, "activate");
        return r;
    }

    /// <summary>Re-check the stored key now (refreshes the cached token). Network=true => try again later.</summary>
    public LicenseResult RefreshOnline()
    {
        string key;
        // The key is copied under the lock and the lock is released before calling out. If the key
        // changes meanwhile, Absorb still applies the answer for the copied key.
        lock (_gate) key = _file.Key;
        if (string.IsNullOrEmpty(key))
            return new LicenseResult { Code = "NOT_ACTIVATED", Message = "No key on this PC." };

        LicenseResult r = LicenseClient.Validate(key);
        lock (_gate) Absorb(key, r, "validate");
        return r;
    }

    /// <summary>Free this PC's seat for the stored key (so it can be used elsewhere) and forget it locally.</summary>
    public LicenseResult DeactivateOnline()
    {
        string key;
        lock (_gate) key = _file.Key;
        if (string.IsNullOrEmpty(key))
            return new LicenseResult { Ok = true }; // nothing stored => nothing to free

        // The local license is forgotten only for answers that prove this PC no longer holds the
        // seat. A network failure or any other refusal keeps everything, so the user can retry.
        LicenseResult r = LicenseClient.Deactivate(key);

        // Forget locally whenever the server's answer means "this PC no longer holds it": freed now, never
        // activated here in the first place (NOT_FOUND), or already gone/taken over (REVOKED/MACHINE_MISMATCH).
        if (r.Ok || r.Code == "NOT_FOUND" || r.Code == "REVOKED" || r.Code == "MACHINE_MISMATCH")
        {
            lock (_gate)
            {
                LicenseFile.Delete();
                _file = new LicenseFile();
                Token = null;
                Status = LicenseStatus.NotActivated;
                Message = "";
            }
            Diag.Log("license: deactivated on this PC (" + (r.Ok ? "ok" : r.Code) + ")");
        }

        return r;
    }

    /// <summary>Fold a server answer into our state. Rejections that prove this PC no longer holds a valid
    /// license clear the cached token; network failures leave the last known-good state alone.</summary>
    private void Absorb(string key, LicenseResult r, string what)
    {
        // A token that passes its own verification must still match this PC, the product and the
        // key that was sent, and must not be expired or issued beyond skew in the future. Only
        // then is license.dat overwritten.
        if (r.Ok && r.Token != null)
        {
            // Do not trust a token that is for the wrong PC/key or whose dates are nonsense: a stale local token
            // is never replaced by half a server answer.
            DateTime now = DateTime.UtcNow;
            if (r.Token.MachineId != MachineId.Get() || r.Token.Product != "syverix-ram-guard"
                || r.Token.KeyHash != LicenseKeyFormat.Hash(key) || r.Token.Expired || r.Token.IssuedAt > now + ClockSkew)
            {
                r.Ok = false;
                r.Code = "BAD_TOKEN";
                r.Message = "The license token from fenrera.org was issued for a different PC or key, or has bad dates.";
                Diag.Log("license: " + what + " returned an unusable token (pc/key/date)");
            }
            else
            {
                _file.Key = key;
                _file.Token = r.Token.Raw;
                _file.LastCheckedUtc = now;
                // A save failure is only logged. The in-memory state still becomes Valid for this
                // session, and the next start falls back to whatever is on disk.
                try { _file.Save(); }
                catch (Exception e) { Diag.Log("license: could not save license.dat: " + e.Message); }
                Token = r.Token;
                Status = LicenseStatus.Valid;
                Message = "";
                Diag.Log("license: " + what + " ok, key …" + r.Token.KeyHint + " valid until " + r.Token.ValidUntil.ToString("u"));
            }
        }
        else if (r.Network)
        {
            // Server unreachable: do NOT tear down the license.
            Diag.Log("license: " + what + " offline (" + r.Message + ")");
        }
        else if (what == "activate" && Status == LicenseStatus.Valid && key != _file.Key)
        {
            // A failed activation of some OTHER key must not lock out an already-Valid license:
            // ignore the failed activate and keep the previous license.
            Diag.Log("license: activate of a different key refused (" + r.Code + "); keeping current license");
        }
        else
        {
            Diag.Log("license: " + what + " refused: " + r.Code + " " + r.Message);
            Message = r.Message;
            switch (r.Code)
            {
                case "REVOKED":
                    // ForgetToken clears the stored token but keeps the key, so the key stays
                    // visible and a later check can restore the license.
                    ForgetToken();
                    Status = LicenseStatus.Revoked;
                    Token = null;
                    break;
                case "IN_USE":
                case "MACHINE_MISMATCH":
                    ForgetToken();
                    Status = LicenseStatus.InUseElsewhere;
                    Token = null;
                    break;
                case "NOT_FOUND":
                case "PRODUCT_MISMATCH":
                case "INVALID_KEY":
                    // The server no longer recognises what we have on disk: forget it entirely.
                    LicenseFile.Delete();
                    _file = new LicenseFile();
                    Token = null;
                    Status = LicenseStatus.NotActivated;
                    break;
                default:
                    // Any other rejection: keep the key so the operator can see and fix it, but never keep
                    // honouring a stale token - in particular not one that has already expired.
                    if (Status == LicenseStatus.Valid && Token != null && !Token.Expired) break;
                    Status = string.IsNullOrEmpty(_file.Key) ? LicenseStatus.NotActivated : LicenseStatus.NeedsOnlineCheck;
                    Token = null;
                    break;
            }
        }
    }

    /// <summary>Drop the cached token (e.g. the server just told us this PC is no longer licensed) but keep the key.</summary>
    private void ForgetToken()
    {
        _file.Token = "";
        // The timestamp is set to now so the rollback check in LoadOfflineLocked compares against
        // the moment the token was cleared.
        _file.LastCheckedUtc = DateTime.UtcNow;
        try { _file.Save(); }
        catch (Exception e) { Diag.Log("license: could not clear stored token: " + e.Message); }
    }
}
