/*
 * Builds a character-level model of how likely each symbol is to follow the previous ones. The
 * model is trained once from an embedded word list, when present, plus generated call signs,
 * reports and numbers. Training sends every word through AddGrams, which counts each symbol under
 * its last zero to three predecessors. LogP reads those tables with the same keys and blends the
 * orders. Only lexicon words enter the vocabulary behind Known and Words.
 */
namespace Hcc.Module.Cw;

using System.Globalization;
using System.IO;

/// <summary>
/// Character n-gram model over QSO vocabulary plus synthetic call, report and number
/// shapes. <see cref="LogP"/> gives the log probability of the next symbol given up to
/// 3 previous symbols, interpolated across history lengths.
/// </summary>
internal sealed class CwLanguage
{
    const string Symbols = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789/?.,=";
    /// <summary>
    /// Symbols use indices 0–40, and Other and End take 41 and 42, giving 43 outcomes. Index 43 (V)
    /// of each count array holds the row total.
    /// </summary>
    const int Other = 41, End = 42, V = 43, Order = 3;

    /// <summary>
    /// Mix[0] weights a uniform floor over the 43 outcomes, and Mix[j + 1] weights histories of
    /// length j.
    /// </summary>
    static readonly double[] Mix = [0.06, 0.1, 0.18, 0.28, 0.38];
    /// <summary>
    /// Lazy's default mode runs Load once even when first accesses race.
    /// </summary>
    static readonly Lazy<CwLanguage> Lazy = new(Load);
    /// <summary>
    /// _counts[n] maps each n-symbol history key to per-outcome counts.
    /// </summary>
    readonly Dictionary<string, float[]>[] _counts = [[], [], [], []];
    readonly Dictionary<string, float> _words = new(StringComparer.Ordinal);

    public static CwLanguage Shared => Lazy.Value;

    /// <summary>Number of distinct words in the vocabulary, for telemetry.</summary>
    public int Words => _words.Count;

    static CwLanguage Load()
    {
        var l = new CwLanguage();
        using var s = typeof(CwLanguage).Assembly.GetManifestResourceStream("lexicon.txt");
        if (s is not null)
        {
            using var r = new StreamReader(s);
            l.AddLexicon(r.ReadToEnd());
        }

        l.AddShapes();
        return l;
    }

    /// <summary>
    /// Language model built from an explicit lexicon, for the equivalence tests.
    /// </summary>
    public static CwLanguage From(string lexicon)
    {
        var l = new CwLanguage();
        l.AddLexicon(lexicon);
        l.AddShapes();
        return l;
    }

