using System.Text;
using HamCommandCenter.Modules;

namespace Hcc.Module.Cw;

// Copies CW from receiver audio: each hop's magnitude spectrum is measured, the tones in the
// passband are listed, the decode pitch is steered onto the station near the tone knob, and the
// ear (CwEar) turns the keying into letters and words for the copy pane.
public sealed class CwCopy
{
    private const int LiveHops = 1200;
    public const int PassLoHz = 200;     // the passband edges the noise floor is measured over
    public const int PassHiHz = 2800;
    // The part of the passband a copying head may steer on, for stations and decode pitch.
    public const int CopyLoHz = 300;
    public const int CopyHiHz = 2550;
    private const int FftSize = 1024, Hop = 128;
    private readonly int _rate;

    private readonly CwEar _ear;
    private bool _configured;
    private int _diagSecond;
    private double _wordSnr;
    private const double StrongSnr = 9.0;
    private int _holdPitch;   // hops to hold the pitch after a step, so the steady ear survives it
    private int _toneAge;     // hops since the last tone survived the drop floor
    // Lock state read by external callers, shared with Push's writer, so all
    // reads go through the lock - see Tuned/Copying below.
    private int _tune, _copy;
    private double _snr;      // SNR the pane's light grew on - _ear.PeakSnr
    private bool _autoMark;  // is the auto tone's mark currently on
    private int _autoHz;      // the station picked near the knob, 0 when none
    private CwToneObs _lastObs;
    private int _diagHops, _diagOn, _diagWords, _diagNoiseWords;
    private double _snrNow;     // strongest SNR seen in the current quarter second, for the signal light
    private int _snrHops;
    private int _snrAt;         // index the next quarter second of signal light goes into
    private const int AutoTrackHz = 40;   // how far past the auto station the head will look for its tone
    private const double AutoOnSnr = 6.0;  // SNR at which the auto tone's mark switches on
    private const double AutoOffSnr = 3.5;
    private double[] _avg;          // per-bin average of _mag
    private int _lockTick;
    private int _candHz, _candN, _stay;
    private readonly object _gate = new();
    private readonly StringBuilder _text = new();     // the channel's own history, now and back
    private readonly StringBuilder _word = new();     // the string decode is accumulating
    private readonly List<short> _pending = [];
    private readonly double[] _re = new double[FftSize], _im = new double[FftSize], _mag = new double[FftSize / 2];
    private readonly List<CwTone> _tones = [];       // one hop's tones, strongest first
    private CwTone[] _toneSnap = [];                  // the same, published for readers
    private double _noise = 1e-6;
    private int _pitch = 700;        // the tone knob
    private int _decodePitch = 700;  // what the ear is told: the knob until LockPitch corrects it
    private int _captureHz = 400;     // half the window the auto station is picked in
    private double _agc = 1.0, _agcPeak = 200;
    private readonly double[] _snrRing = new double[16];   // recent quarter-second SNR peaks
    private int _readHalf = 250;   // half the window LockPitch searches around the knob

    public CwCopy(int sampleRate, int pitchHz, int wpm)
    {
        // Rates below 1000 are treated as 48000, so the bin maths never divides by a tiny rate.
        _rate = sampleRate < 1000 ? 48000 : sampleRate;
        _ear = new CwEar(_rate);
        _ear.Letter += (ch, snr) =>
        {
            // In soft mode, letters are not gathered here. Whole words arrive through SoftWord
            // instead.
            if (_ear.Soft) return;
            // _wordSnr holds the weakest letter's SNR in the word, and restarts with a word's
            // first letter.
            if (_word.Length == 0 || snr < _wordSnr) _wordSnr = snr;
            _word.Append(ch);
        };
        _ear.WordEnd += second => { if (!_ear.Soft) FlushWord(second); };
        _ear.SoftWord += SoftWords;
        Configure(pitchHz, wpm);
    }

