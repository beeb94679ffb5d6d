namespace Hcc.Module.Cw;

/// <summary>
/// The Morse tone generator that keys every transmission on USB: text to 16-bit PCM as MorseKeying sets it, how long
/// that lasts, and when each character sounds. A group in angle brackets (&lt;SK&gt;, &lt;AR&gt;) is a prosign, keyed
/// as its letters run together.
/// </summary>
public static class MorseUsb
{
    /// <summary>The tail after the last element when MorseKeying.TailMs is negative.</summary>
    public const int DefaultTailMs = 30;

    private static readonly Dictionary<char, string> Table = new()
    {
        ['A'] = ".-", ['B'] = "-...", ['C'] = "-.-.", ['D'] = "-..", ['E'] = ".", ['F'] = "..-.", ['G'] = "--.",
        ['H'] = "....", ['I'] = "..", ['J'] = ".---", ['K'] = "-.-", ['L'] = ".-..", ['M'] = "--", ['N'] = "-.",
        ['O'] = "---", ['P'] = ".--.", ['Q'] = "--.-", ['R'] = ".-.", ['S'] = "...", ['T'] = "-", ['U'] = "..-",
        ['V'] = "...-", ['W'] = ".--", ['X'] = "-..-", ['Y'] = "-.--", ['Z'] = "--..",
        ['0'] = "-----", ['1'] = ".----", ['2'] = "..---", ['3'] = "...--", ['4'] = "....-",
        ['5'] = ".....", ['6'] = "-....", ['7'] = "--...", ['8'] = "---..", ['9'] = "----.",
        ['.'] = ".-.-.-", [','] = "--..--", ['?'] = "..--..", ['\''] = ".----.", ['!'] = "-.-.--", ['/'] = "-..-.",
        ['('] = "-.--.", [')'] = "-.--.-", ['&'] = ".-...", [':'] = "---...", [';'] = "-.-.-.", ['='] = "-...-",
        ['+'] = ".-.-.", ['-'] = "-....-", ['"'] = ".-..-.", ['@'] = ".--.-.",
    };

    /// <summary>The dit/dah pattern of a character (letters in either case), or null where Morse has none.</summary>
    public static string? Pattern(char c) => Table.TryGetValue(char.ToUpperInvariant(c), out var p) ? p : null;

    /// <summary>The characters of the text that have no Morse code, each once, in order; "" when all can be sent.</summary>
    public static string Unsendable(string text)
    {
        var bad = new List<char>();
        foreach (var (chars, pattern) in Symbols(text ?? ""))
            if (pattern is null)
                foreach (char c in chars)
                    if (!char.IsWhiteSpace(c) && Pattern(c) is null && !bad.Contains(c)) bad.Add(c);
        return new string([.. bad]);
    }

    /// <summary>The message as mono 16-bit PCM at key.SampleRate.</summary>
    public static short[] Render(string text, MorseKeying key)
    {
        var plan = Plan(text, key);
        int rate = key.SampleRate;
        var pcm = new short[Samples(plan.TotalMs, rate)];
        double rise = Math.Max(0.1, key.RiseMs), w = 2 * Math.PI * key.PitchHz / rate;
        foreach (var (startMs, onMs) in plan.Elements)
        {
            // Each element's edges are centred on its start and end, so it sounds at half its amplitude for
            // exactly its on-time.
            int from = Math.Max(0, (int)Math.Floor((startMs - rise / 2) * rate / 1000));
            int to = Math.Min(pcm.Length, (int)Math.Ceiling((startMs + onMs + rise / 2) * rate / 1000));
            for (int i = from; i < to; i++)
            {
                double t = i * 1000.0 / rate;
                double up = Edge((t - (startMs - rise / 2)) / rise, key.Edge), down = Edge((startMs + onMs + rise / 2 - t) / rise, key.Edge);
                pcm[i] = (short)Math.Clamp(pcm[i] + key.Amp * Math.Min(up, down) * Math.Sin(w * i), short.MinValue, short.MaxValue);
            }
        }
        return pcm;
    }