    void AddLexicon(string text)
    {
        var w = 1.0;
        var left = 0;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            if (line[0] == '@')
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                w = parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var k) ? k : 1;
                left = 0;
                continue;
            }

            foreach (var t in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Weight falls with each token since the last @ line, which sets w from its second
                // field (1 if absent). The first token gets w*40/12, about 3.3w, and the 28th gets
                // exactly w.
                Add(t.ToUpperInvariant(), w * 40.0 / (left + 12));
                left++;
            }
        }
    }

    void AddShapes()
    {
        // Common amateur call prefixes; synthetic calls built on them teach the model call shapes.
        string[] p = [.. new[] { "K", "W", "N", "AA", "AB", "AC", "AD", "AE", "KA", "KB", "KC", "KD", "KE", "WA", "WB", "WD", "NA", "VE", "VA", "G", "M", "GM", "GW", "EI", "F", "DL", "DK", "DJ", "DF", "PA", "ON", "HB", "OE", "I", "IK", "IZ", "EA", "EB", "CT", "SP", "OK", "OM", "HA", "YO", "LZ", "SV", "UA", "RA", "UR", "UT", "LY", "YL", "ES", "OH", "SM", "LA", "OZ", "JA", "JH", "JR", "HL", "BV", "BY", "VK", "ZL", "PY", "PP", "LU", "CE", "CX", "OA", "HC", "HK", "HJ", "YV", "XE", "TI", "HP", "CO", "KP", "ZS", "EA8", "9A", "S5", "4X", "5B", "9K", "A6", "7X", "CN", "TF", "OX", "VU", "DU", "YB", "HS", "9M", "E7", "Z3", "T7", "3D", "V5", "ZP", "CP" }];
        // The fixed seed makes the generated calls, and so the model, identical on every load.
        // Calls are a prefix, a digit unless the prefix ends in one, then 1–3 letters. They go to
        // AddGrams only, never the vocabulary.
        var r = new Random(73);
        for (var i = 0; i < 4000; i++)
        {
            var pfx = p[r.Next(p.Length)];
            var callsign = pfx + (char.IsDigit(pfx[^1]) ? "" : ((char)('0' + r.Next(10))).ToString());
            var suffix = 1 + r.Next(3);
            for (var k = 0; k < suffix; k++)
            {
                callsign += "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[r.Next(26)];
            }

            AddGrams(callsign, .02);
        }

        foreach (var c in new[] { "599", "5NN", "579", "589", "569", "559", "57N", "58N", "449", "339", "73", "88" })
        {
            AddGrams(c, 2);
        }

        for (var y = 0; y < 1000; y++)
        {
            // Values 0–99 stay unpadded and 100–999 are plain three digits, so every integer below
            // 1000 is taught lightly.
            AddGrams(y.ToString(y < 100 ? "0" : "000"), .01);
        }

        for (var y = 1960; y <= 2035; y++)
        {
            AddGrams(y.ToString(), .02);
        }
    }

    void Add(string word, double weight)
    {
        if (word.Length == 0)
        {
            return;
        }

        _words.TryGetValue(word, out var w);
        _words[word] = w + (float)weight;
        AddGrams(word, weight);
    }

    /// <summary>
    /// Count each symbol of the word, and its end, under each of its histories of
    /// 0 to 3 preceding symbols ("^" marks the word start).
    /// </summary>
    void AddGrams(string word, double weight)
    {
        var history = "";
        for (var j = 0; j <= word.Length; j++)
        {
            var symbol = j == word.Length ? End : Index(word[j]);
            for (var n = 0; n <= 3; n++)
            {
                var beginning = "^" + history;
                // Keys are the last n mapped symbols of "^" plus the history, and a key longer
                // than that string is skipped. For "K1", End is counted under "", "1", "K1" and
                // "^K1".
                string? k = n == 0 ? "" : beginning.Length < n ? null : beginning[^n..];
                if (k is not null)
                {
                    if (!_counts[n].TryGetValue(k, out var f))
                    {
                        _counts[n][k] = f = new float[44];
                    }

                    f[symbol] += (float)weight;
                    f[V] += (float)weight;
                }
            }

            if (j < word.Length)
            {
                history += Symbol(word[j]);
            }
        }
    }

    static int Index(char c)
    {
        var i = Symbols.IndexOf(char.ToUpperInvariant(c));
        return i < 0 ? Other : i;
    }

    /// <summary>
    /// Unknown characters become '#' in both training and queries, so their keys match.
    /// </summary>
    static char Symbol(char c) => Index(c) == Other ? '#' : char.ToUpperInvariant(c);

    /// <summary>
    /// Interpolated log P(next | text). Symbols are the Morse character set
    /// plus end-of-word; everything else is Other.
    /// </summary>
    public double LogP(string soFar, string? next)
    {
        var symbol = next is null ? End : next.Length == 1 ? Index(next[0]) : Other;
        // With fewer than three characters, "^" stays in the keys, so word-start counts apply.
        var recent = soFar.Length <= 3 ? soFar : soFar[^3..];
        var history = "^";
        foreach (var c in recent)
        {
            history += Symbol(c);
        }

        double p = 0, alpha = 0;
        for (var j = 0; j <= 3; j++)
        {
            string? t = j == 0 ? "" : history.Length < j ? null : history[^j..];
            // Orders with no stored history, or a total of zero or less, drop out.
            if (t is not null && _counts[j].TryGetValue(t, out var f) && !(f[V] <= 0))
            {
                p += Mix[j + 1] * f[symbol] / f[V];
                alpha += Mix[j + 1];
            }
        }

        // The applying orders are renormalized and scaled to 0.94, and the floor adds 0.06/43 per
        // outcome, so the 43 outcomes sum to 1. An unseen symbol still scores ln(0.06/43), about
        // -6.58, rather than negative infinity.
        p = alpha > 0 ? p / alpha * (1 - Mix[0]) : 0;
        return Math.Log(p + Mix[0] / 43d);
    }

    public bool Known(string word) => _words.ContainsKey(word);
}