    public string Text { get { lock (_gate) return _text.ToString(); } }
    // The word being keyed, shown ahead of itself on the copy pane.
    public string Pending { get { lock (_gate) return _ear.Soft ? _ear.SoftPending.Trim() : _word.ToString(); } }
    public int Wpm { get { lock (_gate) return _ear.Wpm; } }
    // The operator's setting for the ear's second reading.
    public bool SecondReading { get { lock (_gate) return _ear.SecondReading; } set { lock (_gate) _ear.SecondReading = value; } }

    // The ear's transcription mode and the text of the copy pane under it.
    public bool Soft { get { lock (_gate) return _ear.Soft; } set { lock (_gate) _ear.Soft = value; } }
    public string SoftText { get { lock (_gate) return _ear.SoftText + _ear.SoftPending; } }
    public int SecondReadingChanges { get { lock (_gate) return _diagSecond; } }

    // Read straight through to CwEar.
    public bool TrackSpeed
    {
        get { lock (_gate) return _ear.Track; }
        set { lock (_gate) _ear.Track = value; }
    }

    // The tone knob as configured; DecodePitch is what the ear is told.
    public int Pitch { get { lock (_gate) return _pitch; } }
    public int SnrDb
    {
        get
        {
            lock (_gate)
            {
                var peak = Math.Max(_snrNow, _ear.PeakSnr);
                foreach (var s in _snrRing) peak = Math.Max(peak, s);
                // Amplitude ratio to dB. A peak of 10 gives 20 dB. Peaks below 1 report 0.
                return (int)Math.Round(20.0 * Math.Log10(Math.Max(1.0, peak)));
            }
        }
    }
    public int DecodePitch { get { lock (_gate) return _decodePitch; } }

    public string DiagLine()
    {
        lock (_gate)
        {
            var tail = _text.Length > AutoTrackHz ? _text.ToString(_text.Length - AutoTrackHz, AutoTrackHz) : _text.ToString();
            return $"pitch={_pitch} ear={_decodePitch}{_ear.FineHz:+0.0;-0.0} snr={_ear.Snr:0.0} peak={_ear.PeakSnr:0.0} noise={_noise:0.0000} agc={_agc:0.0} wpm={_ear.Wpm} hops={_diagHops} on={_diagOn} marks={_ear.Marks} letters={_ear.Letters} words={_diagWords} noiseW={_diagNoiseWords} text=[{tail}] pend=[{_word}] {_ear.TimingLine}";
        }
    }

    // The hop's tones, strongest first. A tone that fades keeps being reported until it has been
    // gone a while, so the display does not flicker.
    public IReadOnlyList<CwTone> Tones { get { lock (_gate) return _toneSnap; } }
    public bool Tuned { get { lock (_gate) return _tune > 0; } }
    public bool Copying { get { lock (_gate) return _copy > 0; } }
    public int CaptureHz { get { lock (_gate) return _captureHz; } }
    public int ReadHalfHz { get { lock (_gate) return _readHalf; } set { lock (_gate) _readHalf = Math.Clamp(value, 60, LiveHops); } }
    public CwToneObs LastObs { get { lock (_gate) return _lastObs; } }
    public (int Hops, int On, int Marks, int Letters, int Words, int NoiseWords) Diag
    { get { lock (_gate) return (_diagHops, _diagOn, _ear.Marks, _ear.Letters, _diagWords, _diagNoiseWords); } }

    // Once per hop, with what the head observes of the auto station's tone. Observation for
    // tooling; an observer's exception never reaches the copy path.
    public event Action<CwToneObs, int> HopObserved;

    // Every word accepted into the copy, in order.
    public event Action<string> WordCopied;

    // A word whose second reading differs from the first: first reading, second reading, and
    // the ear's last word.
    internal event Action<string, string, string> Reread;

    public void Clear()
    {
        lock (_gate) { _text.Clear(); _word.Clear(); _ear.Reset(); _copy = 0; _tune = 0; }
    }

