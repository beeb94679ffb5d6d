using System.Diagnostics;
using HamCommandCenter.Modules;

namespace Hcc.Module.Cw;

/// Stations heard across a whole passband. One 8 s IQ window, one FFT, then per peak one
/// channel, one net pass and one copy.
internal sealed class CwBand : IIqSink, IDisposable
{
    /// <summary>
    /// The ring holds this many milliseconds of interleaved IQ; a pass needs at least half of it
    /// filled.
    /// </summary>
    public const int WindowMs = 8000;
    public const int EveryMs = 4000;
    public const int MaxLanes = 12;
    public const int MinSnr = 6;
    static readonly double[] Speeds = [16, 23, 31, 40]; // fallback speed grid
    public const int ChannelHz = 900;               // half-width of a channel around a peak
    public const int ToneHz = 1000;                 // the net's receiver pitch, so lanes agree
    public const int OutRate = 6000;                // = the net's rate, so centre 1000 IS ToneHz
    /// <summary>
    /// Lanes and listed callers not heard for this long are dropped.
    /// </summary>
    public const int KeepMs = 600000;       // ten minutes

    public const int MaxShown = 40;

    private const int DcHz = 250;   // around 0 Hz the FFT is the carrier
    private const int ScanBinHz = 24;
    private const int ScanHopMs = 40;
    private const double MinConf = 0.6;
    private const int MinLetters = 6;

    private readonly object _gate = new();
    private readonly CwRed _net;
    private readonly Func<string> _myCall;
    private readonly Func<IIqFeed?> _feed;
    private readonly CwCallers _book;

    private float[] _ring = [];
    private int _head, _filled, _rate, _usable;
    private long _center;
    private string _source = "";
    private readonly Dictionary<long, Lane> _lanes = new();
    private double[] _re = [], _im = [];
    private volatile bool _skip;
    private IDisposable? _request;
    private readonly string _owner;
    public IReadOnlyList<CwCaller> List => _book.List.OrderBy(c => c.Hz).ToArray();
    public bool On => _request is not null && (_feed()?.Available ?? false);
    public string Source { get { lock (_gate) return _source; } }
    public long CenterHz { get { lock (_gate) return _center; } }
    public int UsableHz { get { lock (_gate) return _usable; } }

