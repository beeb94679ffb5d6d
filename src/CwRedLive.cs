using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using HamCommandCenter.Modules;

namespace Hcc.Module.Cw;

/// <summary>
/// Decodes CW from a live stream of audio on a background thread. Each pass reads the audio from a little before
/// what is settled, at the tracked pitch and speed, now and then probes a neighbouring pitch or speed and keeps it
/// when it reads surer, and retires what is older than the lag as settled text; the rest is shown as the tail.
/// </summary>
internal sealed class CwRedLive : IDisposable
{
    public const int EveryMs = 500;     // how often a read is made, at the earliest
    public const int LagMs = 1500;      // what is left unread at the end of a pass
    public const int TailMinMs = 400;   // nothing is retired on less than this
    public const int ContextMs = 6000;  // what the model is shown each pass before what is settled
    public const int MaxWindowMs = 30000;
    public const int MemoryMs = 300000;

    readonly object _gate = new();
    readonly CwRed _net;
    readonly int _rate;
    readonly Func<(double pitch, double wpm)> _ear;
    readonly Thread _thread;
    readonly int _lagMs, _everyMs, _ctxMs;
    readonly CwRed.FeatStream _feats;           // features at the current reading
    readonly CwRed.FeatStream _featsLo, _featsHi; // features for probes below and above the current reading
    readonly List<short> _pcm = new();          // audio from _base on
    readonly StringBuilder _text = new();
    readonly Dictionary<string, long> _memory = new(StringComparer.Ordinal);   // sure words, with when last heard
    readonly AutoResetEvent _pulse = new(false);
    readonly object _stepGate = new(); // exactly one pass over the audio at a time

    public double Wpm { get { lock (_gate) return _wpm; } }
    /// <summary>What the ear reports now; 0 until it does.</summary>
    public double PitchHz { get { lock (_gate) return double.IsNaN(_earPitch) ? 0 : _earPitch + _dHz; } }
    // Raised outside the lock, so a handler may take its own locks.
    public event Action<string, long>? Settled;      // (text, the sample just past what it covers)
    /// <summary>A raw exception from the stream thread. The decoder does not log; the host subscribes.</summary>
    public event Action<string>? Failed;
    volatile bool _run = true;
    string _tail = "";
    long _base, _settled, _lastEnd = -1, _flushAt = -1;
    double _earPitch = double.NaN;

    // Timing, for the log: how long a pass takes and how long its words are from being on the air.
    internal long Passes, PassTicks, SettledWords, SettleLagSamples, FeatTicks, NetTicks;
    // Switches for measuring only.
    internal static bool NoFeatCache, NoQuietSettle, NoCheck;

    public CwRedLive(CwRed net, int rate, Func<(double pitch, double wpm)> ear,
                     int lagMs = LagMs, int everyMs = EveryMs, bool thread = true,
                     int contextMs = ContextMs)
    {
        _ctxMs = contextMs;
        _feats = new CwRed.FeatStream(net, rate);
        _featsLo = new(net, rate);
        _featsHi = new(net, rate);
        _net = net; _rate = rate; _ear = ear; _lagMs = lagMs; _everyMs = everyMs;
        _thread = new Thread(Loop) { IsBackground = true, Name = "HCC CW RED", Priority = ThreadPriority.BelowNormal };
        if (thread) _thread.Start();
    }

    public string Text { get { lock (_gate) return _text.ToString(); } }
    public string Tail { get { lock (_gate) return _tail; } }
    public long Heard { get { lock (_gate) return _base + _pcm.Count; } }

    public void Clear()
    {
        lock (_gate) { _text.Clear(); _memory.Clear(); _tail = ""; _settled = _base + _pcm.Count; }
    }

    public void Push(ReadOnlySpan<short> pcm)
    {
        if (pcm.Length == 0 || !_run) return;
        lock (_gate)
        {
            foreach (var s in pcm) _pcm.Add(s);
            // _rate * MaxWindowMs * 3 / 2000 is one and a half windows of samples: at 8000 Hz that
            // is 360000 samples, and older audio is dropped from the front.
            var cap = (long)_rate * MaxWindowMs * 3 / 2000;   // a window and a half of audio
            if (_pcm.Count > cap)
            {
                var drop = (int)(_pcm.Count - cap);
                _pcm.RemoveRange(0, drop);
                _base += drop;
                // What is settled never points before the audio still held, so Step can always
                // index from _settled - _base.
                if (_settled < _base) _settled = _base;
            }
        }
    }

