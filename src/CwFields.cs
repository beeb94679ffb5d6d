/*
 * Pulls a signal report, operator name and location out of the words of a finished contact. It
 * scans the last 60 normalized words once for cue words and adds weighted votes for candidate
 * values to one Tally per field. The top value of each tally becomes that field, and a field with
 * no votes stays empty. Report also reads cut-number reports for the LZ DX exchange finder.
 */
namespace Hcc.Module.Cw;

/// <summary>RST, Name, QTH from decoded QSO text. "" where undetected.</summary>
/// <param name="Rst">Signal-report exchange component.</param>
/// <param name="Name">Operator-name exchange component.</param>
/// <param name="Qth">Location exchange component.</param>
public sealed record CwQsoFacts(string Rst, string Name, string Qth)
{
    public static readonly CwQsoFacts None = new("", "", "");
}

/// <summary>RST/name/QTH detection over the decoded text of a finished QSO.</summary>
public static class CwFields
{
    /// <summary>
    /// Common abbreviations and filler. IsName and IsPlace reject these, so "OP IS TU" yields no
    /// name.
    /// </summary>
    static readonly HashSet<string> Trade = new(StringComparer.Ordinal)
    {
        "IS", "ES", "HR", "HERE", "UR", "MY", "OP", "NAME", "QTH", "RST", "BK", "KN", "K", "SK", "AR", "DE",
        "TU", "TNX", "TKS", "FB", "FER", "FOR", "THE", "AND", "CQ", "PSE", "AGN", "RIG", "ANT", "WX", "PWR",
        "HW", "CPY", "COPY", "NR", "IN", "NEAR", "GM", "GA", "GE",
        "GN", "OM", "DR", "QSL", "QRZ", "QSB", "QRM", "QRN", "QSO", "CALL", "INFO", "RPT", "RPRT",
        "73", "88", "VIA", "TEST", "UP", "DX", "CITY", "NW", "NOW", "SRI", "CUL", "BCNU", "HPE", "HOPE",
        "SO", "VY", "ALSO", "ABT", "AT",
    };

    /// <summary>Scan the last 60 words of <paramref name="words"/> for report, name and QTH.</summary>
    public static CwQsoFacts Find(IReadOnlyList<string> words)
    {
        // Tokens are uppercased and stripped of edge punctuation so that "NAME:" still matches.
        // Their positions in this list drive the Tally recency tie break.
        var all = words.Skip(Math.Max(0, words.Count - 60)).Select(Tidy).ToList();
        var rst = new Tally();
        var name = new Tally();
        var qth = new Tally();
        for (var idx = 0; idx < all.Count; idx++)
        {
            var w = all[idx];
            var tcpt = Report(w);
            if (tcpt is not null)
            {
                // A report needs support: a cue word before it (direct) or the same normalized
                // report beside it (paired). Both give weight 3 and one gives 2, so for "UR 5NN
                // 5NN" the first 5NN scores 3, the second 2, and "599" totals 5.
                var direct = idx > 0 && all[idx - 1] is "UR" or "RST" or "IS" or "RPT" or "RPRT" or "UR5NN";
                var paired = idx > 0 && Report(all[idx - 1]) == tcpt || idx + 1 < all.Count && Report(all[idx + 1]) == tcpt;
                if (direct || paired)
                {
                    rst.Add(tcpt, idx, direct && paired ? 3 : 2);
                }
            }
            else if (w is "NAME" or "OP")
            {
                var j = idx + 1;
                // Filler after the cue is skipped, so "NAME IS HR BOB" reaches BOB. Filler running
                // to the end adds nothing.
                while (j < all.Count && all[j] is "IS" or "HR" or "HERE")
                {
                    j++;
                }

                if (j < all.Count && IsName(all[j]))
                {
                    // A name sent twice in a row ("BOB BOB") weighs 3 instead of 2.
                    name.Add(all[j], j, j + 1 < all.Count && all[j + 1] == all[j] ? 3 : 2);
                }
            }
            else if (w == "QTH")
            {
                var j = idx + 1;
                while (j < all.Count && all[j] is "IS" or "HR" or "HERE" or "NR" or "NEAR" or "IN")
                {
                    j++;
                }

                if (j < all.Count && IsPlace(all[j]))
                {
                    var t = all[j];
                    var doubled = j + 1 < all.Count && all[j + 1] == all[j];
                    // A first word of at most 5 letters followed by a place word of 3 or more
                    // letters is joined, so "QTH NEW YORK" gives "NEW YORK". A doubled word is not
                    // joined.
                    if (!doubled && j + 1 < all.Count && IsPlace(all[j + 1]) && all[j + 1].Length >= 3 && t.Length <= 5)
                    {
                        t += " " + all[j + 1];
                    }

                    qth.Add(t, j, doubled ? 3 : 2);
                }
            }
        }

        return new(rst.Best(), name.Best(), qth.Best());
    }

    /// <summary>Turn a three-character report with cut numbers (5NN, 5TT, 57A) into digits, else null.</summary>
    internal static string? Report(string t)
    {
        // After N, T and A map to 9, 0 and 1, all three characters must be digits, with the first
        // in 1–5 and the others in 1–9. "5NN" gives "599", while "699" or "5N" give null.
        if (t.Length != 3)
        {
            return null;
        }

        Span<char> c = stackalloc char[3];
        for (var i = 0; i < 3; i++)
        {
            var ch = t[i] switch { 'N' => '9', 'T' => '0', 'A' => '1', var x => x };
            if (ch is < '0' or > '9')
            {
                return null;
            }

            c[i] = ch;
        }

        return c[0] is < '1' or > '5' || c[1] is < '1' or > '9' || c[2] is < '1' or > '9' ? null : new string(c);
    }

    static bool IsName(string t) => t.Length is >= 2 and <= 12 && t.All(c => c is >= 'A' and <= 'Z') && !Trade.Contains(t);

    static bool IsPlace(string t) => t.Length is >= 2 and <= 16 && t.All(c => c is >= 'A' and <= 'Z') && !Trade.Contains(t);

    static string Tidy(string? word)
    {
        var s = (word ?? "").Trim().ToUpperInvariant();
        // A token wrapped in angle brackets becomes empty. Empty tokens match no detector but keep
        // their position.
        return s.StartsWith('<') && s.EndsWith('>')
            ? ""
            : s.Trim('.', ',', '?', '=', '+', ':', ';', '(', ')', '"', '\'', '!', '-');
    }

    /// <summary>Value counts with most recent tie break.</summary>
    sealed class Tally
    {
        readonly Dictionary<string, (int n, int at)> _v = new(StringComparer.Ordinal);

        public void Add(string value, int at, int weight)
        {
            _v.TryGetValue(value, out var t);
            // The weight is summed and the position is overwritten, so each value keeps the
            // position of its latest vote.
            _v[value] = (t.n + weight, at);
        }

        /// <summary>
        /// The highest total wins, and ties go to the later position.
        /// </summary>
        public string Best() => _v.Count == 0 ? "" : _v.OrderByDescending(kv => kv.Value.n).ThenByDescending(kv => kv.Value.at).First().Key;
    }
}
