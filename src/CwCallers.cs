using System.Diagnostics;

namespace Hcc.Module.Cw;

/// <summary>Finds CW callers across the receiver passband: one decoding lane per keyed tone,
/// every call a lane decodes kept with what the caller was doing when they sent it.</summary>
internal sealed class CwCallers : IDisposable
{
    public const int WindowMs = 8000;
    public const int EveryMs = 4000;
    public const int MaxLanes = 4;
    public const int MinSnr = 6;
    public const int MarkerHz = 40;
    public const int KeepMs = 120000;
    public const int MaxShown = 8;
    private const double MinConf = 0.6;
    private const int MinLetters = 6;
    /// <summary>A tone within this of a shown caller belongs to that caller.</summary>
    public const int SameToneHz = 30;
    private readonly CwRed _net;
    private readonly int _rate;
    private readonly Func<double> _marker;
    private readonly Func<string> _myCall;
    private readonly Func<CwScp?> _scp;                 //Asked per pass, so a reloaded database is used at once.
    private readonly int _maxShown;
    private readonly long _keepMs;
    private readonly short[] _ring;
    private int _head, _filled;
    private long _total;
    /// <summary>The decode thread's own passes, for the pass rate and its cost.</summary>
    internal long Passes, NetPasses, PassTicks, ScanTicks, FeatTicks, NetTicks, CopyTicks;
    private readonly int _align;                        //The frame hop, from the model itself.
    private readonly Thread? _thread;
    private volatile bool _stop;
    private readonly object _gate = new();
    private readonly List<Lane> _lanes = [];
    public const int ScanHiHz = 3200;
    private readonly Dictionary<string, CwCaller> _calls = new(StringComparer.Ordinal);
    private const int Fft = 512, HopMs = 20;
    public const int NetRate = 8000;
    private const int Taps = 121;
    private const double CutHz = 3300;                      //Just above the passband's ceiling, below the image the conversion would bring in.
    private const double LoHz = 300;
    private const double HiHz = 3200;
    private static readonly double[] Speeds = [16, 23, 31, 40];
    private static readonly Dictionary<int, double[]> Kernels = [];
    private static readonly double[] _hann =
        [.. Enumerable.Range(0, Fft).Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (Fft - 1)))];

    public CwCallers(CwRed net, int rate, Func<double> marker, Func<string> myCall, bool thread = true,
                     Func<CwScp?>? scp = null, int maxShown = MaxShown, long keepMs = KeepMs)
    {
        _net = net;
        _rate = rate;
        _marker = marker;
        _myCall = myCall;
        _scp = scp ?? (() => null);
        _maxShown = maxShown;
        _keepMs = keepMs;
        _ring = new short[rate * WindowMs / 1000];
        _align = new CwRed.FeatStream(net, rate).Align;     //One frame per hop past the analysis window, or the time axis lies.
        if (!thread) return;                    //Tests drive Beat directly.
        _thread = new(Loop) { IsBackground = true, Name = "HCC CW CALLERS", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    public void Push(ReadOnlySpan<short> pcm)
    {
        lock (_gate)
        {
            foreach (var v in pcm)              //The ring is 8 s; at 48 kHz a block can be most of it already.
            {
                _ring[_head] = v;
                _head = (_head + 1) % _ring.Length;
            }
            // The fill count stops at the ring's length while the total keeps counting. Beat uses
            // both to find the stream position.
            _filled = Math.Min(_ring.Length, _filled + pcm.Length);
            _total += pcm.Length;
        }
    }

    /// <summary>Forgets the buffered audio: what keyed before is not signal.</summary>
    public void Skip()
    {
        // Only the fill count is reset. Old samples stay in the ring but are never read, since a
        // pass copies back only as far as the fill count.
        lock (_gate)
            _filled = 0;
    }

    /// <summary>Forgets the buffered audio, the lanes and the calls.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _filled = 0;
            _lanes.Clear();
            _calls.Clear();
        }
    }

    /// <summary>The callers worth showing: recent, best first, one per signal -
    /// the same call from two lanes collapses.</summary>
    public IReadOnlyList<CwCaller> List
    {
        get
        {
            var now = Environment.TickCount64;
            CwCaller[] recent;
            lock (_gate)
                recent = [.. _calls.Values.Where(c => now - c.At <= _keepMs)];
            var shown = new List<CwCaller>();
            // The best reading per tone wins: sure first, then known, then evidence, then recency.
            // Any later reading within SameToneHz of a kept one is dropped.
            foreach (var c in recent.OrderByDescending(c => c.Sure).ThenByDescending(c => c.Known == true)
                                    .ThenByDescending(c => c.Passes + c.Seen).ThenByDescending(c => c.At))
                if (!shown.Any(o => Math.Abs(o.Hz - c.Hz) <= SameToneHz))
                    shown.Add(c);       //Recency last: the call a signal earned second is still its call.
            // The survivors are shown newest first, capped at the shown count.
            return [.. shown.OrderByDescending(c => c.At).Take(_maxShown)];
        }
    }

    private void Loop()
    {
        while (!_stop)
        {
            // Sleeping in 100 ms steps lets Dispose stop the thread within about 0.1 s instead of
            // a full interval.
            for (var waited = 0; waited < EveryMs && !_stop; waited += 100)
                Thread.Sleep(100);
            if (_stop) return;
            try
            {
                Beat();
            }
            catch
            {
                //A failed pass waits for the next one.
            }
        }
    }

    /// <summary>One discovery pass over the buffered window.</summary>
    internal void Beat()
    {
        short[] win;
        long tail;                                      //Stream position of win's first sample.
        lock (_gate)
        {
            // A pass waits for at least half the ring, 4 s, so a fresh start or a Skip decodes
            // nothing shorter.
            if (_filled < _ring.Length / 2) return;
            // Round the window's start up to a multiple of the model's hop. Example: hop 160, 1000
            // samples before the window starts, so pad is 120 and the window begins at sample
            // 1120.
            var pad = (int)((_align - ((_total - _filled) % _align)) % _align);
            var use = _filled - pad;                    //A whole number of hops from the stream's start.
            tail = _total - use;
            win = new short[use];
            var start = (_head - use + _ring.Length) % _ring.Length;
            for (var i = 0; i < use; i++) win[i] = _ring[(start + i) % _ring.Length];
        }
        var sw = Stopwatch.GetTimestamp();
        var (audio, r) = Decimate(win, _rate);
        var pitch = _marker();
        var sw2 = Stopwatch.GetTimestamp();
        var tones = KeyedTones(audio, r);               //The FFT scan, once per window - not once per lane per trial.
        Interlocked.Add(ref ScanTicks, Stopwatch.GetTimestamp() - sw2);
        var picked = tones.Where(t => t.Snr >= MinSnr && Math.Abs(t.Hz - pitch) > MarkerHz)
                          .OrderByDescending(t => t.Snr).Take(MaxLanes).ToArray();
        var now = Environment.TickCount64;
        var my = (_myCall() ?? "").Trim().ToUpperInvariant();
        var pass = new List<(CwTone Tone, Lane Lane, string Text)>();
        foreach (var tone in picked)
        {
            Lane lane;
            lock (_gate)
            {
                // A tone within 25 Hz of a lane continues that lane, so its speed and feature
                // state carry over between passes.
                lane = _lanes.FirstOrDefault(l => Math.Abs(l.Hz - tone.Hz) <= 25);
                if (lane == null) { lane = new() { Hz = tone.Hz, Pitch = tone.Hz }; }
                if (!_lanes.Contains(lane)) _lanes.Add(lane);
                // Small drift leaves Pitch alone so the feature stream keeps one pitch. Only a
                // move of more than 8 Hz retunes it.
                if (Math.Abs(lane.Pitch - tone.Hz) > 8) lane.Pitch = tone.Hz;
                lane.Hz = tone.Hz;
                lane.At = now;
            }
            var sw3 = Stopwatch.GetTimestamp();
            lane.Feats ??= new(_net, _rate);
            var feats = lane.Feats.Features(win, tail, lane.Pitch);
            Interlocked.Add(ref FeatTicks, Stopwatch.GetTimestamp() - sw3);
            float[][]? best = null;
            double bestSure = 0, bestSpeed = 0;
            var sw4 = Stopwatch.GetTimestamp();
            // At a known speed, every third pass also tries 0.8 and 1.25 times that speed so a
            // change of speed is followed. Until a speed is known, each pass tries the next two
            // grid speeds.
            IEnumerable<double> speeds = lane.Wpm > 0
                ? lane.N++ % 3 == 2 ? [lane.Wpm, lane.Wpm * 0.8, lane.Wpm * 1.25] : [lane.Wpm]
                : [Speeds[lane.Grid++ % Speeds.Length], Speeds[lane.Grid++ % Speeds.Length]];
            foreach (var speed in speeds)
            {
                var probs = _net.Letters(_net.NormalizeSpeed(feats, speed));
                Interlocked.Increment(ref NetPasses);
                var (sure, letters) = CwRedLive.Sure(probs);
                if (letters < MinLetters || sure < MinConf) continue;
                // The lane's current speed wins unless another beats it by more than 0.03. Any
                // other speed must beat the best so far by 0.03.
                if (best != null && sure <= bestSure + (speed == lane.Wpm ? -.03 : .03)) continue;
                (best, bestSure, bestSpeed) = (probs, sure, speed);
            }
            Interlocked.Add(ref NetTicks, Stopwatch.GetTimestamp() - sw4);
            if (best == null) continue;
            lane.Wpm = bestSpeed;
            var sw5 = Stopwatch.GetTimestamp();
            pass.Add((tone, lane, _net.Show(_net.Copy(best))));
            Interlocked.Add(ref CopyTicks, Stopwatch.GetTimestamp() - sw5);
        }
        // Calls are noted only after every lane has decoded, so one pass's notes all share one
        // `now`.
        foreach (var (tone, lane, text) in pass)
            Note((int)Math.Round(lane.Hz), (int)Math.Round(lane.Wpm), tone.Snr, text, my, now);
        lock (_gate)
        {
            // Lanes and calls idle longer than the keep time are dropped, so a caller who returns
            // starts fresh.
            _lanes.RemoveAll(l => now - l.At > _keepMs);
            foreach (var call in _calls.Where(kv => now - kv.Value.At > _keepMs).Select(kv => kv.Key).ToArray())
                _calls.Remove(call);
        }
        Interlocked.Increment(ref Passes);
        Interlocked.Add(ref PassTicks, Stopwatch.GetTimestamp() - sw);
    }

    /// <summary>One pass of the net into the caller list. Split out of
    /// <c>Beat</c> so the promotion rule can be driven from a transcript
    /// without a radio behind the lanes.</summary>
    internal void Note(int hz, int wpm, int snr, string text, string my, long now)
    {
        var scp = _scp();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var pass = new Dictionary<string, (int Seen, bool AfterDe, bool ToMe, bool Cq)>(StringComparer.Ordinal);
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            if (w == my || !CwCalls.IsCall(w)) continue;
            pass.TryGetValue(w, out var x);
            pass[w] = (x.Seen + 1,
                       x.AfterDe || (i > 0 && words[i - 1] == "DE"),
                       x.ToMe || (my.Length > 0 && Array.IndexOf(words, my, Math.Max(0, i - 3), Math.Min(i, 3)) >= 0),
                       x.Cq || words[Math.Max(0, i - 3)..i].Any(p => p is "CQ" or "TEST"));
        }
        var shown = string.Join(' ', words.TakeLast(8));
        // Near is asked only for calls the database says it does not know. A null database leaves
        // both Known and Near null.
        var known = pass.Keys.ToDictionary(k => k, k => (Known: scp?.Known(k), Near: scp?.Known(k) == false ? scp.Near(k) : null), StringComparer.Ordinal);
        lock (_gate)
        {
            foreach (var (heard, x) in pass)
            {
                var call = heard;
                var (knows, flipped) = known[heard];
                // An unknown reading whose near call is already held on this tone is taken as that
                // call. The reading's own entry on the tone is withdrawn.
                if (flipped != null && _calls.TryGetValue(flipped, out var f) && Math.Abs(f.Hz - hz) <= SameToneHz)
                {
                    if (_calls.TryGetValue(heard, out var withdrawn) && Math.Abs(withdrawn.Hz - hz) <= SameToneHz) _calls.Remove(heard);
                    (call, knows, flipped) = (flipped, true, null);
                }
                _calls.TryGetValue(call, out var was);
                // Seen keeps the highest count from a single pass, not a running total. Passes
                // counts every pass that produced the call.
                var seen = Math.Max(was?.Seen ?? 0, x.Seen);
                var passes = (was?.Passes ?? 0) + 1;
                if (knows == true)
                {
                    //A call the database knows takes over the passes of the readings that resemble it.
                    foreach (var b in _calls.Values.Where(b => b.Like == call && Math.Abs(b.Hz - hz) <= SameToneHz).ToArray())
                    {
                        passes += b.Passes;
                        _calls.Remove(b.Call);
                    }
                }
                //A call the database does not know needs more passes before it counts.
                var sure = knows == false
                    ? seen >= 3 || passes >= 3 || x.AfterDe && (seen >= 2 || passes >= 2)
                    : seen >= 2 || passes >= 2 || x.AfterDe;
                // Sure, ToMe and Cq stay set once any pass has set them.
                _calls[call] = new(hz, call, seen, sure || (was?.Sure ?? false), x.ToMe || (was?.ToMe ?? false),
                                   wpm, snr, shown, now, passes, knows, flipped, x.Cq || (was?.Cq ?? false));
            }
        }
    }

    internal static (double[], int) Decimate(short[] pcm, int rate)
    {
        // Rates that are not a whole multiple of 8 kHz, and 8 kHz itself, pass through unfiltered
        // and keep their own rate.
        if (rate % NetRate != 0 || rate == NetRate)
            return ([.. pcm.Select(v => v / 32768.0)], rate);
        var every = rate / NetRate;
        double[] h;
        // Kernels are built once per rate and shared across instances, so building one is locked.
        lock (Kernels)
            if (!Kernels.TryGetValue(rate, out h!))
            {
                h = new double[Taps];
                // The cutoff is a fraction of the input rate. Example: 3300 / 48000 is about
                // 0.069.
                var fc = CutHz / rate;
                double sum = 0;
                for (var i = 0; i < Taps; i++)
                {
                    var k = i - (Taps - 1) / 2.0;
                    var sinc = k == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * k) / (Math.PI * k);
                    var win = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (Taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (Taps - 1));
                    h[i] = sinc * win;          //Blackman window.
                    sum += h[i];
                }
                for (var i = 0; i < Taps; i++) h[i] /= sum;     //Unity gain at DC.
                Kernels[rate] = h;
            }
        // Trailing samples that do not fill a whole step are dropped.
        var outLen = pcm.Length / every;
        var y = new double[outLen];
        var c = (Taps - 1) / 2;
        for (var i = 0; i < outLen; i++)        //Full convolution, output decimated: one output in six at 48 kHz.
        {
            var pos = i * every;
            double acc = 0;
            for (var t = 0; t < Taps; t++)
            {
                var k = pos + t - c;            //Zero outside the window.
                if ((uint)k < (uint)pcm.Length) acc += h[t] * pcm[k];
            }
            y[i] = acc / 32768;
        }
        return (y, NetRate);
    }

    /// <summary>Tones that key: local maxima a little above the window's noise floor.</summary>
    internal static List<CwTone> KeyedTones(double[] win, int rate)
    {
        var hop = rate * HopMs / 1000;
        // Example: at 8 kHz the hop is 160 samples, so an 8 s window gives (64000 - 512) / 160 + 1
        // = 397 frames.
        var frames = (win.Length - Fft) / hop + 1;
        var tones = new List<CwTone>();
        // With fewer than 20 frames the percentiles mean little, so no tones are reported.
        if (frames < 20) return tones;
        // Example: at 8 kHz a bin is 15.625 Hz. Bin 19 is the lowest and bin 204 the highest,
        // which makes 186 bins.
        var loBin = (int)(LoHz * Fft / rate);
        var hiBin = (int)(HiHz * Fft / rate) - loBin + 1;
        var pw = new float[hiBin][];
        for (var b = 0; b < hiBin; b++) pw[b] = new float[frames];
        var re = new double[Fft];
        var im = new double[Fft];
        for (var f = 0; f < frames; f++)
        {
            var off = f * hop;
            for (var i = 0; i < Fft; i++) { re[i] = win[off + i] * _hann[i]; im[i] = 0; }
            Transform(re, im);
            for (var b = 0; b < hiBin; b++)
            {
                var k = loBin + b;
                pw[b][f] = (float)(re[k] * re[k] + im[k] * im[k]);
            }
        }
        var peak = new double[hiBin];
        var floor = new double[hiBin];
        for (var b = 0; b < hiBin; b++)
        {
            // Sorting each bin's frames in place gives the percentiles below. The time order is
            // not needed after this.
            Array.Sort(pw[b]);
            peak[b] = pw[b][(int)(frames * 0.9)];       //90th percentile: keying duty well above 10%.
            floor[b] = pw[b][(int)(frames * 0.2)];      //20th: the noise a CW tone can stand against.
        }
        // The median bin peak stands for the wideband level. A tone must be 6 dB over both it and
        // its own floor.
        var wide = peak.Order().ElementAt(hiBin / 2);
        for (var b = 1; b < hiBin - 1; b++)
        {
            var v = peak[b];
            if (v < peak[b - 1] || v < peak[b + 1]) continue;
            if (v < wide * 4 || v < floor[b] * 4) continue;
            var l = Math.Log(peak[b - 1] + 1e-9);
            var r = Math.Log(v + 1e-9);
            var q = Math.Log(peak[b + 1] + 1e-9);
            var den = l - 2 * r + q;                    //Parabola through the peak and its log neighbours.
            // The offset is clamped to half a bin so a flat or odd top cannot move the tone
            // outside its bin.
            var off = Math.Abs(den) < 1e-12 ? 0 : Math.Clamp(0.5 * (l - q) / den, -0.5, 0.5);
            var hz = (int)Math.Round((loBin + b + off) * rate / (double)Fft);
            // SNR is in dB over the wideband level, held to 0 to 60.
            var snr = (int)Math.Clamp(Math.Round(10 * Math.Log10(v / Math.Max(wide, 1e-9))), 0, 60);
            //Peaks closer than 50 Hz are one tone: the stronger reading stands.
            if (tones.Count > 0)
                if (hz - tones[^1].Hz < 50)
                {
                    if (snr > tones[^1].Snr) tones[^1] = new(hz, snr);
                    continue;
                }
            tones.Add(new(hz, snr));
        }
        return tones;
    }

    /// <summary>
    /// An in-place radix-2 FFT. The length must be a power of two, as Fft is.
    /// </summary>
    internal static void Transform(double[] re, double[] im)
    {
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)              //Bit-reversal.
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var ang = -2 * Math.PI / len;
            var cos = Math.Cos(ang);
            var sin = Math.Sin(ang);
            for (var i = 0; i < n; i += len)
            {
                double wr = 1, wi = 0;                  //Recurrence twiddles, restarted each block.
                for (var p = 0; p < len / 2; p++)
                {
                    var er = re[i + p];
                    var ei = im[i + p];
                    var or = re[i + p + len / 2] * wr - im[i + p + len / 2] * wi;
                    var oi = re[i + p + len / 2] * wi + im[i + p + len / 2] * wr;
                    re[i + p] = er + or;
                    im[i + p] = ei + oi;
                    re[i + p + len / 2] = er - or;
                    im[i + p + len / 2] = ei - oi;
                    var t = wr * cos - wi * sin;
                    wi = wr * sin + wi * cos;
                    wr = t;
                }
            }
        }
    }

    public void Dispose()
    {
        _stop = true;
        // The thread is a background thread, so if it does not stop within 2 s it does not hold
        // the process open.
        _thread?.Join(2000);
    }

    /// <summary>One decoding lane: a keyed tone somewhere in the receiver passband.</summary>
    private sealed class Lane
    {
        public double Hz;                   //The tone last tracked.
        public double Wpm;                  //The sender's speed once a pass has read it; zero until then.
        public double Pitch;                //Where features are taken; moves only when the tone drifts past 8 Hz.
        public CwRed.FeatStream? Feats;
        public int N;                       //Passes at a known speed: every third also tries its neighbours.
        public int Grid;                    //The next speeds to try while the speed is unknown.
        public long At;                     //Last pass that held the tone, for expiry.
    }
}

/// <summary>One call a caller decoded, with what they were doing when they did.</summary>
/// <param name="Call">The decoded text.</param>
/// <param name="Score">The passes that showed it.</param>
/// <param name="Seen">Passes it cleared the bar in.</param>
/// <param name="AfterDe">The call sat after DE, so it signed its own copy.</param>
/// <param name="ToMe">They were calling the operator.</param>
/// <param name="Spotted">A database, or the roster, knows the call.</param>
/// <param name="Guessed">Held by neighbouring letters.</param>
public sealed record CwCallCandidate(string Call, int Score, int Seen, bool AfterDe, bool ToMe, bool Spotted, bool Guessed);