    public void Configure(int pitchHz, int wpm)
    {
        lock (_gate)
        {
            pitchHz = Math.Clamp(pitchHz, CopyLoHz, CopyHiHz);
            wpm = Math.Clamp(wpm, 5, 50);
            // The first Configure, from the constructor, sets no hold.
            if (pitchHz != _pitch && _configured) _holdPitch = LiveHops / 5; // the knob moved: hold the decode pitch on it for a while
            _configured = true;
            _pitch = pitchHz; _decodePitch = pitchHz;
            _ear.Configure(pitchHz, wpm);
            // A new setting restarts the capture window at 400 Hz either side of the knob.
            _captureHz = 400;
        }
    }

    public void Push(ReadOnlySpan<short> pcm)
    {
        lock (_gate)
        foreach (short s in pcm)
        {
            var a = Math.Abs((int)s);
            if (a > _agcPeak) _agcPeak = a;
            _pending.Add(s);
            _ear.Push(s);
            // The FFT runs once 1024 samples are buffered. Dropping only 128 makes successive
            // windows overlap by 896 samples, so the spectrum is refreshed every hop.
            if (_pending.Count >= FftSize) { HopFft(); _pending.RemoveRange(0, Hop); }
        }
    }

    private void HopFft()
    {
        _snrNow = Math.Max(_snrNow, _ear.PeakSnr);
        // Hop is 128 samples, so at 48000 Hz a quarter second is 12000 samples, about 94 hops, and
        // the ring's 16 slots cover the last four seconds.
        if (++_snrHops * Hop >= _rate / 4) { _snrRing[_snrAt++ % _snrRing.Length] = _snrNow; _snrNow = 0; _snrHops = 0; } // one signal-light peak per quarter second
        // Decays about 0.5% per hop but never below 80, so silence cannot drive the gain up
        // without limit.
        _agcPeak = Math.Max(80, _agcPeak * 0.995);      // slow decay
        // A peak of 10000 or more gives gain 1. At the 80 floor, 10000/80 = 125 is clamped to 32.
        _agc = Math.Clamp(10000.0 / _agcPeak, 1.0, 32.0); // only quiet audio is lifted; full scale is left alone
        var denom = FftSize - 1;
        var gain = _agc / 32768.0;
        for (int i = 0; i < FftSize; i++)
        {
            // Hann window over the 1024 samples, which reduces leakage between neighbouring tones.
            double w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / denom);
            _re[i] = _pending[i] * (w * gain); _im[i] = 0;
        }
        Fft(_re, _im);
        for (int i = 0; i < _mag.Length; i++) _mag[i] = Math.Sqrt(_re[i] * _re[i] + _im[i] * _im[i]);
        int lo = HzBin(PassLoHz), hi = HzBin(PassHiHz);
        double smax = 0;
        for (int i = lo; i <= hi && i < _mag.Length; i++) if (_mag[i] > smax) smax = _mag[i];
        // The floor is never more than 80 dB below the passband's strongest bin, so a near-silent
        // band does not yield huge SNRs.
        _noise = Math.Max(Floor(lo, hi), smax * 1e-4);
        FindTones();
        LockPitch();
        _ear.SetPitch(_decodePitch);
        _snr = _ear.PeakSnr;
        _diagHops++;
        if (_ear.MarkOn) _diagOn++;
        NoteLive();
        ObserveAuto();
    }

    // Tuned stays on while a tone near the decode pitch is heard and for a while after; Copying
    // counts down from the last CW word copied.
    private void NoteLive()
    {
        bool lit = false;
        foreach (var t in _toneSnap) if (Math.Abs(t.Hz - _decodePitch) <= 80 && t.Snr >= 3) { lit = true; break; }
        // The light holds for a third of LiveHops, 400 hops (about 1.07 s at 48000 Hz), after the
        // last qualifying tone.
        if (lit && _snr > 4) _tune = LiveHops / 3;
        else if (_tune > 0) _tune--;
        if (_copy > 0) _copy--;
    }

    public int AutoHz { get { lock (_gate) return _autoHz; } }

    // The dial moved by dialDeltaHz: shift the averaged spectrum, the auto station and the
    // decode pitch with it.
    public void NoteRetune(int dialDeltaHz)
    {
        if (dialDeltaHz == 0) return;
        lock (_gate)
        {
            if (_avg != null)
            {
                // For example, at 48000 Hz a 100 Hz dial move shifts the average by round(2.13) =
                // 2 bins. Bins shifted in from past an edge copy the edge value.
                var bins = (int)Math.Round(dialDeltaHz * (double)FftSize / _rate);
                if (bins != 0)
                {
                    var old = (double[])_avg.Clone();
                    for (int i = 0; i < _avg.Length; i++)
                    {
                        var j = i + bins;
                        _avg[i] = old[Math.Clamp(j, 0, old.Length - 1)];
                    }
                }
            }
            // The auto station and decode pitch move opposite to the dial, so a station stays on
            // the same signal.
            if (_autoHz > 0) _autoHz = Math.Clamp(_autoHz - dialDeltaHz, CopyLoHz, CopyHiHz);
            _decodePitch = Math.Clamp(_decodePitch - dialDeltaHz, CopyLoHz, CopyHiHz);
            _candHz -= dialDeltaHz;           // a candidate being settled on keeps its distance
            _ear.SetPitch(_decodePitch);
        }
    }

    // Measures the auto station's tone this hop: its interpolated pitch, SNR, how concentrated
    // the energy around it is, and whether its mark is on (with hysteresis).
    private void ObserveAuto()
    {
        if (_autoHz <= 0) { _autoMark = false; PublishObs(new CwToneObs(0, 0, 0, false)); return; }
        var lo = Math.Clamp(_autoHz - AutoTrackHz, CopyLoHz, CopyHiHz);
        var hi = Math.Clamp(_autoHz + AutoTrackHz, CopyLoHz, CopyHiHz);
        int blo = HzBin(lo), bhi = HzBin(hi);
        int bin = blo; double mx = 0;
        for (int i = blo; i <= bhi && i < _mag.Length; i++) if (_mag[i] > mx) { mx = _mag[i]; bin = i; }
        double floor = Math.Max(_noise, 1e-9);
        double snr = mx / floor;
        // The bins on both sides of the peak must exist for the interpolation below, so a peak at
        // either end of the spectrum is reported as no mark.
        if (bin <= 0 || bin >= _mag.Length - 1 || mx < floor * 2.2) { _autoMark = false; PublishObs(new CwToneObs(0, snr, 0, false)); return; }
        double lmag = _mag[bin - 1], cmag = _mag[bin], rmag = _mag[bin + 1];
        double den = lmag - 2 * cmag + rmag;
        // Parabolic fit through the three bins around the maximum. The offset is clamped to half a
        // bin so the pitch stays within the peak's own bin. A flat top gives 0.
        double dlt = Math.Abs(den) < 1e-12 ? 0 : 0.5 * (lmag - rmag) / den;
        dlt = Math.Clamp(dlt, -0.5, 0.5);
        double bell = (bin + dlt) * _rate / (double)FftSize;
        double bw = _rate / (double)FftSize;
        // At 48000 Hz a bin is 46.875 Hz wide, so near = 1 bin and far = 3 bins. far is always at
        // least one bin wider than near.
        int near = Math.Max(1, (int)Math.Round(25 / bw)), far = Math.Max(near + 1, (int)Math.Round(150 / bw));
        double near_sig = 0, all_sig = 0;
        for (int i = bin - far; i <= bin + far; i++)
        {
            if (i < 1 || i >= _mag.Length) continue;
            all_sig += _mag[i];
            if (Math.Abs(i - bin) <= near) near_sig += _mag[i];
        }
        var conc = all_sig > 1e-12 ? near_sig / all_sig : 0;
        // Hysteresis: the mark turns on above 6 and stays on until the SNR falls to 3.5, so a tone
        // hovering near one threshold does not chatter.
        _autoMark = _autoMark ? snr > AutoOffSnr : snr > AutoOnSnr;
        PublishObs(new CwToneObs(bell, snr, conc, _autoMark));
    }

    private void PublishObs(CwToneObs obs)
    {
        _lastObs = obs;
        var h = Hop;
        // The hop size is copied into a local before the call. Any exception from a handler is
        // swallowed so copying continues.
        try { HopObserved?.Invoke(obs, h); } catch { }   // a tooling observer is never allowed into the copy path
    }

    // Every local maximum of this hop's spectrum in the copy band that clears the floor,
    // strongest first.
    private void FindTones()
    {
        _tones.Clear();
        int lo = HzBin(CopyLoHz), hi = HzBin(CopyHiHz);
        double smax = 0;
        for (int i = lo; i <= hi && i < _mag.Length; i++) if (_mag[i] > smax) smax = _mag[i];
        // A tone must clear both 2.2 times the noise and 12% of the band's tallest bin, so weak
        // clutter is dropped when a strong station is present.
        double floor = Math.Max(_noise * 2.2, smax * 0.12);
        // When nothing stands out, the last published tones are kept for 80 hops (about 0.2 s at
        // 48000 Hz) before the list is emptied.
        if (smax < _noise * 1.7) { if (++_toneAge > 80) _toneSnap = []; return; }
        // two maxima less than 50 Hz apart are skirts of one tone, not two - the taller stands
        for (int i = lo + 1; i < hi; i++)
        {
            double m = _mag[i];
            if (m < floor || m < _mag[i - 1] || m < _mag[i + 1]) continue;
            int hz = (int)Math.Round(i * _rate / (double)FftSize);
            int s = (int)Math.Clamp(Math.Round(10 * Math.Log10(m / Math.Max(_noise, 1e-9))), 0, 60);
            // Tones are added in rising frequency order here, so only the last one added can be
            // within 50 Hz of this one.
            if (_tones.Count > 0 && Math.Abs(hz - _tones[^1].Hz) < 50)
            {
                if (m > MagAt(_tones[^1].Hz)) _tones[^1] = new CwTone(hz, s);
                continue;
            }
            _tones.Add(new CwTone(hz, s));
        }
        if (_tones.Count == 0)
        {
            // no local maximum cleared the floor but the peak did: take the band's tallest bin
            int bi = lo;
            for (int i = lo; i <= hi && i < _mag.Length; i++) if (_mag[i] > _mag[bi]) bi = i;
            int bhz = (int)Math.Round(bi * _rate / (double)FftSize);
            int bsnr = (int)Math.Clamp(Math.Round(10 * Math.Log10(smax / Math.Max(_noise, 1e-9))), 0, 60);
            _tones.Add(new CwTone(Math.Clamp(bhz, CopyLoHz, CopyHiHz), bsnr));
        }
        _tones.Sort((a, b) => b.Snr.CompareTo(a.Snr));
        // At most the eight strongest tones are kept.
        if (_tones.Count > 8) _tones.RemoveRange(8, _tones.Count - 8);
        if (_tones.Count > 0) { _toneSnap = [.. _tones]; _toneAge = 0; }
        else if (++_toneAge > 80) _toneSnap = [];
    }

    // The local maximum of the averaged spectrum above `floor` closest to `center`, scanned in
    // 10 Hz steps over [lo, hi]; ties in distance go to the taller. (0, 0) when there is none.
    private (int Hz, double Mag) NearestPeak(int center, int lo, int hi, double floor)
    {
        int bestHz = 0;
        double bestMag = 0;
        int bestDist = int.MaxValue;
        for (int hz = lo; hz <= hi; hz += 10)
        {
            var mag = AvgAt(hz);
            // A point counts only if it is at least as tall as its 10 Hz neighbours. Points off
            // the spectrum read as 0, so a window reaching past the edge still works.
            if (mag <= floor || mag < AvgAt(hz - 10) || mag < AvgAt(hz + 10)) continue;
            var dist = Math.Abs(hz - center);
            if (dist < bestDist || dist == bestDist && mag > bestMag) { bestHz = hz; bestMag = mag; bestDist = dist; }
        }
        return (bestHz, bestMag);
    }

    // The auto station: the peak nearest the decode pitch within the capture window, unless the
    // current one is still there and not much farther away.
    private void PickAutoStation(double med)
    {
        var reach = _captureHz > 0 ? _captureHz : 400;
        var lo = Math.Max(CopyLoHz, _pitch - reach);
        var hi = Math.Min(CopyHiHz, _pitch + reach);
        var nearest = NearestPeak(_decodePitch, lo, hi, med * 3).Hz;
        if (_autoHz > 0 && _autoHz >= lo && _autoHz <= hi)
        {
            var kept = NearestPeak(_autoHz, Math.Max(lo, _autoHz - 30), Math.Min(hi, _autoHz + 30), med * 2.5).Hz;
            // The current station is kept unless the new nearest peak is more than 40 Hz closer to
            // the decode pitch. This stops the pick from hopping between two similar stations.
            if (kept > 0 && (nearest == 0 || Math.Abs(nearest - _decodePitch) + AutoTrackHz >= Math.Abs(kept - _decodePitch)))
            {
                _autoHz = kept;
                return;
            }
        }
        _autoHz = nearest;
    }

    // Steers the decode pitch onto the station at the knob, or the nearest clear peak around it:
    // small corrections are halved in, larger ones must stay put for a few evaluations first.
    private void LockPitch()
    {
        bool Skirt(int at, double v, int from, int to)
            => at <= from && AvgAt(at - 10) > v || at >= to && AvgAt(at + 10) > v;   // a peak at a window edge that still climbs outward is a skirt

        // While the hold runs, the average is not updated and no station is picked.
        if (_holdPitch > 0) { _holdPitch--; _decodePitch = _pitch; return; } // steady ear after an operator step
        if (_avg == null) _avg = new double[_mag.Length];
        // Exponential average with factor 0.012, roughly an 83-hop time constant (about 0.22 s at
        // 48000 Hz).
        for (int i = 0; i < _avg.Length; i++) _avg[i] += (_mag[i] - _avg[i]) * 0.012;
        // The station and pitch are evaluated every 47 hops, about 125 ms at 48000 Hz.
        if (++_lockTick < 47) return;
        _lockTick = 0;
        var levels = new List<double>(Hop);
        for (int hz = CopyLoHz; hz <= CopyHiHz; hz += 10) levels.Add(AvgAt(hz));   // the copy window's median level
        levels.Sort();
        // The median of the 10 Hz samples across 300 to 2550 Hz serves as the noise level. With a
        // few stations present it stays at the empty-band level.
        var noise = Math.Max(levels[levels.Count / 2], 1e-9);
        PickAutoStation(noise);
        var hzLo = Math.Max(CopyLoHz, _pitch - _readHalf);
        var hzHi = Math.Min(CopyHiHz, _pitch + _readHalf);
        int knobHz = _pitch;
        double knobMag = 0;
        for (int hz = _pitch - 60; hz <= _pitch + 60; hz += 10)
        {
            var mag = AvgAt(hz);
            if (mag > knobMag) { knobMag = mag; knobHz = hz; }
        }
        var (peakHz, peakMag) = NearestPeak(_pitch, hzLo, hzHi, noise * 3);
        if (peakHz == 0) peakHz = _pitch;
        bool knobOk = knobMag > noise * 3 && !Skirt(knobHz, knobMag, _pitch - 60, _pitch + 60);
        bool peakOk = peakMag > noise * 3 && !Skirt(peakHz, peakMag, hzLo, hzHi);
        // After a clear tone at the knob, the pitch is held for 12 evaluations (about 1.5 s)
        // before a peak elsewhere may take it.
        if (knobOk) _stay = 12;
        else if (_stay > 0) _stay--;
        if (!knobOk && !peakOk) { _candN = 0; if (_stay == 0) _decodePitch = _pitch; return; }
        // The knob's own peak is preferred while it is at least 70% as tall as the nearest clear
        // peak.
        var cand = knobOk || knobMag >= peakMag * 0.7 && knobMag > noise * 3 ? knobHz : peakHz;
        if (!knobOk && _stay > 0 && Math.Abs(cand - _decodePitch) > 25) { _candN = 0; return; }
        // Close candidates are eased in by half the gap. For example, at 700 with a candidate at
        // 720, the pitch moves to 710.
        if (Math.Abs(cand - _decodePitch) <= 25) { _candN = 0; _decodePitch += (cand - _decodePitch) / 2; return; }
        if (Math.Abs(cand - _candHz) <= 30) _candN++; else { _candHz = cand; _candN = 1; }
        // A jump needs 3 agreeing evaluations within 30 Hz. It takes only one when the ear
        // currently hears almost nothing, so an idle ear finds a station quickly.
        if (_candN < (_ear.PeakSnr < 3 ? 1 : 3)) return;
        _candN = 0; _decodePitch = Math.Clamp(cand, CopyLoHz, CopyHiHz);
    }

    // _avg at a non-bin hz; linear between bins, 0 outside
    private double AvgAt(double hz)
    {
        double x = hz * FftSize / _rate;
        int i = (int)Math.Floor(x);
        // Index 0 and the last bin read as 0, the same edges that MagAt and HzBin exclude.
        if (_avg == null || i < 1 || i >= _avg.Length - 1) return 0;
        double f = x - i;
        return _avg[i] + (_avg[i + 1] - _avg[i]) * f;
    }

    private double MagAt(double hz)
    {
        double x = hz * FftSize / _rate;
        int i = (int)Math.Floor(x);
        if (i < 1 || i >= _mag.Length - 1) return 0;
        double f = x - i;
        return _mag[i] + (_mag[i + 1] - _mag[i]) * f;
    }

    /// <summary>
    /// Rounds to the nearest bin. At 48000 Hz, 700 Hz is 700 * 1024 / 48000 = 14.93, which gives
    /// bin 15. The result is clamped so that bin - 1 and bin + 1 are always valid.
    /// </summary>
    private int HzBin(int hz) => Math.Clamp((int)Math.Round(hz * (double)FftSize / _rate), 1, _mag.Length - 2);

    // The noise floor: the lower quartile of the bins in [lo, hi).
    private double Floor(int lo, int hi)
    {
        int n = Math.Max(1, hi - lo);
        // Small ranges sort on the stack. Larger ones fall back to the heap.
        Span<double> buf = n <= 256 ? stackalloc double[n] : new double[n];
        int count = 0;
        for (int i = lo; i < hi && count < buf.Length; i++) buf[count++] = _mag[i];
        buf[..count].Sort();
        // Index count / 4 picks the lower quartile. With a single bin it is that bin.
        return Math.Max(1e-9, buf[Math.Max(0, count / 4)]);
    }

    private void FlushWord(string second)
    {
        var classic = _word.ToString(); _word.Clear();
        if (classic.Length == 0) return;
        // A non-empty second reading replaces the first one.
        var word = second.Length > 0 ? second : classic;
        if (second.Length > 0 && second != classic) { _diagSecond++; try { Reread?.Invoke(classic, second, _ear.LastWord); } catch { } }
        // A noise-like word is still accepted when its weakest letter reached 9 or more SNR.
        if (IsNoiseWord(word) && _wordSnr < StrongSnr) { _diagNoiseWords++; return; }
        if (_text.Length > 0 && _text[^1] != ' ') _text.Append(' ');
        _text.Append(word);
        _diagWords++;
        try { WordCopied?.Invoke(word); } catch { }
        // Only recognised exchange words start the Copying light, about 3.2 s of hops at 48000 Hz.
        if (IsCwFrame(word)) _copy = LiveHops;
        Trim();
    }

    // The soft mode's words arrive already assembled, several at a time.
    private void SoftWords(string words)
    {
        foreach (var word in words.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // In soft mode, noise words are dropped regardless of strength, because no per-letter
            // SNR is available.
            if (IsNoiseWord(word)) { _diagNoiseWords++; continue; }
            if (_text.Length > 0 && _text[^1] != ' ') _text.Append(' ');
            _text.Append(word);
            _diagWords++;
            try { WordCopied?.Invoke(word); } catch { }
            if (IsCwFrame(word)) _copy = LiveHops;
        }
        Trim();
    }

    // Words noise tends to decode into: lone short characters and long runs of E, I and T.
    static bool IsNoiseWord(string word)
    {
        if (word.Length == 0) return true;
        if (word.Length == 1) return word == "E" || word == "T" || word == "I" || word == "5" || word == "0";
        if (word.Length >= 4 && word.All(c => c is 'E' or 'I' or 'T')) return true;
        return false;
    }

    // Words that mark an actual CW exchange: common procedure words, Q codes and callsigns.
    public static bool IsCwFrame(string word)
    {
        word = (word ?? "").Trim().ToUpperInvariant();
        if (word.Length < 2) return false;
        switch (word)
        {
            case "CQ": case "DE": case "73": case "BK": case "KN": case "SK": case "AR": case "TU":
            case "QRZ": case "RST": case "5NN": case "599": case "VVV": case "TEST": case "BEACON": case "LOCATOR":
                return true;
        }
        // Any three-character word of Q plus two letters counts as a Q code.
        if (word.Length == 3 && word[0] == 'Q' && char.IsLetter(word[1]) && char.IsLetter(word[2])) return true;
        return Callsign.IsReal(word);
    }

    // Keeps the copy from growing without bound: past 4000 characters the most recent 3500 stay.
    void Trim() { if (_text.Length > 4000) _text.Remove(0, _text.Length - 3500); }

    // Iterative radix-2 FFT.
    private static void Fft(Span<double> re, Span<double> im)
    {
        // n must be a power of two; it is 1024 here.
        int n = re.Length;
        // bit-reversal permutation
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            // Adds one to j in bit-reversed order. Swapping only when i < j exchanges each pair
            // exactly once.
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            double wlenR = Math.Cos(ang), wlenI = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double wr = 1, wi = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    double ur = re[i + k + len / 2] * wr - im[i + k + len / 2] * wi;
                    double ui = re[i + k + len / 2] * wi + im[i + k + len / 2] * wr;
                    double vr = re[i + k], vi = im[i + k];
                    re[i + k] = vr + ur; im[i + k] = vi + ui;
                    re[i + k + len / 2] = vr - ur; im[i + k + len / 2] = vi - ui;
                    double tr = wr * wlenR - wi * wlenI; wi = wr * wlenI + wi * wlenR; wr = tr;
                }
            }
        }
    }
}

// A TONE ON THE AIR, as the head reports it: its PITCH, to the hertz, and its strength in dB above
// the noise floor.
public readonly record struct CwTone(int Hz, int Snr);

// What the head observes of the auto station's tone in one hop: its pitch to a fraction of a hertz (0 when no tone
// stands out), its SNR as a linear ratio, how much of the energy around it sits right at it, and whether its mark is on.
public readonly record struct CwToneObs(double FineHz, double Snr, double Narrow, bool Mark);