    // Ends the current over: what is unread is flushed on the next pass, or dropped when too short to read.
    public void Skip()
    {
        bool flush;
        lock (_gate)
        {
            var end = _base + _pcm.Count;
            // A second Skip before the pending flush is read leaves the first flush point in
            // place, so that flush keeps its end.
            if (_flushAt >= 0) return;                 // a flush is already pending
            // At 8000 Hz TailMinMs is 3200 samples; less unread audio than that is marked settled
            // and dropped instead of read.
            if (end - Math.Max(_settled, _base) >= _rate * TailMinMs / 1000) { _flushAt = end; flush = true; }
            else { _settled = end; _tail = ""; flush = false; }
        }
        if (flush) _pulse.Set();
    }

    void Loop()
    {
        while (_run)
        {
            // Skip sets the pulse so a flush is read at once; otherwise a pass runs every
            // _everyMs.
            _pulse.WaitOne(_everyMs);
            if (!_run) break;
            try { lock (_stepGate) Step(_lagMs, true); }
            catch (Exception ex) { Failed?.Invoke("RED: " + ex.Message); }
        }
    }

    /// <summary>What the ear has is read at once: what was left unread is retired.</summary>
    internal void Drain()
    {
        lock (_stepGate)
        {
            // The flush is taken before the loops, so the audio up to its end is read as it stood
            // when Skip was called.
            if (Volatile.Read(ref _flushAt) >= 0) Step(_lagMs, onlyNew: false);   // a pending flush goes first
            // Each pass returns true only when it moved what is settled, and the cap of 64 bounds
            // a pass that keeps moving it.
            for (int i = 0; i < 64 && Step(_lagMs, onlyNew: false); i++) { }
            // Then what is still open is retired under a lag of at most a second.
            for (int i = 0; i < 64 && Step(Math.Min(1000, _lagMs), onlyNew: false); i++) { }
        }
    }

    /// <summary>One pass, run on the caller's thread.</summary>
    internal void Beat() { lock (_stepGate) Step(_lagMs, true); }

    const double CheckMargin = 0.06;
    // A probe is only taken when its confidence reaches this.
    const double CheckMinConf = 0.6;
    // No probe is read further than this from the ear's pitch.
    const double MaxShiftHz = 260;
    public const int CheckEvery = 2, CheckEveryWhenSure = 6;
    const double SpeedSure = 0.7;
    int _checkN, _gridN, _probeK;
    double _earTried;
    const int CheckMinLetters = 8;

    double _dHz, _wpm;                        // the reading kept between passes
    double _conf;

    // The next grid speed more than 15% away from the held one; the lanes start two speeds apart.
    double Grid(double held, int lane)
    {
        for (int i = 0; i < Speeds.Length; i++)
        {
            // _gridN advances on every call, so repeated probes walk the grid; lane 1 starts two
            // entries further on.
            var v = Speeds[(_gridN++ + lane * 2) % Speeds.Length];
            // At 25 WPM held, 18 and 33 are more than 3.75 away and qualify, while 25 itself never
            // does.
            if (Math.Abs(v - held) > held * 0.15)
                return v;
        }
        // When no grid speed is far enough away the held speed comes back, and Step then skips the
        // probe as no change.
        return held;
    }

