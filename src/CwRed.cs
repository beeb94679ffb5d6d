/*
 * Decodes Morse audio into text. Samples are mixed down around a given pitch, then low-pass
 * filtered and decimated to one complex sample per millisecond. They become banks of windowed DFT
 * powers, which are median-normalized to log features and resampled so a quarter dot always spans
 * the same number of rows. An ONNX model scores tokens per step, and a CTC prefix beam search
 * turns those scores into text, adding word scores from ham and word lists, optionally raised for
 * words a greedy pass read with high confidence. FeatStream computes the same features over
 * sliding windows of a stream, reusing rows that earlier windows finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
namespace Hcc.Module.Cw;
/// <summary>
/// Owns the ONNX session and must be disposed; Shared keeps one process-wide instance keyed by
/// folder.
/// </summary>
internal sealed class CwRed : IDisposable
{
    /// <summary>
    /// Log-domain zero: Lse treats anything at or below this as no probability mass, so a path
    /// holding it stays dead.
    /// </summary>
    private const double Neg = -1e30;
    public string Source { get; }
    private readonly InferenceSession _session;
    private readonly string[] _tokens;
    private readonly HashSet<string> _ham;
    private readonly HashSet<string> _words;
    private readonly Dictionary<char, string> _prosigns = new();
    private readonly int _rate, _front, _frontTaps, _decimate, _fpu;
    private readonly double _frontCut, _hopMs;
    /// <summary>
    /// Pairs of DFT window length in 1 ms samples and number of bins; the bin counts summed give
    /// the feature width.
    /// </summary>
    private readonly (int win, int blocks)[] _windows;
    /// <summary>
    /// Decoding weights from the copy section: word bonuses and penalty, beam width, candidate
    /// cut-off, and the context bonus with its confidence and minimum length.
    /// </summary>
    public readonly double Bonus, Unk, HamBonus, Prune, CtxBonus, CtxConf;
    public readonly int Beam, CtxMinLen;
    private CwRed(string folder)
    {
        using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "red.json")));
        var d = j.RootElement;
        _tokens = d.GetProperty("tokens").EnumerateArray().Select(t => t.GetString() ?? "").ToArray();
        // Copy and SureWords hard-code token 0 as the CTC blank and 1 as the word space, so any
        // other layout is rejected at load.
        if (d.GetProperty("blank").GetInt32() != 0 || d.GetProperty("space").GetInt32() != 1)
            throw new InvalidDataException("red.json: blank must be 0 and space 1");
        // Only single-character keys are kept because Show maps one decoded char at a time; a null
        // value falls back to the key.
        foreach (var p in d.GetProperty("prosigns").EnumerateObject())
            if (p.Name.Length == 1) _prosigns[p.Name[0]] = p.Value.GetString() ?? p.Name;
        _rate = d.GetProperty("rate").GetInt32();
        _front = d.GetProperty("front").GetInt32();
        _frontTaps = d.GetProperty("front_taps").GetInt32();
        _frontCut = d.GetProperty("front_cut_hz").GetDouble();
        _decimate = d.GetProperty("decimate").GetInt32();
        _hopMs = d.GetProperty("hop_ms").GetDouble();
        _fpu = d.GetProperty("fpu").GetInt32();
        _windows = d.GetProperty("windows").EnumerateArray()
            .Select(w => (w[0].GetInt32(), w[1].GetInt32())).ToArray();
        var c = d.GetProperty("copy");
        Bonus = c.GetProperty("bonus").GetDouble();
        Unk = c.GetProperty("unk").GetDouble();
        HamBonus = c.GetProperty("ham").GetDouble();
        Beam = c.GetProperty("beam").GetInt32();
        Prune = c.GetProperty("prune").GetDouble();
        CtxBonus = c.GetProperty("ctx").GetDouble();
        CtxConf = c.GetProperty("ctx_conf").GetDouble();
        CtxMinLen = c.GetProperty("ctx_min_len").GetInt32();
        Source = d.TryGetProperty("source", out var s) ? s.GetString() ?? "" : "";
        // A missing ham.txt or words.txt gives an empty set rather than an error.
        _ham = ReadList(Path.Combine(folder, "ham.txt"));
        _words = ReadList(Path.Combine(folder, "words.txt"));
        using var so = new SessionOptions { GraphOptimizationLevel =
            GraphOptimizationLevel.ORT_ENABLE_ALL };
        // Half the cores, at least one and at most four; e.g. 12 cores give 4 and 2 cores give 1.
        so.IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        _session = new InferenceSession(Path.Combine(folder, "model.onnx"), so);
    }
    /// <summary>
    /// Lines are trimmed, blank lines and lines starting with '#' are skipped, duplicates collapse,
    /// and lookups are case-sensitive.
    /// </summary>
    private static HashSet<string> ReadList(string path)
    {
        var h = new HashSet<string>(StringComparer.Ordinal);
        if (File.Exists(path))
            foreach (var line in File.ReadLines(path))
            {
                var t = line.Trim();
                if (t.Length > 0 && t[0] != '#') h.Add(t);
            }
        return h;
    }
    private static readonly object SharedGate = new();
    private static CwRed? _shared;
    private static string _sharedFolder = "";
    /// <summary>
    /// Returns the cached instance when the folder string matches exactly, otherwise loads and
    /// caches only on success, so a failed load returns null with the error and leaves the earlier
    /// instance cached. The lock stops concurrent callers from loading twice.
    /// </summary>
    public static CwRed? Shared(string folder, out string error)
    {
        lock (SharedGate)
        {
            error = "";
            if (_shared is not null && _sharedFolder == folder) return _shared;
            var r = TryLoad(folder, out error);
            if (r is not null) { _shared = r; _sharedFolder = folder; }
            return r;
        }
    }
    /// <summary>
    /// Never throws: a missing model file or any exception while parsing JSON, reading lists or
    /// opening the session becomes null plus the exception type and message.
    /// </summary>
    public static CwRed? TryLoad(string folder, out string error)
    {
        error = "";
        try
        {
            if (!File.Exists(Path.Combine(folder, "model.onnx")))
            { error = "no red/model.onnx in " + folder; return null; }
            return new CwRed(folder);
        }
        catch (Exception e) { error = e.GetType().Name + ": " + e.Message; return null; }
    }
    public void Dispose() => _session.Dispose();
    /// <summary>
    /// Scales 16-bit samples to roughly -1..1 before the shared path.
    /// </summary>
    public float[][] Features(ReadOnlySpan<short> pcm, int rate, double pitch)
    {
        var x = new double[pcm.Length];
        for (int i = 0; i < x.Length; i++) x[i] = pcm[i] / 32768.0;
        return Features(x, rate, pitch);
    }
    /// <summary>
    /// Returns one row of log-ratio features per hop of _hopMs milliseconds; rate must be whole kHz
    /// so each 1 ms sample covers exactly step input samples.
    /// </summary>
    public float[][] Features(double[] x, int rate, double pitch)
    {
        if (rate % 1000 != 0) throw new ArgumentException("rate must be a multiple of 1 kHz", nameof(rate));
        int step = rate / 1000;
        var k = FrontKernel(rate);
        int taps = k.Length, c = (taps - 1) / 2;
        int nf = (x.Length + step - 1) / step;
        const double tau = 2 * Math.PI;
        var z = new Complex[nf];
        // Multiplying by e^(-i w n) shifts the tone to 0 Hz so the low-pass keeps only energy near
        // it; e.g. pitch 600 at 8000 Hz gives w of about -0.471 rad per sample.
        double w = -tau * pitch / rate;
        var cs = new double[x.Length];
        var sn = new double[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            double a = w * i;
            cs[i] = x[i] * Math.Cos(a);
            sn[i] = x[i] * Math.Sin(a);
        }
        // The filter is evaluated only at every step-th input sample, low-passing and decimating
        // to 1 kHz in one pass; taps past either end of the signal are dropped.
        for (int f = 0; f < nf; f++)
        {
            int ci = f * step;
            double re = 0, im = 0;
            int lo = Math.Max(0, ci - c), hi = Math.Min(x.Length - 1, ci + (taps - 1 - c));
            for (int i = lo; i <= hi; i++)
            {
                // Index ci - i + c is convolution order; both kernel shapes are symmetric, so it
                // equals correlation.
                double kf = k[ci - i + c];
                re += cs[i] * kf;
                im += sn[i] * kf;
            }
            z[f] = new Complex(re, im);
        }
        // Each row covers hop 1 ms samples; e.g. 1000 ms of audio gives nf = 1000, and with a hop
        // of 5 T = 200, with a partial last hop still getting a row.
        int hop = (int)Math.Round(_hopMs);
        int T = (nf + hop - 1) / hop;
        int cols = _windows.Sum(w => w.Item2);
        var stack = new double[T][];
        for (int t = 0; t < T; t++) stack[t] = new double[cols];
        int col = 0;
        foreach (var (win, blocks) in _windows)
        {
            var wn = new double[win];
            for (int n = 0; n < win; n++) wn[n] = 0.5 - 0.5 * Math.Cos(tau * n / (win - 1));
            var dft = new Complex[blocks, win];
            for (int b = 0; b < blocks; b++)
            {
                // Bins are centred on the tone: with 5 blocks the offsets are -2..2, i.e. steps of
                // 1000/win Hz around the pitch.
                int off = b - blocks / 2;
                for (int n = 0; n < win; n++)
                    dft[b, n] = Complex.FromPolarCoordinates(wn[n], -tau * off * n / win);
            }
            int hw = win / 2;
            for (int t = 0; t < T; t++)
            {
                // Each window is centred on the row's first 1 ms sample; samples outside 0..nf-1
                // count as zero.
                int frameLo = t * hop - hw;
                for (int b = 0; b < blocks; b++)
                {
                    Complex sum = Complex.Zero;
                    for (int n = 0; n < win; n++)
                    {
                        int i = frameLo + n;
                        if (i >= 0 && i < nf) sum += z[i] * dft[b, n];
                    }
                    stack[t][col + b] = sum.Real * sum.Real + sum.Imaginary * sum.Imaginary;
                }
            }
            col += blocks;
        }
        // Each column is divided by its median over the whole clip, so features give level
        // relative to that column's typical level; the 1e-9 avoids dividing by zero on silence.
        var med = new double[cols];
        var col_t = new double[T];
        for (int cIdx = 0; cIdx < cols; cIdx++)
        {
            for (int t = 0; t < T; t++) col_t[t] = stack[t][cIdx];
            Array.Sort(col_t);
            double m = T == 0 ? 0 : T % 2 == 1 ? col_t[T / 2] : 0.5 * (col_t[T / 2 - 1] + col_t[T / 2]);
            med[cIdx] = m + 1e-9;
        }
        var atten = new float[T][];
        for (int t = 0; t < T; t++)
        {
            atten[t] = new float[cols];
            for (int cIdx = 0; cIdx < cols; cIdx++)
                atten[t][cIdx] = (float)Math.Log10(stack[t][cIdx] / med[cIdx] + 1e-3);
        }
        return atten;
    }
    /// <summary>
    /// Scales the tap count by rate/_rate so the kernel spans the same time at any input rate, e.g.
    /// 65 taps at a base of 8000 Hz become 129 at 16000 Hz. Both shapes are normalized to unit sum
    /// so a steady tone keeps its amplitude.
    /// </summary>
    private double[] FrontKernel(int rate)
    {
        double scale = (double)rate / _rate;
        // _front 1 selects a plain Hann averaging kernel; any other value selects a windowed-sinc
        // low-pass at _frontCut Hz.
        if (_front == 1)
        {
            int n = (int)Math.Round((_frontTaps - 1) * scale) + 1;
            var hann = new double[n];
            const double tau = 2 * Math.PI;
            for (int i = 0; i < n; i++) hann[i] = n == 1 ? 1 : 0.5 - 0.5 * Math.Cos(tau * i / (n - 1));
            double hs = hann.Sum();
            for (int i = 0; i < n; i++) hann[i] /= hs;
            return hann;
        }
        int m = (int)Math.Round((_frontTaps - 1) * scale) + 1;
        var h = new double[m];
        double mid = (m - 1) / 2.0;
        for (int i = 0; i < m; i++)
        {
            double ti = i - mid;
            double wt = 2.0 * _frontCut / rate * ti;
            double sinc = wt == 0 ? 1 : Math.Sin(Math.PI * wt) / (Math.PI * wt);
            const double tau = 2 * Math.PI;
            // Blackman window tapering the sinc.
            double win = 0.42 - 0.5 * Math.Cos(tau * i / (m - 1)) + 0.08 * Math.Cos(2 * tau * i / (m - 1));
            h[i] = sinc * win;
        }
        double s = h.Sum();
        for (int i = 0; i < m; i++) h[i] /= s;
        return h;
    }
    /// <summary>
    /// Resamples rows by linear interpolation so a quarter of a dot (1200/wpm ms per dot) spans
    /// _fpu rows at any speed. E.g. wpm 20 gives symMs 15; 100 rows at hop 5 cover 500 ms, and with
    /// _fpu 2 the output has round(66.67) = 67 rows. At least 8 rows are produced, and empty input
    /// gives 8 zero rows of a fixed width.
    /// </summary>
    public float[][] NormalizeSpeed(float[][] f, double wpm)
    {
        double symMs = 1200.0 / wpm / 4.0;
        var T = Math.Max(8, (int)Math.Round(f.Length * Math.Round(_hopMs) * _fpu / symMs, MidpointRounding.ToEven));
        int d = f.Length == 0 ? 26 : f[0].Length;
        var o = new float[T][];
        for (int tNorm = 0; tNorm < T; tNorm++)
        {
            o[tNorm] = new float[d];
            if (f.Length == 0) continue;
            // Endpoints map to endpoints: output row 0 reads input row 0 and row T-1 reads the
            // last input row.
            double pos = T == 1 ? 0 : (double)tNorm * (f.Length - 1) / (T - 1);
            int g = Math.Clamp((int)Math.Floor(pos), 0, f.Length - 1);
            int h = Math.Min(g + 1, f.Length - 1);
            double fr = pos - g;
            for (int k = 0; k < d; k++)
                o[tNorm][k] = (float)((1 - fr) * f[g][k] + fr * f[h][k]);
        }
        return o;
    }
     /// <summary>
     /// Runs the model on a [1, T, d] tensor named features and returns its first output as rows of
     /// per-token scores; Copy and SureWords read them as log-probabilities. The number of output
     /// rows comes from the model and need not equal T.
     /// </summary>
     public float[][] Letters(float[][] feats)
    {
        int T = feats.Length, d = T == 0 ? 26 : feats[0].Length;
        var flat = new float[T * d];
        for (int t0 = 0; t0 < T; t0++) Array.Copy(feats[t0], 0, flat, t0 * d, d);
        var tensor = new DenseTensor<float>(flat.AsMemory(), new[] { 1, T, d });
        using var result = _session.Run(new[] { NamedOnnxValue.CreateFromTensor("features", tensor) });
        var outT = result.First().AsTensor<float>();
        int steps = outT.Dimensions[1], cols = outT.Dimensions[2];
        var o = new float[steps][];
        for (int si = 0; si < steps; si++)
        {
            o[si] = new float[cols];
            for (int col = 0; col < cols; col++) o[si][col] = outT[0, si, col];
        }
        return o;
    }
    /// <summary>
    /// Q plus two capitals, with an optional question mark.
    /// </summary>
    private static readonly Regex QCode_ = new(@"^Q[A-Z]{2}\??$", RegexOptions.Compiled);
    private static readonly Regex Letters_ = new("^[A-Z]+$", RegexOptions.Compiled);
    /// <summary>
    /// Trims '.', ',' and '?' from both ends; a context entry wins outright, ham terms and Q-codes
    /// get the larger of Bonus and HamBonus, and words with non-letters or a single letter are
    /// neutral. Other words earn Bonus if listed or -Unk if not; e.g. 'QTH?' trims to 'QTH' and
    /// matches the Q-code pattern.
    /// </summary>
    public double WordScore(string w, IReadOnlyDictionary<string, double>? ctx = null)
    {
        w = w.Trim('.', ',', '?');
        if (w.Length == 0) return 0;
        if (ctx is not null && ctx.Count > 0 && ctx.TryGetValue(w, out double v)) return v;
        if (_ham.Contains(w) || QCode_.IsMatch(w)) return Math.Max(Bonus, HamBonus);
        if (!Letters_.IsMatch(w)) return 0;
        if (w.Length == 1) return 0; // a single letter is useless context
        return _words.Contains(w) ? Bonus : -Unk;
    }
    /// <summary>
    /// Greedy CTC read: takes the top token per frame, drops blanks and repeats of the previous
    /// frame's token, and splits words at the space token; e.g. frames A, A, blank, A read 'AA'. A
    /// word counts only if it has at least minLen chars and every char's starting probability, exp
    /// of its score, reached conf. Returns how often each counted word occurred.
    /// </summary>
    public Dictionary<string, int> SureWords(float[][] lp, double conf, int minLen, int from = 0, int to = -1)
    {
        if (to < 0) to = lp.Length;
        var counted = new Dictionary<string, int>(StringComparer.Ordinal);
        var word = new StringBuilder();
        double mn = 1.0;
        int prev = 0;
        for (int t = from; t < to; t++)
        {
            var frame = lp[t];
            int cur = 0;
            for (int i = 1; i < frame.Length; i++) if (frame[i] > frame[cur]) cur = i;
            if (cur != prev && cur != 0)
            {
                if (cur == 1) { Flush(word, mn, counted, conf, minLen); word.Clear(); mn = 1.0; }
                else { word.Append(_tokens[cur]); mn = Math.Min(mn, Math.Exp(frame[cur])); }
            }
            prev = cur;
        }
        // The last word has no trailing space, so it is flushed here.
        Flush(word, mn, counted, conf, minLen);
        return counted;
        static void Flush(StringBuilder b, double m, Dictionary<string, int> c, double conf, int minLen)
        {
            if (b.Length >= minLen && m >= conf)
            {
                var s = b.ToString();
                c[s] = c.GetValueOrDefault(s) + 1;
            }
        }
    }
    /// <summary>
    /// Gives each sure word at least CtxBonus, or its own score if higher; WordScore then returns
    /// these values directly during Copy.
    /// </summary>
    public Dictionary<string, double> Context(IEnumerable<string> sure)
    {
        var ctx = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var w in sure) ctx[w] = Math.Max(CtxBonus, WordScore(w));
        return ctx;
    }
    /// <summary>
    /// log(e^a + e^b), computed from the larger term for stability; when the smaller is at or below
    /// Neg the larger is returned unchanged, so Lse(Neg, Neg) is Neg.
    /// </summary>
    private static double Lse(double a, double b)
    {
        if (a < b) (a, b) = (b, a);
        return b <= Neg ? a : a + Math.Log(1 + Math.Exp(b - a));
    }
    /// <summary>
    /// CTC prefix beam search. Each prefix tracks the log-probability of ending in blank (Pb) or in
    /// a char (Pnb), plus Lm, the scores of the words it has closed. Prefixes are ranked by Lse(Pb,
    /// Pnb) + Lm, and only Beam survive each frame.
    /// </summary>
    public string Copy(float[][] lp, IReadOnlyDictionary<string, double>? ctx = null, int from = 0, int to = -1)
    {
        if (to < 0) to = lp.Length;
        var beam = new List<string> { "" };
        // The empty prefix starts with probability 1, ending in blank.
        var states = new Dictionary<string, Beamed>(StringComparer.Ordinal) { [""] = new Beamed(0.0, Neg, 0.0) };
        var cand = new List<int>(16);
        for (int t = from; t < to; t++)
        {
            var next = new Next();
            var frame = lp[t];
            // When the blank probability exceeds about 0.9995 the frame counts as pure blank:
            // every prefix moves its mass into Pb and the beam order stays as it is.
            if (frame[0] > -0.0005)
            {
                foreach (var s in states.Values)
                {
                    s.Pb = Lse(s.Pb, s.Pnb) + frame[0];
                    s.Pnb = Neg;
                }
                continue;
            }
            cand.Clear();
            // Only tokens scoring above Prune are extended, which bounds the work per frame.
            for (int i = 1; i < frame.Length; i++) if (frame[i] > Prune) cand.Add(i);
            next.Order = new List<string>(beam.Count * (cand.Count + 1));
            next.States = new Dictionary<string, Beamed>(StringComparer.Ordinal);
            foreach (var p in beam)
            {
                var s = states[p];
                double Ltot = Lse(s.Pb, s.Pnb);
                // Blank keeps the prefix and lands in Pb.
                next.Add(p, Ltot + frame[0], Neg, s.Lm);
                char r = p.Length > 0 ? p[p.Length - 1] : '\0';
                foreach (int i in cand)
                {
                    double a = frame[i];
                    char v = _tokens[i][0];
                    // Repeating the last char extends the prefix only after a blank; from Pnb it
                    // merges into the same char, which is how CTC keeps doubled letters apart.
                    if (p.Length > 0 && v == r && i != 1)
                    {
                        next.Add(p, Neg, s.Pnb + a, s.Lm);
                        next.Add(p + v, Neg, s.Pb + a, s.Lm);
                    }
                    else if (i == 1)
                    {
                        // Spaces never double: on an empty prefix or one ending in space, the
                        // space token only keeps the prefix.
                        if (p.Length == 0 || r == ' ') next.Add(p, Neg, Ltot + a, s.Lm);
                        else
                        {
                            // Closing a word adds its score once, when the space is appended; e.g.
                            // 'CQ DX' plus space adds WordScore("DX").
                            int we = p.LastIndexOf(' ') + 1;
                            double lwb = WordScore(p[we..], ctx);
                            next.Add(p + " ", Neg, Ltot + a, s.Lm + lwb);
                        }
                    }
                    else next.Add(p + v, Neg, Ltot + a, s.Lm);
                }
            }
            var (nb, ns) = next.Prune(Beam);
            beam = nb;
            states = ns;
        }

        // The unfinished last word is scored here before choosing; ties keep the earlier prefix in
        // beam order.
        string? best = null; double bestV = double.NegativeInfinity;
        foreach (var p in beam)
        {
            var s = states[p];
            int we = p.LastIndexOf(' ') + 1;
            double lwb = WordScore(p[we..], ctx);
            double v = Lse(s.Pb, s.Pnb) + s.Lm + lwb;
            if (best is null || v > bestV) { best = p; bestV = v; }
        }
        // Splitting with empty parts removed and rejoining collapses runs of spaces and drops
        // leading or trailing ones.
        return string.Join(' ', (best ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Replaces each char that is a prosign key with its configured text and passes others through.
    /// </summary>
    public string Show(string sym)
    {
        var sb = new StringBuilder(sym.Length + 8);
        foreach (char c in sym) sb.Append(_prosigns.TryGetValue(c, out var s) ? s : c.ToString());
        return sb.ToString();
    }
    /// <summary>
    /// Per-prefix state: log-probabilities of ending in blank or in a char, and the word-score
    /// total.
    /// </summary>
    private sealed class Beamed { public double Pb, Pnb, Lm; public Beamed(double pb, double pnb, double lm) { Pb = pb; Pnb = pnb; Lm = lm; } }
    /// <summary>
    /// Collects the next frame's prefixes; Order keeps first-insertion order so ranking ties are
    /// deterministic.
    /// </summary>
    private sealed class Next { public Dictionary<string, Beamed>? States; public List<string>? Order;
        /// <summary>
        /// A repeated Add merges probability mass with Lse but keeps the first Lm; Lm depends only
        /// on the prefix text, so every path to a prefix carries the same value.
        /// </summary>
        internal void Add(string p, double pb, double pnb, double lm) { if (!States!.TryGetValue(p, out var s)) { States[p] = new Beamed(pb, pnb, lm); Order!.Add(p); } else { s.Pb = Lse(s.Pb, pb); s.Pnb = Lse(s.Pnb, pnb); } }
        /// <summary>
        /// Ranks by total log-probability plus Lm, breaks ties by insertion order, and returns the
        /// top beam prefixes with their states.
        /// </summary>
        internal (List<string>, Dictionary<string, Beamed>) Prune(int beam) { var rows = Order!.Select((k, i) => (k, i, v: Lse(States![k].Pb, States![k].Pnb) + States![k].Lm)).OrderByDescending(e => e.v).ThenBy(e => e.i).Take(beam).ToList(); return (rows.Select(e => e.k).ToList(), rows.ToDictionary(e => e.k, e => States![e.k], StringComparer.Ordinal)); }
    }
    /// <summary>
    /// One-shot decode of a clip; the context map comes from a greedy pass only when CtxBonus is
    /// positive, and prosigns are expanded last.
    /// </summary>
    public string Read(ReadOnlySpan<short> pcm, int rate, double pitch, double wpm)
    {
        var lp = Letters(NormalizeSpeed(Features(pcm, rate, pitch), wpm));
        var ctx = CtxBonus > 0 ? Context(SureWords(lp, CtxConf, CtxMinLen).Keys) : null;
        return Show(Copy(lp, ctx));
    }
    /// <summary>
    /// Streaming counterpart of Features for windows that slide forward in steps of Align samples.
    /// Rows whose whole input lay inside an earlier window are cached and reused, so only the new
    /// tail is filtered and transformed; median normalization is redone over each whole window.
    /// </summary>
    internal sealed class FeatStream
    {
        private readonly int _step, _hop, _taps, _c, _cols, _maxWin;
        private readonly double[] _k;
        /// <summary>
        /// Per window, Hann-weighted cos and sin tables laid out as b*win+n, matching the bins of
        /// CwRed.Features.
        /// </summary>
        private readonly (int win, int blocks, double[] dw, double[] ds)[] _dft;
        /// <summary>
        /// _frames[u] holds the power row for absolute frame _t0 + u.
        /// </summary>
        private readonly List<double[]> _frames = new();
        private long _t0;
        private double _pitch = double.NaN;
        private readonly int _rate;
        /// <summary>
        /// Input samples per feature row (step times hop); window starts must be multiples of it so
        /// cached rows line up.
        /// </summary>
        public int Align { get; }
        public FeatStream(CwRed net, int rate)
        {
            if (rate % 1000 != 0) throw new ArgumentException("rate must be a multiple of 1 kHz", nameof(rate));
            _rate = rate; _step = rate / 1000;
            _hop = (int)Math.Round(net._hopMs);
            Align = _step * _hop;
            _k = net.FrontKernel(rate);
            _taps = _k.Length; _c = (_taps - 1) / 2;
            _cols = net._windows.Sum(w => w.blocks);
            _maxWin = net._windows.Max(w => w.win);
            const double tau = 2 * Math.PI;
            _dft = net._windows.Select(w =>
            {
                var dw = new double[w.blocks * w.win];
                var ds = new double[w.blocks * w.win];
                for (int b = 0; b < w.blocks; b++)
                {
                    int off = b - w.blocks / 2;
                    for (int n = 0; n < w.win; n++)
                    {
                        double wn = 0.5 - 0.5 * Math.Cos(tau * n / (w.win - 1));
                        double a = -tau * off * n / w.win;
                        dw[b * w.win + n] = wn * Math.Cos(a);
                        ds[b * w.win + n] = wn * Math.Sin(a);
                    }
                }
                return (w.win, w.blocks, dw, ds);
            }).ToArray();
        }
        public float[][] Features(ReadOnlySpan<short> win, long winStart, double pitch)
        {
            if (winStart % Align != 0) throw new ArgumentException("the window must start on a frame", nameof(winStart));
            // A pitch change above 0.01 Hz drops all cached rows, since they were mixed at the old
            // pitch; the first call also lands here because _pitch starts as NaN.
            if (double.IsNaN(_pitch) || Math.Abs(pitch - _pitch) > 0.01) { _frames.Clear(); _pitch = pitch; }
            int nf = (win.Length + _step - 1) / _step;
            int T = (nf + _hop - 1) / _hop;
            long t0 = winStart / Align;
            // The cache survives only if the window starts inside it or just after it. E.g. cached
            // frames 10..29 and a window starting at frame 15 drop 10..14 and reuse 15..29.
            if (_frames.Count > 0 && (t0 < _t0 || t0 > _t0 + _frames.Count)) _frames.Clear();
            if (_frames.Count == 0) _t0 = t0;
            if (t0 > _t0) { _frames.RemoveRange(0, (int)(t0 - _t0)); _t0 = t0; }
            // Reuse is from the front only: row u of this window is absolute frame t0 + u.
            int copied = Math.Min(_frames.Count, T);
            var stack = new double[T][];
            for (int u = 0; u < copied; u++) stack[u] = _frames[u];
            if (copied < T)
            {
                // Filtering starts maxWin/2 ms before the first new row's centre so the widest DFT
                // window has all its samples.
                int spanLo = Math.Max(0, copied * _hop - _maxWin / 2);
                var mix = Mix(win, spanLo, nf);
                for (int t = copied; t < T; t++)
                {
                    var fr = Power(mix, spanLo, nf, t);
                    stack[t] = fr;
                    // A row is cached only if it extends the cache contiguously and the last input
                    // sample it depends on (widest window half plus the filter's right half) lies
                    // inside this window, so later audio cannot change it.
                    long frameEnd = ((long)t * _hop + _maxWin / 2) * _step + (_taps - 1 - _c);
                    if (t == _frames.Count && frameEnd < win.Length) _frames.Add(fr);
                }
            }
            var med = new double[_cols];
            var col = new double[T];
            for (int cIdx = 0; cIdx < _cols; cIdx++)
            {
                for (int t = 0; t < T; t++) col[t] = stack[t][cIdx];
                Array.Sort(col);
                // Median over this window's rows, reused ones included.
                med[cIdx] = (T == 0 ? 0 : T % 2 == 1 ? col[T / 2] : 0.5 * (col[T / 2 - 1] + col[T / 2])) + 1e-9;
            }
            var o = new float[T][];
            for (int t = 0; t < T; t++)
            {
                o[t] = new float[_cols];
                for (int cIdx = 0; cIdx < _cols; cIdx++)
                    o[t][cIdx] = (float)Math.Log10(stack[t][cIdx] / med[cIdx] + 1e-3);
            }
            return o;
        }
        /// <summary>
        /// Mixes and filters only 1 ms indices oLo..m-1; reading starts c samples earlier so the
        /// first output has its left taps.
        /// </summary>
        private (double[] re, double[] im) Mix(ReadOnlySpan<short> x, int oLo, int m)
        {
            double w = -2 * Math.PI * _pitch / _rate;
            int lo = Math.Max(0, oLo * _step - _c), hi = x.Length - 1, ln = hi - lo + 1;
            var cs = new double[Math.Max(0, ln)];
            var sn = new double[Math.Max(0, ln)];
            for (int i = lo; i <= hi; i++)
            {
                // Phase is measured from the window start, not the stream start; a constant phase
                // factor per window leaves the power computed in Power unchanged.
                double v = x[i] / 32768.0, a = w * i;
                cs[i - lo] = v * Math.Cos(a); sn[i - lo] = v * Math.Sin(a);
            }
            var re = new double[m - oLo];
            var im = new double[m - oLo];
            for (int n = oLo; n < m; n++)
            {
                int ci = n * _step;
                double r = 0, q = 0;
                int i0 = Math.Max(lo, ci - _c), i1 = Math.Min(hi, ci + (_taps - 1 - _c));
                for (int i = i0; i <= i1; i++)
                {
                    double kf = _k[ci - i + _c];
                    r += cs[i - lo] * kf; q += sn[i - lo] * kf;
                }
                re[n - oLo] = r; im[n - oLo] = q;
            }
            return (re, im);
        }
        /// <summary>
        /// One row of bin powers for frame t from Mix output stored relative to oLo; indices
        /// outside 0..m-1 add nothing, as in Features.
        /// </summary>
        private double[] Power((double[] re, double[] im) z, int oLo, int m, int t)
        {
            var o = new double[_cols];
            int col = 0;
            foreach (var d in _dft)
            {
                int hw = d.win / 2;
                int s0 = t * _hop - hw;
                for (int b = 0; b < d.blocks; b++)
                {
                    double sr = 0, si = 0;
                    int db = b * d.win;
                    for (int n = 0; n < d.win; n++)
                    {
                        int i = s0 + n;
                        if (i < 0 || i >= m) continue;
                        // With spanLo chosen as in Features, in-range indices never fall below
                        // oLo; the zero branch only guards the array index.
                        int k = i >= oLo ? i - oLo : 0;
                        double zr = i >= oLo ? z.re[k] : 0, zi = i >= oLo ? z.im[k] : 0;
                        double dr = d.dw[db + n], dq = d.ds[db + n];
                        // Complex product of the sample and the window-weighted twiddle.
                        sr += zr * dr - zi * dq;
                        si += zr * dq + zi * dr;
                    }
                    o[col + b] = sr * sr + si * si;
                }
                col += d.blocks;
            }
            return o;
        }
    }

    /// <summary>
    /// Formats with at most three decimals in invariant culture, e.g. 1.23456 gives "1.235" and 2.0
    /// gives "2".
    /// </summary>
    public static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
