using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

/// <summary>
/// HTTPS calls to the license server's /api/license/* endpoints (POST JSON).
///
/// These calls are SYNCHRONOUS and blocking (10 s timeout). Only ever call them from a background thread.
/// Every failure comes back as a LicenseResult with a code and a human message:
///   Network=true  => could not reach the server / timed out (callers treat that as "offline", not as a
///                    rejection)
///   Network=false => the server answered; Code is the server's code, BAD_RESPONSE / BAD_TOKEN, or
///                    an HTTP_<status> code when the server sent no code of its own.
/// </summary>
static class LicenseClient
{
    /// <summary>
    /// Every request sets both Timeout and ReadWriteTimeout to this, so connecting and reading are
    /// each capped at 10 s.
    /// </summary>
    private const int TimeoutMs = 10000;          // hard cap on each request
    private const int MaxResponseBytes = 64 * 1024; // the API only ever sends tiny JSON objects

    /// <summary>Bind this key to this PC and return a fresh token.</summary>
    public static LicenseResult Activate(string key)
    {
        // Activate sends the machine name so the server can show which PC holds the seat. Validate
        // leaves it out.
        return Post("/api/license/activate", Body(key, true), true);
    }

    /// <summary>Re-check this PC: returns a fresh token or a rejection.</summary>
    public static LicenseResult Validate(string key)
    {
        return Post("/api/license/validate", Body(key, false), true);
    }

    /// <summary>Free this PC's seat so the key can be used elsewhere. Ok=true means the binding is gone.</summary>
    public static LicenseResult Deactivate(string key)
    {
        string body = Json.Object(
            "product", "syverix-ram-guard",
            "key", key,
            "machineId", MachineId.Get());
        return Post("/api/license/deactivate", body, false);
    }

    /// <summary>
    /// The machine name is cut to 64 characters. If it cannot be read, the field is sent as an
    /// empty string and the request still goes out.
    /// </summary>
    private static string Body(string key, bool withName)
    {
        string name = "";
        try { name = System.Environment.MachineName; } catch { /* leave empty */ }
        if (name.Length > 64) name = name.Substring(0, 64);
        return withName
            ? Json.Object("product", "syverix-ram-guard", "key", key,
                          "machineId", MachineId.Get(), "machineName", name,
                          "appVersion", "1.3.15")
            : Json.Object("product", "syverix-ram-guard", "key", key,
                          "machineId", MachineId.Get(), "appVersion", "1.3.15");
    }

    /// <summary>
    /// Every outcome ends up in the returned LicenseResult. A transport failure returns early with
    /// Network=true. Everything else is parsed as JSON, including 4xx bodies.
    /// </summary>
    private static LicenseResult Post(string path, string body, bool expectToken)
    {
        LicenseResult result = new LicenseResult();
        string raw = null;   // the response body, when we got one (HTTP 4xx answers still carry a JSON body to read)
        int http = 0;

        try
        {
            try
            {
                // The OR adds TLS 1.2 to whatever protocols are already enabled and removes none
                // of them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // cheap; harmless if already on
            }
            catch { /* some runtimes force the protocol set; never let that turn into a phone-home failure */ }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(LicenseKeys.ApiBase + path);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.UserAgent = "WelvoVex/1.3.15";
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;

            byte[] payload = Encoding.UTF8.GetBytes(body);
            req.ContentLength = payload.Length;
            using (Stream s = req.GetRequestStream())
                s.Write(payload, 0, payload.Length);

            // GetResponse throws WebException for non-2xx statuses. Those answers are handled in
            // the catch below, which reads the same JSON body.
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
            try
            {
                http = (int)resp.StatusCode;
                raw = ReadAll(resp);
            }
            finally
            {
                if (resp != null) resp.Dispose();
            }
        }
        catch (WebException wex)
        {
            // A WebException that carries an HttpWebResponse means the server did answer. It falls
            // through to parsing, so a rejection is never reported as offline.
            HttpWebResponse resp = wex.Response as HttpWebResponse;
            if (resp == null)
            {
                // No HTTP response at all: DNS / connect / timeout / TLS. This is "offline".
                result.Network = true;
                result.Code = "NETWORK";
                result.Message = "Could not reach fenrera.org (" + wex.Message + ").";
                return result;
            }
            using (resp)
            {
                http = (int)resp.StatusCode;
                raw = ReadAll(resp);
            }
        }
        catch (Exception e)
        {
            // Any other exception at this stage happened before an HTTP answer arrived, so it is
            // also treated as offline and the stored state is kept.
            result.Network = true; // socket/TLS-level trouble: also "offline" territory
            result.Code = "NETWORK";
            result.Message = e.Message;
            return result;
        }

        Dictionary<string, object> json;
        try
        {
            // A null body becomes "" here, so an empty reply goes through the parser and its
            // failure path, not a null dereference.
            json = Json.ParseObject(raw ?? "");
        }
        catch
        {
            result.Code = "BAD_RESPONSE";
            result.Message = "fenrera.org sent an unexpected reply (HTTP " + http + ").";
            return result;
        }

        result.Ok = Json.GetBool(json, "ok", false);
        result.Code = Json.GetString(json, "code");
        result.Message = Json.GetString(json, "message");

        // A success with a token that fails to parse or verify is turned into a BAD_TOKEN failure.
        // A caller never sees Ok=true with a null Token when a token was expected.
        if (result.Ok && expectToken)
        {
            LicenseToken t;
            string tokenWhy;
            if (!LicenseToken.TryParse(Json.GetString(json, "token"), out t, out tokenWhy))
            {
                result.Ok = false;
                result.Code = "BAD_TOKEN";
                result.Message = "The license token from fenrera.org did not verify (" + tokenWhy + ").";
            }
            else
            {
                result.Token = t;
            }
        }
        else if (!result.Ok && string.IsNullOrEmpty(result.Code))
        {
            result.Code = "HTTP_" + http;
            if (string.IsNullOrEmpty(result.Message))
                result.Message = "fenrera.org answered HTTP " + http + ".";
        }

        return result;
    }

    /// <summary>
    /// Reading stops once more than MaxResponseBytes characters have been collected. A longer body
    /// is cut short and will then usually fail to parse as BAD_RESPONSE.
    /// </summary>
    private static string ReadAll(HttpWebResponse resp)
    {
        using (Stream s = resp.GetResponseStream())
        using (StreamReader r = new StreamReader(s ?? Stream.Null, Encoding.UTF8))
        {
            char[] buf = new char[8192];
            StringBuilder sb = new StringBuilder();
            int n;
            while ((n = r.Read(buf, 0, buf.Length)) > 0)
            {
                sb.Append(buf, 0, n);
                if (sb.Length > MaxResponseBytes) break;
            }
            return sb.ToString();
        }
    }
}