    /// <summary>
    /// The strongest tone in the last four seconds near the ear's pitch, or the second strongest when the strongest
    /// is the one already read at; NaN when there is too little audio.
    /// </summary>
    double KeyedTone(short[] win, double earPitch, double reading)
    {
        // At most four seconds are scanned, in blocks of a fiftieth of a second each, so 20 ms per
        // envelope value.
        var n = Math.Min(win.Length, _rate * 4);
        int start = win.Length - n, step = _rate / 50;
        // At least 20 blocks, 0.4 s, are needed for a usable envelope.
        if (n < step * 20) return double.NaN;
        double lo = Math.Max(250, earPitch - MaxShiftHz), hi = earPitch + MaxShiftHz;
        var freqs = new List<double>();
        var powers = new List<double>();
        var env = new double[n / step];
        // Candidate tones are spaced 10 Hz apart across the ear's pitch plus or minus MaxShiftHz,
        // never below 250 Hz.
        for (double f = lo; f <= hi; f += 10)
        {
            var coef = 2 * Math.Cos(2 * Math.PI * f / _rate);
            for (int i = 0; i < env.Length; i++)
            {
                double s1 = 0, s2 = 0;
                int o = start + i * step;
                // A Goertzel filter at f over one block; env[i] is that block's power at f.
                for (int j = 0; j < step; j++) { var s0 = win[o + j] + coef * s1 - s2; s2 = s1; s1 = s0; }
                env[i] = s1 * s1 + s2 * s2 - coef * s1 * s2;
            }
            Array.Sort(env);
            // The 90th percentile of the block powers is used, so a tone keyed only part of the
            // time still scores.
            freqs.Add(f); powers.Add(env[(int)(env.Length * 0.9)]);
        }
        var floor = powers.OrderBy(v => v).ElementAt(powers.Count / 2);
        double best = double.NaN, second = double.NaN, bestP = 0, secondP = 0;
        for (int i = 1; i < powers.Count - 1; i++)
        {
            // Only local peaks at least four times the median power count as tones.
            if (powers[i] < powers[i - 1] || powers[i] < powers[i + 1] || powers[i] < floor * 4) continue;
            if (powers[i] > bestP) { second = best; secondP = bestP; best = freqs[i]; bestP = powers[i]; }
            else if (powers[i] > secondP) { second = freqs[i]; secondP = powers[i]; }
        }
        // A best peak within 20 Hz of the current reading is taken as that reading, so the second
        // peak is offered instead.
        return double.IsNaN(best) || Math.Abs(best - reading) > 20 ? best : second;
    }

    /// <summary>The mean confidence of the last pass; 0 when it read too few letters.</summary>
    public double Conf { get { lock (_gate) return _conf; } }

    /// <summary>
    /// How certain a reading is, and over how many letters: the mean confidence of the letters the model commits to.
    /// </summary>
    internal static (double conf, int sure) Sure(float[][] lp)
    {
        double s = 0; int n = 0, last = 0;
        foreach (var row in lp)
        {
            int k = Best(row);
            // Index 0 and 1 are not letters, and a repeated index is one letter spread over
            // several bars, so it counts once.
            if (k > 1 && k != last) { s += Math.Exp(row[k]); n++; }
            last = k;
        }
        return (n == 0 ? 0 : s / n, n);
    }