    public CwBand(CwRed net, Func<string> myCall, Func<IIqFeed?> feed,
        Func<CwScp>? scp = null, bool thread = true, string owner = "cw")
    {
        _owner = owner;
        _net = net;
        _myCall = myCall;
        _feed = feed;
        _book = new CwCallers(net, WindowMs, () => 0, myCall, thread: false, scp, MaxShown, KeepMs);
        if (!thread) return;
        _thread = new Thread(Loop) { IsBackground = true, Name = "HCC CW BAND", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    internal void Ensure()
    {
        var feed = _feed();
        if (_request is not null || feed is null || !feed.Available) return;
        try { _request = feed.Request(_owner, this); } catch { } // named by the caller, so it stops with them
    }

    public void Skip() { _skip = true; lock (_gate) _filled = 0; }
    public void Resume() => _skip = false;
    public void Clear() { lock (_gate) { _filled = 0; _lanes.Clear(); } _book.Clear(); }

    public void OnIq(in IqHeader h, ReadOnlySpan<float> iq)
    {
        if (_skip || h.SampleRate <= 0) return;
        lock (_gate)
        {
            // Two floats per complex sample, so 48 kHz gives 768000 floats.
            int cap = h.SampleRate * WindowMs / 1000 * 2;
            // A gap or any change of rate, centre or ring size restarts the window, so old and new
            // samples never share one FFT.
            if (h.Gap || h.SampleRate != _rate || h.CenterHz != _center || _ring.Length != cap)
            {
                if (_ring.Length != cap) _ring = new float[cap];
                _rate = h.SampleRate; _center = h.CenterHz; _usable = h.UsableHz; _head = 0; _filled = 0;
            }
            _source = h.Source ?? "";
            // A block longer than the ring keeps only its newest samples, so the two copies below
            // never overrun.
            var seg = iq.Length > _ring.Length ? iq[(iq.Length - _ring.Length)..] : iq;
            int first = Math.Min(seg.Length, _ring.Length - _head);
            seg[..first].CopyTo(_ring.AsSpan(_head));
            seg[first..].CopyTo(_ring);
            _head = (_head + seg.Length) % _ring.Length;
            _filled = Math.Min(_ring.Length, _filled + seg.Length);
            Blocks++;
        }
    }

    internal long Passes, Blocks, PassTicks, ScanTicks, FftTicks, ChanTicks, FeatTicks, NetTicks, CopyTicks;
    internal int LastTones;
    private readonly Thread? _thread;
    private volatile bool _stop;

    private void Loop()
    {
        int wait = EveryMs;
        while (!_stop)
        {
            for (int waited = 0; waited < wait && !_stop; waited += 100) Thread.Sleep(100);
            if (_stop) return;
            long t0 = Environment.TickCount64;
            try { Ensure(); Beat(); } catch { }
            // The next wait is three times the pass's own cost, held between EveryMs and 8 s, so a
            // slow pass backs off instead of saturating a core.
            wait = (int)Math.Clamp(3 * (Environment.TickCount64 - t0), EveryMs, 8000);
        }
    }

    internal void Beat()
    {
        float[] buf; int size; int usable; long center;
        lock (_gate)
        {
            // Less than half a window gives too few scan frames and too coarse an FFT to bother.
            if (_rate <= 0 || _filled < _ring.Length / 2) return;
            // Copied out under the lock, oldest sample first, so the slow work below runs without
            // holding it.
            buf = new float[_filled];
            int start = (_head - _filled + _ring.Length) % _ring.Length;
            int first = Math.Min(_filled, _ring.Length - start);
            Array.Copy(_ring, start, buf, 0, first);
            Array.Copy(_ring, 0, buf, first, _filled - first);
            (size, usable, center) = (_rate, _usable, _center);
        }
        long passT0 = Stopwatch.GetTimestamp();
        int n = buf.Length / 2;
        int m = 1;
        while (m < n) m <<= 1;
        // Zero padding up to a power of two; 8 s at 48 kHz is 384000 samples, padded to 524288.
        double df = (double)size / m;                                    // Hz per bin
        // Only FFT lengths that put a power of two on the net's tone grid.
        long todf = (long)m * OutRate;
        // The channel is read out at m*OutRate/size bins, which must be a whole power of two of at
        // least 1024 for the inverse transform; other rate and length pairs are skipped.
        if (todf % size != 0 || todf / size < 1024 || (todf / size & (todf / size - 1)) != 0) return;

        // The whole passband at ScanBinHz, peaks found.
        long t0 = Stopwatch.GetTimestamp();
        var peaks = Scan(buf, size, usable > 0 ? usable : size / 2);
        Interlocked.Add(ref ScanTicks, Stopwatch.GetTimestamp() - t0);
        LastTones = peaks.Count;
        if (peaks.Count == 0) { Finish(passT0); return; }
        // The FFT buffers are reused between passes and only reallocated when m changes.
        if (_re.Length != m) { _re = new double[m]; _im = new double[m]; }
        double[] re = _re, im = _im;
        Array.Clear(re); Array.Clear(im);
        for (int i = 0; i < n; i++) { re[i] = buf.AsSpan()[2 * i]; im[i] = buf[2 * i + 1]; }
        long f0 = Stopwatch.GetTimestamp();
        CwCallers.Transform(re, im);
        Interlocked.Add(ref FftTicks, Stopwatch.GetTimestamp() - f0);

        // Capped at the real samples' length at OutRate, so the zero padding is not decoded as
        // silence.
        int outLen = (int)Math.Min(todf / size, (long)n * OutRate / size);         // delivered band only
        long now = Environment.TickCount64;
        var my = (_myCall() ?? "").Trim().ToUpperInvariant();

        foreach (var p in peaks)
        {
            long chS = Stopwatch.GetTimestamp();
            var (env, ampAvg) = Channel(re, im, m, (int)(todf / size), df, p.Hz, outLen);
            long chT = Stopwatch.GetTimestamp();
            Interlocked.Add(ref ChanTicks, chT - chS);
            var feats = _net.Features(env, OutRate, ToneHz);
            long featS = Stopwatch.GetTimestamp();
            Interlocked.Add(ref FeatTicks, featS - chT);
            long rfk = center + p.Hz;
            Lane lane;
            lock (_gate)
            {
                // A peak within 25 Hz of an existing lane joins it, so small drift keeps its speed
                // history.
                var key = _lanes.Keys.FirstOrDefault(k => Math.Abs(k - rfk) <= 25);
                // A key of 0 means no match was found.
                if (key == 0 || !_lanes.TryGetValue(key, out lane)) _lanes[rfk] = lane = new Lane();
                lane.At = now;
            }

            // Speed from the lane's last good reading, else from the station's own keying,
            // else from the fixed grid.
            double scan = lane.Wpm;
            // The known speed is retried alone most passes; every third pass also tries 15% either
            // side so the lane can follow a change.
            IEnumerable<double> guesses;
            if (lane.Wpm > 0)
            {
                guesses = lane.N++ % 3 == 2
                    ? [lane.Wpm, lane.Wpm * .85, lane.Wpm * 1.18]
                    : [lane.Wpm];
            }
            else if (KeyedWpm(ampAvg) is { } keyed)
            {
                guesses = [keyed, keyed * .85, keyed * 1.18];
                scan = keyed;
            }
            else // a fixed handful, cycled two at a time
                guesses = [Speeds[lane.Grid++ % Speeds.Length], Speeds[lane.Grid++ % Speeds.Length]];
            float[][]? best = null;
            double bestConf = 0, bestWpm = 0;
            foreach (double trial in guesses)
            {
                var grid = _net.Letters(_net.NormalizeSpeed(feats, trial));
                var (conf, sure) = CwRedLive.Sure(grid);
                if (sure < MinLetters || conf < MinConf) continue;
                // The lane's current or keyed speed wins ties: another trial must beat it by 0.03,
                // while it needs only come within 0.03 of a better one.
                if (best is not null && conf <= bestConf + (trial == scan ? -.03 : .03)) continue;
                best = grid; bestConf = conf; bestWpm = trial;
            }
            long netT = Stopwatch.GetTimestamp();
            Interlocked.Add(ref NetTicks, netT - featS);
            // Nothing confident enough: the lane keeps its old speed and no caller is noted.
            if (best is null) continue;
            lane.Wpm = bestWpm;
            var letters = _net.Show(_net.Copy(best));
            Interlocked.Add(ref CopyTicks, Stopwatch.GetTimestamp() - netT);
            // The RF frequency is clipped to int range for the callers list.
            _book.Note((int)Math.Min(int.MaxValue, rfk), (int)Math.Round(bestWpm), p.Snr, letters, my, now);
        }

        // Lanes not heard for ten minutes go.
        lock (_gate)
            foreach (var k in _lanes.Where(kv => now - kv.Value.At > KeepMs).Select(kv => kv.Key).ToArray())
                _lanes.Remove(k);

        Finish(passT0);
    }

    private void Finish(long t0)
    {
        Interlocked.Increment(ref Passes);
        Interlocked.Add(ref PassTicks, Stopwatch.GetTimestamp() - t0);
    }

    /// <summary>
    /// Per-frequency state: last good speed, pass counter for widened guesses, grid position, and
    /// last-heard time.
    /// </summary>
    private sealed class Lane
    {
        public double Wpm;
        public int N;
        public int Grid;
        public long At;
    }

    /// <summary>
    /// One station's channel: the FFT filtered to +/-<see cref="ChannelHz"/> around its
    /// bin, the rest zeroed, moved to the net's tone and transformed back at the net's rate,
    /// returned with the per-group mean magnitudes the speed search reads.
    /// </summary>
    internal static (double[] Env, double[] AmpAvg) Channel(double[] re, double[] im,
        int size, int m, double df, double offHz, int outLen)
    {
        // The shifted spectrum read straight out of the full one: X'[k] = X[k + c]. Taper over the
        // last bins kept.
        var cr = new double[m]; var ci = new double[m];
        // Bins are counted modulo size (the FFT length), so negative offsets wrap to the top half
        // of the spectrum.
        int c = (int)Math.Round(offHz / df);      // the carrier's bin on THIS grid
        int k0 = (int)Math.Round(ToneHz / df);    // and the net's tone within it
        // Flat over all but the outer 200 Hz, then a raised-cosine fall to zero at ChannelHz.
        int edge = (int)(ChannelHz / df);
        int flat = (int)((ChannelHz - 200) / df);
        for (int k = -edge; k <= edge; k++)
        {
            int i = ((c + k) % size + size) % size;
            // Written onto the smaller m-point grid around the net's tone bin, which both
            // downshifts and decimates.
            int o = ((k0 + k) % m + m) % m;
            double taper = Math.Abs(k) <= flat ? 1 : .5 + .5 * Math.Cos(Math.PI * (Math.Abs(k) - flat) / Math.Max(1, edge - flat));
            cr[o] = re[i] * taper;
            ci[o] = -im[i] * taper;             // conjugated - negative baseband frequencies
        }
        // Transforming a conjugated spectrum forward yields the conjugate of the inverse; only the
        // real part and magnitudes are read, so no second conjugation is needed.
        CwCallers.Transform(cr, ci);            // IDFT = DFT/m conjugated: one inverse at m
        var env = new double[outLen];
        // Factor 2 restores the one-sided tone's amplitude; 1/size undoes the forward FFT's gain.
        double scale = 2.0 / size;
        for (int i = 0; i < outLen; i++) env[i] = cr[i] * scale;

        // At 6000 Hz, six samples make one millisecond, the rate KeyedWpm expects.
        var ampAvg = new double[outLen / 6];
        for (int i = 0; i < ampAvg.Length; i++)
        {
            double mean = 0;
            for (int s = 0; s < 6; s++) { int v = 6 * i + s; mean += Math.Sqrt(cr[v] * cr[v] + ci[v] * ci[v]); }
            ampAvg[i] = mean / 6;
        }
        return (env, ampAvg);
    }

    /// <summary>
    /// Speed read off the keying: runs of the smoothed amplitude above the level halfway
    /// between quiet and mark, one sample a millisecond. A dot is 1200/WPM milliseconds, and
    /// the short runs are the dots.
    /// </summary>
    internal static double? KeyedWpm(double[] env)
    {
        // Under one second of data is too short to read keying from.
        if (env.Length < ToneHz) return null;
        var mark = new double[env.Length];
        double s = 0;
        // A 5 ms running mean; the first few samples average over what exists.
        for (int i = 0; i < env.Length; i++) { s += env[i] - (i >= 5 ? env[i - 5] : 0); mark[i] = s / Math.Min(i + 1, 5); }
        var sorted = (double[])mark.Clone();
        Array.Sort(sorted);
        // 20th percentile taken as quiet, 95th as mark level.
        double floor = sorted[(int)(sorted.Length * .2)], mk = sorted[(int)(sorted.Length * .95)];
        if (mk < floor * 3) return null;                 // not keyed at all
        double thr = (floor + mk) / 2;
        // Runs under 15 ms are treated as noise, which caps the readable speed at 80 WPM before
        // the range check.
        var runs = new List<int>();                      // mark runs, >= 15 ms long
        int run = 0;
        foreach (var v in mark)
        {
            if (v > thr) run++;
            else { if (run >= 15) runs.Add(run); run = 0; }
        }
        if (runs.Count < 6) return null;
        runs.Sort();
        // The 30th percentile run is taken as a dot: 60 ms gives 20 WPM.
        int dot = runs[(int)(runs.Count * .3)];          // short runs dominate: the dots
        double wpm = 1200.0 / dot;
        // Readings outside 8 to 50 WPM are discarded.
        return wpm is >= 8 and <= 50 ? wpm : null;
    }

    /// <summary>
    /// Peaks across the usable band: Hann-windowed FFT frames every <see cref="ScanHopMs"/> ms on a
    /// grid of about <see cref="ScanBinHz"/> Hz, each bin's 90th and 20th percentile power compared
    /// with the passband's floor and its own quiet level.
    /// </summary>
    internal static List<CwTone> Scan(float[] win, int rate, int usableHz)
    {
        int n = win.Length / 2;
        int bin = 1;
        while ((double)rate / bin > ScanBinHz) bin <<= 1;               // the Hz/bin GRID, power of two
        // Dividing by ToneHz, which is 1000, turns milliseconds into samples.
        int hop = rate * ScanHopMs / ToneHz;
        int frames = n < bin ? 0 : (n - bin) / hop + 1;
        var found = new List<CwTone>();
        // Under 20 frames the percentiles mean little.
        if (frames < 20) return found;
        double hzPerBin = (double)rate / bin;
        // Bins within ChannelHz of the usable edge are left out so each channel fits inside the
        // band.
        int lo = (int)((Math.Min(usableHz, rate / 2) - ChannelHz) / hzPerBin);
        int cnt = 2 * lo + 1;

        var mag = new float[cnt][];
        for (int i = 0; i < cnt; i++) mag[i] = new float[frames];
        var hann = new double[bin];
        for (int i = 0; i < bin; i++) hann[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (bin - 1));
        var wr = new double[bin]; var wi = new double[bin];
        for (int f = 0; f < frames; f++)
        {
            int pos = f * hop;
            for (int i = 0; i < bin; i++) { wr[i] = win[2 * (pos + i)] * hann[i]; wi[i] = win[2 * (pos + i) + 1] * hann[i]; }
            CwCallers.Transform(wr, wi);
            for (int i = 0; i < cnt; i++)
            {
                // Negative offsets wrap to the top of the FFT.
                int k = ((i - lo) % bin + bin) % bin;
                mag[i][f] = (float)(wr[k] * wr[k] + wi[k] * wi[k]);
            }
        }

        var n90 = new double[cnt];
        var n20 = new double[cnt];
        for (int i = 0; i < cnt; i++)
        {
            Array.Sort(mag[i]);
            n90[i] = mag[i][(int)(frames * .9)];
            n20[i] = mag[i][(int)(frames * .2)];
        }
        // Median of the 90th-percentile powers across the band.
        double floor = n90.OrderBy(v => v).ElementAt(cnt / 2);                   // the passband's own floor

        var tones = new List<CwTone>();
        // Edge bins are skipped because the peak test and interpolation need both neighbours.
        for (int i = 1; i < cnt - 1; i++)
        {
            if (Math.Abs((i - lo) * hzPerBin) < DcHz) continue;                 // the carrier
            double v = n90[i];
            if (v < n90[i - 1] || v < n90[i + 1]) continue;                     // not a local maximum
            if (v < floor * 4) continue;
            if (v < n20[i] * 4) continue;       // not much louder than its own quiet level - noise, not CW
            double la = Math.Log(n90[i - 1] + 1e-12), lc = Math.Log(v + 1e-12), lb = Math.Log(n90[i + 1] + 1e-12);
            double d = la - 2 * lc + lb;
            // Parabolic interpolation on log power, held to half a bin.
            double sub = Math.Abs(d) < 1e-12 ? 0 : Math.Clamp(0.5 * (la - lb) / d, -.5, .5);
            int hz = (int)Math.Round((i - lo + sub) * hzPerBin);
            int snr = (int)Math.Clamp(Math.Round(10 * Math.Log10(v / Math.Max(floor, 1e-12))), 0, 60);
            if (snr < MinSnr) continue;
            // Tones are produced in rising frequency; one within about 60 Hz of the last kept is
            // merged, keeping the louder.
            if (tones.Count > 0 && hz - tones[^1].Hz < ScanBinHz * 2 + 12)
            { if (snr > tones[^1].Snr) tones[^1] = new CwTone(hz, snr); continue; }
            tones.Add(new CwTone(hz, snr));
        }
        // Only the MaxLanes strongest are decoded each pass.
        return tones.OrderByDescending(t => t.Snr).Take(MaxLanes).ToList();
    }

    void IIqSink.OnIq(in IqHeader header, ReadOnlySpan<float> iq) => OnIq(in header, iq);
    /// <summary>
    /// The thread gets 2 s to finish its pass before the feed request is released.
    /// </summary>
    public void Dispose() { _stop = true; _thread?.Join(2000); Interlocked.Exchange(ref _request, null)?.Dispose(); }
}
