using System.Collections.Generic;
using System.Linq;

namespace Hcc.Module.Cw;

/// <summary>
/// CWT contest "name + number" exchange spotting: a name word immediately before its info
/// (a number, possibly sent with cut digits, or a short letter/number token like "CWA"). No scoring; no names
/// list. My own and the DX callsign are never treated as names. Pure and static.
/// </summary>
public static class CwCwt
{
    public const string SetId = "cwt";

    /// <summary>Find the name + exchange info in a decoded word stream.</summary>
    public static (string Name, string Info) Find(
        IReadOnlyList<string> words, string myCall = "", string dxCall = "")
    {
        // Scans from the end so the most recent name + info pair wins; starts at Count - 2 because
        // each word needs a following word, and fewer than two words returns ("", "").
        for (int i = words.Count - 2; i >= 0; i--)
        {
            var name = Clean(words[i]);
            var info = Info(Clean(words[i + 1]));
            if (info.Length == 0) continue;
            if (IsName(name, myCall, dxCall)) return (name, info);
        }
        return ("", "");
    }

    private static string Clean(string w) => (w ?? "").Trim().ToUpperInvariant().Trim('?', '.', ',');

    private static readonly HashSet<string> NotName = new(System.StringComparer.Ordinal)
    {
        "CQ","CWT","TEST","TU","TNX","TKS","DE","K","KN","BK","R","RR","AGN","NR","NAME",
        "QRZ","QRL","73","72","GL","UR","ES","FB","OM","GM","GA","GE","HW","PSE","QSL","EE",
        "E","T","I","S","H","SK","AR","AS","BT","CL","CFM","QSY","UP","DN","CWA","5NN","599","559","579"
    };

    private static bool IsName(string w, string myCall, string dxCall)
    {
        int n = w.Length;
        if (n < 2 || n > 10) return false;
        if (!w.All(c => c >= 'A' && c <= 'Z')) return false;
        // myCall and dxCall are compared exactly against the upper-cased word, so they must arrive
        // upper-case.
        if (NotName.Contains(w) || w == myCall || w == dxCall) return false;
        return !CwCalls.IsCall(w);
    }

    /// <summary>The number / exchange info a token carries, or "" if it isn't info.</summary>
    public static string Info(string w)
    {
        if (w.Length == 0 || w.Length > 5) return "";
        if (w == "CWA") return w;
        if (w.Any(char.IsDigit))
        {
            if (w.All(c => char.IsDigit(c) || c is 'A' or 'N' or 'O' or 'T'))
            {
                // Cut digits map back to digits: O and T to 0, N to 9, A to 1, so "1TT" gives
                // "100" and "5NN" gives "599". Leading zeros are dropped, and an all-zero token
                // such as "T0" returns "0", never "".
                var v = new string(w.Select(c => c is 'O' or 'T' ? '0' : c is 'N' ? '9' : c is 'A' ? '1' : c).ToArray()).TrimStart('0');
                return v.Length > 0 ? v : "0";
            }
        }
        // Short letter or mixed tokens (up to three characters) count as info unless they are
        // known abbreviations or callsigns.
        if (w.Length <= 3 && w.All(char.IsLetterOrDigit) && !NotName.Contains(w) && !CwCalls.IsCall(w)
            && (w.All(char.IsLetter) || (w.Any(char.IsLetter) && w.Any(char.IsDigit))))
            return w;
        return "";
    }
}
