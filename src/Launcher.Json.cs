using System;
using System.Collections.Generic;
using System.Text;
partial class Launcher {

static class Jsn {
    public static object P(string s) { if (s == null) return null; int i = 0; try { return V(s, ref i); } catch { return null; } }
    static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
    static object V(string s, ref int i) {
        Ws(s, ref i); if (i >= s.Length) return null; char c = s[i];
        // A missing colon is skipped over, and a repeated key overwrites the earlier one. Anything
        // other than a comma or closing brace after a value stops the loop, which returns what it
        // has read so far.
        if (c == '{') { i++; var d = new Dictionary<string, object>(); while (i < s.Length) { Ws(s, ref i); if (i >= s.Length) break; if (s[i] == '}') { i++; break; } string k = (string)V(s, ref i); Ws(s, ref i); if (i < s.Length && s[i] == ':') i++; object val = V(s, ref i); d[k] = val; Ws(s, ref i); if (i < s.Length && s[i] == ',') i++; else if (i < s.Length && s[i] == '}') { i++; break; } else break; } return d; }
        if (c == '[') { i++; var l = new List<object>(); while (i < s.Length) { Ws(s, ref i); if (i >= s.Length) break; if (s[i] == ']') { i++; break; } l.Add(V(s, ref i)); Ws(s, ref i); if (i < s.Length && s[i] == ',') i++; else if (i < s.Length && s[i] == ']') { i++; break; } else break; } return l; }
        if (c == '"') return Str(s, ref i);
        if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
        if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
        if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
        // An unrecognised character gives an empty run that fails to parse, so the value is 0 and
        // the index does not move.
        int st = i; while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        double dn = 0; double.TryParse(s.Substring(st, i - st), out dn); return dn;
    }
    static string Str(string s, ref int i) {
        i++; var sb = new StringBuilder();
        while (i < s.Length) { char c = s[i];
            if (c == '\\') { i++; if (i >= s.Length) break; char e = s[i];
                if (e == 'n') sb.Append('\n'); else if (e == 'r') sb.Append('\r'); else if (e == 't') sb.Append('\t');
                else if (e == 'u') { if (i + 4 < s.Length) { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; } }
                else sb.Append(e); i++; continue; }
            if (c == '"') { i++; break; }
            sb.Append(c); i++; }
        return sb.ToString();
    }
    public static Dictionary<string, object> D(object o) { return o as Dictionary<string, object>; }
    public static List<object> A(object o) { return o as List<object>; }
    /// <summary>
    /// Missing keys and null values give an empty string, and bools give lowercase text.
    /// </summary>
    public static string S(Dictionary<string, object> d, string k) { if (d == null || !d.ContainsKey(k) || d[k] == null) return ""; object v = d[k]; if (v is bool) return ((bool)v) ? "true" : "false"; return v.ToString(); }
    /// <summary>
    /// Goes through the string form, so a stored 3.7 becomes 3, and a missing key or non-numeric
    /// text becomes 0.
    /// </summary>
    public static int I(Dictionary<string, object> d, string k) { string x = S(d, k); double dv; double.TryParse(x, out dv); return (int)dv; }
    public static long L(Dictionary<string, object> d, string k) { string x = S(d, k); double dv; double.TryParse(x, out dv); return (long)dv; }
}
}