    bool Step(int lagMs, bool onlyNew = false)
    {
        long end, flush, silence, start; short[] pcm;
        lock (_gate)
        {
            flush = _flushAt; end = flush >= 0 ? flush : _base + _pcm.Count;
            silence = Math.Max(_settled, _base);
            // The model is given the audio from up to _ctxMs before what is settled.
            start = Math.Max(_base, silence - (long)_rate * _ctxMs / 1000);
            // Rounded up to a multiple of _feats.Align so the cached feature streams line up with
            // earlier passes.
            start = (start + _feats.Align - 1) / _feats.Align * _feats.Align;     // kept on the grid
            // A timed pass with no new audio since the last one does nothing; a flush or a drain
            // still reads.
            if (flush < 0 && onlyNew && end == _lastEnd) return false;
            if (end - silence < _rate * TailMinMs / 1000 || end <= start) { EndFlush(flush); return false; }
            pcm = _pcm.GetRange((int)(start - _base), (int)(end - start)).ToArray();
        }
        // The ear is only consulted when there is audio to read, so an idle frame still does no work at all.
        var (ear, earWpm) = _ear();
        // No usable tone or speed from the ear: nothing is read, and a pending flush is ended so
        // it cannot hang.
        if (earWpm < 5 || ear < 200) { lock (_gate) EndFlush(flush); return false; }
        lock (_gate)
        {
            // A pitch jump of over 80 Hz is taken as a new station, and the kept offset and speed
            // are reset.
            if (double.IsNaN(_earPitch) || Math.Abs(ear - _earPitch) > 80 || NoCheck) { _dHz = 0; _wpm = 0; }
            _earPitch = ear;
            // The last reading that produced letters is kept; the ear's speed is only the fallback.
            if (_wpm <= 0) _wpm = Math.Clamp(earWpm, 8, 60);
        }
        var pcm2 = pcm;
        double pitch, speed;
        lock (_gate) { pitch = ear + _dHz; speed = _wpm; }
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        var feat = NoFeatCache ? _net.Features(pcm2, _rate, pitch) : _feats.Features(pcm2, start, pitch);
        long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
        var lp = _net.Letters(_net.NormalizeSpeed(feat, speed));
        var (conf, nSure) = Sure(lp);
        // Now and then a neighbouring pitch or speed is read as well, and taken when it reads surer.
        bool sure = nSure >= CheckMinLetters && conf >= SpeedSure;
        // Probes are spaced every 2 passes, or every 6 while the reading is sure.
        if (!NoCheck && ++_checkN >= (sure ? CheckEveryWhenSure : CheckEvery))
        {
            _checkN = 0;
            // The ear's speed far from the held one, and not tried yet: that is read first.
            bool wild = earWpm >= 8 && Math.Abs(earWpm - speed) > speed * 0.15 && Math.Abs(earWpm - _earTried) > 2;
            if (wild) _earTried = earWpm;
            int probe = wild ? 0 : _probeK++ % 6;
            var tone = probe is 1 or 3 or 5 ? KeyedTone(pcm2, ear, pitch) : double.NaN;
            var check = probe switch
            {
                0 => (pitch, Math.Abs(earWpm - speed) > speed * 0.15 && earWpm >= 8 ? earWpm : speed * 1.25),
                1 when sure => (pitch - 20, speed),
                2 when sure => (pitch, speed * 0.8),
                3 when sure => (pitch + 20, speed),
                _ when sure => (pitch, speed * 1.25),
                2 => (pitch, Grid(speed, 0)),
                4 => (pitch, Grid(speed, 1)),
                _ => (double.IsNaN(tone) ? pitch : tone, probe == 1 ? speed : Grid(speed, probe == 3 ? 0 : 1)),
            };
            // When sure, the sixth probe moves to the keyed tone if it lies more than 30 Hz away.
            if (sure && !double.IsNaN(tone) && Math.Abs(tone - pitch) > 30 && probe == 5) check = (tone, check.Item2);
            check = (check.Item1, Math.Clamp(check.Item2, 8, 60));
            // A probe outside MaxShiftHz, or one that would read the same setting again, is not
            // run.
            if (Math.Abs(check.Item1 - ear) <= MaxShiftHz
                && (check.Item1 != pitch || Math.Abs(check.Item2 - speed) > 0.5))
            {
                var lp2 = _net.Letters(_net.NormalizeSpeed(check.Item1 == pitch ? feat
                    : NoFeatCache ? _net.Features(pcm2, _rate, check.Item1)
                    : (check.Item1 < pitch ? _featsLo : _featsHi).Features(pcm2, start, check.Item1), check.Item2));
                var (conf2, sure2) = Sure(lp2);
                // A probe replaces the reading only when it reads 8 or more letters, conf2 is at
                // least 0.6 and it beats the current confidence by more than 0.06.
                if (sure2 >= CheckMinLetters && conf2 >= CheckMinConf && conf2 > conf + CheckMargin)
                {
                    lp = lp2;
                    (conf, nSure) = (conf2, sure2);
                    lock (_gate) { _dHz = check.Item1 - ear; _wpm = check.Item2; }
                }
            }
        }
        lock (_gate) _conf = nSure >= CheckMinLetters ? conf : 0;
        long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
        FeatTicks += t1 - t0; NetTicks += t2 - t1;
        if (lp.Length < CheckMinLetters) { lock (_gate) EndFlush(flush); return false; }
        // Bars map evenly onto the window: 48000 samples over 300 bars is 160 samples per bar.
        double spb = (double)pcm.Length / lp.Length;      // samples per output bar
        int t = Math.Max(0, (int)Math.Round((silence - start) / spb));
        // Only what is older than the lag may be retired.
        int e = (int)Math.Floor((end - start - (long)_rate * lagMs / 1000) / spb);
        // Words read surely are remembered for a while, and the model is biased toward them.
        Dictionary<string, double>? words = null;
        if (_net.CtxBonus > 0)
        {
            var sureWords = _net.SureWords(lp, _net.CtxConf, _net.CtxMinLen);
            lock (_gate)
            {
                foreach (var w in sureWords.Keys) _memory[w] = end;
                // Words not heard within MemoryMs, five minutes, are forgotten.
                foreach (var w in _memory.Where(m => end - m.Value > (long)_rate * MemoryMs / 1000).Select(m => m.Key).ToList()) _memory.Remove(w);
                words = _net.Context(_memory.Keys);
            }
        }
        int eStart = -1;
        bool gap = false;   // retired with no space after it: the word may still go on
        // A flush retires everything read, down to the last bar.
        if (flush >= 0) eStart = lp.Length - 1;
        else if (end - silence >= (long)_rate * (lagMs + 1000) / 1000 && e > t + 4)
            // Retire up to the last space before the lag; failing that, up to the lag itself when the letters
            // have long stopped or nothing was read, or, after a long run without a space, at the lag, still open.
            {
                eStart = -1;
                for (int k = e - 1; k >= t && eStart < 0; k--) if (Best(lp[k]) == 1) eStart = k;
                int last = -1;
                for (int k = lp.Length - 1; k >= t && last < 0; k--) if (Best(lp[k]) > 1) last = k;
                // Letters that stopped at least 10 bars before the end, beyond the last space, are
                // retired up to the lag.
                if (last > eStart && last < e && lp.Length - last >= 10) eStart = e - 1;
                if (eStart < 0 && last < 0 && !NoQuietSettle) eStart = e - 1;
                // After 24 s with no space at all, the text is cut at the lag and left open, so
                // the next part joins it with no space.
                if (eStart < 0 && end - silence >= (long)_rate * 24000 / 1000) { eStart = e; gap = true; }
            }
        string ready = eStart >= 0 ? _net.Show(_net.Copy(lp, words, t, eStart + 1)) : "";
        int from = eStart >= 0 ? eStart + 1 : t;
        // A tail of four bars or fewer is too short to show.
        string tail = from < lp.Length - 4 ? _net.Show(_net.Copy(lp, words, from, lp.Length)).Trim() : "";
        // What is settled covers the audio up to where the letters behind it begin, bar for bar.
        var settled = eStart >= 0 ? start + (long)Math.Round((eStart + 1) * spb) : silence;
        string said;
        lock (_gate)
        {
            _lastEnd = end;
            _settled = Math.Max(_settled, settled);
            said = ready.Length == 0 ? "" : ready + (gap ? "" : " ");   // a space only where a space was decoded
            if (said.Length > 0)
            {
                if (_text.Length > 0 && !char.IsWhiteSpace(_text[^1])) _text.Append(' ');
                _text.Append(said);
                // Past 4000 characters the text is cut back to its last 2000.
                if (_text.Length > 4000) _text.Remove(0, _text.Length - 2000);
                // How long each settled word waited behind the audio, in samples.
                var n = said.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                SettledWords += n; SettleLagSamples += (end - settled) * n;
            }
            _tail = flush >= 0 ? "" : tail;
            EndFlush(flush);
            Passes++; PassTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
        }
        // Called outside the lock.
        if (said.Length > 0) Settled?.Invoke(said, settled);
        // True only while what is settled moves on; Drain loops on this.
        return settled > silence;
    }

    void EndFlush(long flush)
    {
        // A flush replaced since this pass read it is left for the pass that reads the new one.
        if (flush < 0 || _flushAt != flush) return;
        _settled = Math.Max(_settled, flush);
        _flushAt = -1;
        _tail = "";
    }

    static int Best(float[] row)
    {
        int best = 0;
        // Ties go to the lower index.
        for (int i = 1; i < row.Length; i++) if (row[i] > row[best]) best = i;
        return best;
    }

    public void Dispose()
    {
        // The pulse wakes the thread at once; the join waits three seconds at most.
        _run = false; _pulse.Set(); if (_thread.IsAlive) _thread.Join(3000);
    }
    // The speed grid the probes step through, in WPM.
    static readonly double[] Speeds = { 12, 18, 25, 33, 42 };
}