    /// <summary>The length of Render's output, in ms.</summary>
    public static int DurationMs(string text, MorseKeying key)
        => (int)Math.Round(Samples(Plan(text, key).TotalMs, key.SampleRate) * 1000.0 / key.SampleRate);

    /// <summary>For each character of the text, its index and the second of Render's output at which it starts to
    /// sound (a space: where the word before it stops).</summary>
    public static List<(int, double)> Progress(string text, MorseKeying key) => Plan(text, key).Marks;

    private static int Samples(double ms, int rate) => (int)Math.Ceiling(ms * rate / 1000);

    private static double Edge(double x, MorseEdge edge)
    {
        x = Math.Clamp(x, 0, 1);
        return edge == MorseEdge.Blackman
            ? 0.42 - 0.5 * Math.Cos(Math.PI * x) + 0.08 * Math.Cos(2 * Math.PI * x)
            : 0.5 - 0.5 * Math.Cos(Math.PI * x);
    }

    /// <summary>The text as symbols: a single character, a whole &lt;...&gt; prosign, or a space; each with its
    /// pattern, null where it has none.</summary>
    private static IEnumerable<(string Chars, string? Pattern)> Symbols(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            int close = c == '<' ? text.IndexOf('>', i + 1) : -1;
            if (close > i + 1 && !text[(i + 1)..close].Any(char.IsWhiteSpace))
            {
                string group = text[i..(close + 1)];
                var parts = group[1..^1].Select(Pattern).ToArray();
                yield return (group, parts.Any(p => p is null) ? null : string.Concat(parts));
                i = close;
            }
            else yield return (c.ToString(), char.IsWhiteSpace(c) ? "" : Pattern(c));
        }
    }

    /// <summary>When each element sounds, when each character starts, and the whole length, all in ms.</summary>
    private static (List<(double StartMs, double OnMs)> Elements, List<(int, double)> Marks, double TotalMs) Plan(string text, MorseKeying key)
    {
        double unit = 1200.0 / Math.Clamp(key.Wpm, 1, 100);
        // Farnsworth: characters at Wpm, the letter and word spaces stretched so the whole runs at the slower speed
        // (PARIS: 31 units within characters, 19 of spacing).
        double space = unit;
        if (key.FarnsworthWpm > 0 && key.FarnsworthWpm < key.Wpm)
            space = (60000.0 / key.FarnsworthWpm - 31 * unit) / 19;
        // Weight moves on-time from the gap after each element into the element.
        double extra = unit * (key.WeightPct - 50) / 50.0;
        double dit = unit + extra, dah = key.DashRatio * unit + extra;
        double elementGap = unit - extra, letterGap = 3 * space - extra, wordGap = key.WordUnits * space - extra;

        var elements = new List<(double, double)>();
        var marks = new List<(int, double)>();
        double end = key.LeadMs;          // where the last element stopped
        double gap = 0;                   // the gap before the next character
        int at = 0;
        foreach (var (chars, pattern) in Symbols((text ?? "").TrimEnd()))
        {
            if (pattern is null || pattern.Length == 0)
            {
                if (elements.Count > 0 && chars.Any(char.IsWhiteSpace)) gap = wordGap;
                for (int k = 0; k < chars.Length; k++) marks.Add((at + k, end / 1000));
                at += chars.Length;
                continue;
            }
            double t = elements.Count == 0 ? key.LeadMs : end + Math.Max(gap, letterGap);
            for (int k = 0; k < chars.Length; k++) marks.Add((at + k, t / 1000));
            at += chars.Length;
            for (int k = 0; k < pattern.Length; k++)
            {
                if (k > 0) t = end + elementGap;
                double on = pattern[k] == '.' ? dit : dah;
                elements.Add((t, on));
                end = t + on;
            }
            gap = 0;
        }
        double tail = key.TailMs < 0 ? DefaultTailMs : key.TailMs;
        return (elements, marks, end + key.RiseMs / 2 + tail);
    }
}
