// Stand-in for the desk host's callsign utilities (namespace HamCommandCenter.Modules): the canonical form of a
// call and whether a token has the shape of a real amateur callsign.
using System.Text.RegularExpressions;

namespace HamCommandCenter.Modules;

public static partial class Callsign
{
    /// <summary>The home call inside a call with portable parts: "DL/W1AW/P" gives "W1AW".</summary>
    public static string Canonical(string? call)
    {
        var t = (call ?? "").Trim().ToUpperInvariant();
        if (!t.Contains('/')) return t;
        // The longest part with a callsign's shape is the home call; a prefix such as "DL" or "EA8" and a
        // suffix such as "P", "MM" or "QRP" never has it.
        var home = t.Split('/').Where(p => Shape().IsMatch(p)).OrderByDescending(p => p.Length).FirstOrDefault();
        return home ?? t;
    }

    /// <summary>A prefix, one digit and a letter suffix (W1AW, DL1ABC, 9A2AA, S51AB), portable parts allowed.</summary>
    public static bool IsReal(string? token)
    {
        var t = (token ?? "").Trim().ToUpperInvariant();
        if (t.Length is < 3 or > 14 || t.StartsWith('/') || t.EndsWith('/') || t.Contains("//")) return false;
        if (t.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '/')) return false;
        return Shape().IsMatch(Canonical(t));
    }

    [GeneratedRegex("^(?:[A-Z]{1,2}|[A-Z][0-9]|[0-9][A-Z]{1,2})[0-9][A-Z]{1,4}$")]
    private static partial Regex Shape();
}
