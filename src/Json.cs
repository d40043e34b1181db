/*
 * Turns key/value lists, and nested dictionaries and lists, into JSON text, and parses JSON text
 * back into dictionaries, lists, strings, doubles, bools and nulls. Object and Write share
 * WriteString for keys and strings. ParseObject drives a recursive-descent reader in which every
 * step advances one shared position and throws a FormatException naming that position at the first
 * unexpected character. GetString and GetBool read single values out of a parsed object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// The little JSON the license API and crash reports need: flat objects out, any object in.
// Parsed numbers are doubles, objects Dictionary<string, object>, arrays List<object>.
static class Json
{
    public static string Object(params object[] keysAndValues)
    {
        // Arguments alternate key and value: Object("a", 1, "ok", true) gives {"a":1,"ok":true}; a
        // key that is not a string makes the cast throw.
        if (keysAndValues.Length % 2 != 0) throw new ArgumentException("Keys and values must come in pairs.");
        var sb = new StringBuilder("{");
        for (int i = 0; i < keysAndValues.Length; i += 2)
        {
            if (i > 0) sb.Append(',');
            WriteString(sb, (string)keysAndValues[i]);
            sb.Append(':');
            Write(sb, keysAndValues[i + 1]);
        }
        return sb.Append('}').ToString();
    }

    static void Write(StringBuilder sb, object v)
    {
        var map = v as Dictionary<string, object>;
        var list = v as List<object>;
        // Null is tested first; the map and list found by the type tests above are used only after
        // the scalar cases, and any other type, an array included, throws.
        if (v == null) sb.Append("null");
        else if (v is string) WriteString(sb, (string)v);
        else if (v is bool) sb.Append((bool)v ? "true" : "false");
        else if (v is double || v is float)
        {
            // A float is widened to double before formatting, so its text shows the widened value.
            double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            // JSON has no NaN or infinity.
            if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("null");
            else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }
        else if (v is int || v is long || v is short || v is byte || v is sbyte || v is ushort
                 || v is uint || v is ulong || v is decimal)
            sb.Append(((IFormattable)v).ToString(null, CultureInfo.InvariantCulture));
        else if (map != null)
        {
            sb.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, object> kv in map)
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, kv.Key);
                sb.Append(':');
                Write(sb, kv.Value);
            }
            sb.Append('}');
        }
        else if (list != null)
        {
            sb.Append('[');
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Write(sb, list[i]);
            }
            sb.Append(']');
        }
        else throw new ArgumentException("Cannot write " + v.GetType().Name + " as JSON.");
    }

    static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            if (c == '"') sb.Append("\\\"");
            else if (c == '\\') sb.Append("\\\\");
            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        sb.Append('"');
    }

    public static Dictionary<string, object> ParseObject(string text)
    {
        if (text == null) throw new ArgumentNullException("text");
        int pos = 0;
        SkipSpace(text, ref pos);
        // The text must be a single object; leading whitespace is allowed, and any other first
        // character fails here.
        if (pos >= text.Length || text[pos] != '{') throw Bad(pos, "an object");
        var map = (Dictionary<string, object>)ReadValue(text, ref pos);
        SkipSpace(text, ref pos);
        // Only whitespace may follow: "{} x" fails at position 3.
        if (pos != text.Length) throw Bad(pos, "the end");
        return map;
    }

    // Text form of a value: strings as they are, numbers in the invariant culture ("1234", "0.5"),
    // bools as "true"/"false"; null when absent, null, an object or an array.
    public static string GetString(Dictionary<string, object> map, string key)
    {
        object v;
        if (map == null || !map.TryGetValue(key, out v) || v == null) return null;
        if (v is bool) return (bool)v ? "true" : "false";
        // Doubles use the round-trip form: 1234.0 gives "1234" and 0.5 gives "0.5".
        if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
        return v as string;
    }

    public static bool GetBool(Dictionary<string, object> map, string key, bool fallback)
    {
        object v;
        // Only a parsed JSON bool counts; the string "true" or a number gives the fallback.
        if (map == null || !map.TryGetValue(key, out v) || !(v is bool)) return fallback;
        return (bool)v;
    }

    static object ReadValue(string t, ref int pos)
    {
        SkipSpace(t, ref pos);
        if (pos >= t.Length) throw Bad(pos, "a value");
        char c = t[pos];
        if (c == '{')
        {
            var map = new Dictionary<string, object>();
            pos++;
            SkipSpace(t, ref pos);
            // An empty object or array is handled before the loop, because the loop always expects
            // a member first.
            if (pos < t.Length && t[pos] == '}') { pos++; return map; }
            while (true)
            {
                SkipSpace(t, ref pos);
                // A trailing comma fails here, since a key must follow every ','.
                if (pos >= t.Length || t[pos] != '"') throw Bad(pos, "a key");
                string key = ReadString(t, ref pos);
                SkipSpace(t, ref pos);
                Expect(t, ref pos, ':');
                // A repeated key keeps its last value.
                map[key] = ReadValue(t, ref pos);
                SkipSpace(t, ref pos);
                if (pos < t.Length && t[pos] == ',') { pos++; continue; }
                Expect(t, ref pos, '}');
                return map;
            }
        }
        if (c == '[')
        {
            var list = new List<object>();
            pos++;
            SkipSpace(t, ref pos);
            if (pos < t.Length && t[pos] == ']') { pos++; return list; }
            while (true)
            {
                // A trailing comma in an array reaches ReadNumber with ']' and fails as 'a value'.
                list.Add(ReadValue(t, ref pos));
                SkipSpace(t, ref pos);
                if (pos < t.Length && t[pos] == ',') { pos++; continue; }
                Expect(t, ref pos, ']');
                return list;
            }
        }
        if (c == '"') return ReadString(t, ref pos);
        if (Word(t, ref pos, "true")) return true;
        if (Word(t, ref pos, "false")) return false;
        if (Word(t, ref pos, "null")) return null;
        // Anything not matched above is tried as a number, so a misspelled literal such as "tru"
        // is reported as a missing value.
        return ReadNumber(t, ref pos);
    }

    static string ReadString(string t, ref int pos)
    {
        var sb = new StringBuilder();
        pos++; // opening quote
        while (true)
        {
            if (pos >= t.Length) throw Bad(pos, "a closing quote");
            char c = t[pos++];
            if (c == '"') return sb.ToString();
            if (c < ' ') throw Bad(pos - 1, "no control character");
            if (c != '\\') { sb.Append(c); continue; }
            if (pos >= t.Length) throw Bad(pos, "an escape");
            char e = t[pos++];
            switch (e)
            {
                case '"': sb.Append('"'); break;
                case '\\': sb.Append('\\'); break;
                case '/': sb.Append('/'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'u':
                    int code;
                    if (pos + 4 > t.Length || !int.TryParse(t.Substring(pos, 4), NumberStyles.AllowHexSpecifier,
                            CultureInfo.InvariantCulture, out code))
                        throw Bad(pos, "four hex digits");
                    sb.Append((char)code);
                    pos += 4;
                    break;
                default: throw Bad(pos - 1, "a valid escape");
            }
        }
    }

    static double ReadNumber(string t, ref int pos)
    {
        // -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?
        int start = pos;
        if (pos < t.Length && t[pos] == '-') pos++;
        // A leading zero takes no further integer digits: "01" reads as 0, and the caller then
        // fails on the 1.
        if (pos < t.Length && t[pos] == '0') pos++;
        else if (Digits(t, ref pos) == 0) throw Bad(start, "a value");
        if (pos < t.Length && t[pos] == '.')
        {
            pos++;
            if (Digits(t, ref pos) == 0) throw Bad(pos, "a digit");
        }
        if (pos < t.Length && (t[pos] == 'e' || t[pos] == 'E'))
        {
            pos++;
            if (pos < t.Length && (t[pos] == '+' || t[pos] == '-')) pos++;
            if (Digits(t, ref pos) == 0) throw Bad(pos, "a digit");
        }
        // The span is checked against the JSON grammar first, so double.Parse only sees
        // well-formed text: "-0.5e3" gives -500.
        return double.Parse(t.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    static int Digits(string t, ref int pos)
    {
        int n = 0;
        while (pos < t.Length && t[pos] >= '0' && t[pos] <= '9') { pos++; n++; }
        return n;
    }

    static bool Word(string t, ref int pos, string word)
    {
        // CompareOrdinal compares at most what is left of the text, so "nul" at the end does not
        // match "null".
        if (string.CompareOrdinal(t, pos, word, 0, word.Length) != 0) return false;
        pos += word.Length;
        return true;
    }

    static void Expect(string t, ref int pos, char c)
    {
        if (pos >= t.Length || t[pos] != c) throw Bad(pos, "'" + c + "'");
        pos++;
    }

    static void SkipSpace(string t, ref int pos)
    {
        while (pos < t.Length && (t[pos] == ' ' || t[pos] == '\t' || t[pos] == '\n' || t[pos] == '\r')) pos++;
    }

    static FormatException Bad(int pos, string wanted)
    {
        return new FormatException("JSON: expected " + wanted + " at position " + pos + ".");
    }
}
