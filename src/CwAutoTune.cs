/*
 * Follows a Morse tone reported once per analysis hop and proposes dial steps that move it onto a
 * configured pitch. Each Push advances a sample clock and appends the hop to a rolling window.
 * When the window shows Morse-like keying and a steady pitch, Push measures the offset and may
 * queue a correction. The caller collects that correction with TryTakeCorrection, which starts a
 * settle period. Configure, Suspend, Reset and NoteDialMoved clear or pause the acquisition, all
 * state sits behind one lock, and time is counted in samples, not wall clock.
 */
using System;
using System.Collections.Generic;

namespace Hcc.Module.Cw;

public sealed class CwAutoTune
{

    /// <summary>
    /// Default half-width of the band around the pitch in which a tone is accepted; Configure may
    /// replace it with 50 to 600 Hz.
    /// </summary>
    public const int CaptureHz = 400;


    public const int DeadBandHz = 4;

    public const int SettleMs = 700;

    public const int LostMs = 4000;

    public const int MaxStepHz = 400;

    /// <summary>
    /// Corrections taken before a lock is reached; once reached, no more are proposed.
    /// </summary>
    public const int MaxCorrections = 4;

    public const int DriftHz = 8;

    public const int DriftMs = 3000;


    public const int KeyWindowMs = 1500;


    public const int StableWindowMs = 1000;

    public const double MinNarrow = 0.5;

    public const double MaxStdHz = 10.0;

    public const int MinMarkRuns = 4;

    public const int MinMarkMs = 20;

    public const int MaxMarkMs = 400;

    public const double DahDit = 2.2;

    public const double MinSnr = 3.0;

    /// <summary>
    /// Converts millisecond constants to sample counts and mark runs back to milliseconds.
    /// </summary>
    private readonly int _rate;

    private readonly object _gate = new();
    /// <summary>
    /// Hops from the last KeyWindowMs, oldest first, because Push appends at a rising clock and
    /// Trim drops from the front.
    /// </summary>
    private readonly List<Hop> _hops = new List<Hop>();
    private int _pitch = 700;
    private int _capture = CaptureHz;
    /// <summary>
    /// Running sample count: the sum of every hop length pushed.
    /// </summary>
    private long _now;
    private long _suspendUntil;
    /// <summary>
    /// The timestamps below hold -1 for "not set", which the time checks test before subtracting.
    /// </summary>
    private long _lastCorrectionAt = -1;
    private long _movedAt = -1;
    private long _lastGoodAt = -1;
    private long _lastLockHitAt = -1;
    private long _driftStart = -1;
    private int _corrections;
    private int _lockHits;
    private int _pendingDelta;
    private bool _hasPending;

    private CwAutoState _state;

    private double _toneHz;

    private int _offsetHz;

    public CwAutoTune(int sampleRate = 48000)
    {
        // Rates under 1000 fall back to 48000, so the divisions by the rate in AddRun stay
        // positive.
        _rate = sampleRate >= 1000 ? sampleRate : 48000;
    }

    public CwAutoState State
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    public string StateName => State switch
    {
        CwAutoState.Seen => "seen",
        CwAutoState.Tuning => "tuning",
        CwAutoState.Locked => "locked",
        _ => "idle",
    };

    public int OffsetHz
    {
        get
        {
            lock (_gate)
            {
                return _offsetHz;
            }
        }
    }

    public int ToneHz
    {
        get
        {
            lock (_gate)
            {
                return (int)Math.Round(_toneHz);
            }
        }
    }

    public void Configure(int pitchHz, int captureHz)
    {
        lock (_gate)
        {
            // A new pitch discards everything measured against the old one, while a capture change
            // keeps acquisition.
            var pitch = pitchHz is >= 300 and <= 2550 ? pitchHz : 700;
            var capture = captureHz is >= 50 and <= 600 ? captureHz : CaptureHz;
            if (pitch != _pitch)
            {
                _pitch = pitch;
                DropAcquisition();
                _state = CwAutoState.Idle;
            }
            _capture = capture;
        }
    }

    public void Suspend(int ms)
    {
        lock (_gate)
        {
            // For example, 500 ms at 48000 Hz is 24000 samples, and a negative ms counts as 0;
            // Push keeps advancing the clock but does nothing else until it passes this point.
            var samples = (long)Math.Max(0, ms) * _rate / 1000;
            _suspendUntil = _now + samples;
            DropAcquisition();
            _state = CwAutoState.Idle;
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            DropAcquisition();
            _state = CwAutoState.Idle;
            _suspendUntil = 0;
        }
    }

    public void NoteDialMoved()
    {
        lock (_gate)
        {
            // Keeps the state and the correction count but discards pitch history taken before the
            // move, and starts a settle window.
            _movedAt = _now;
            _hops.Clear();
            _lockHits = 0;
            _lastLockHitAt = -1;
            _driftStart = -1;
            _hasPending = false;
        }
    }

    public void Push(CwToneObs obs, int hopSamples)
    {
        if (hopSamples <= 0)
        {
            // A non-positive hop length counts as 128 samples, so the clock always advances.
            hopSamples = 128;
        }

        lock (_gate)
        {
            _now += hopSamples;
            if (_now < _suspendUntil)
            {
                return;
            }

            Trim();
            if (obs.FineHz > 0
                && Math.Abs(obs.FineHz - _pitch) <= _capture
                && obs.Snr >= MinSnr
                && obs.Narrow >= MinNarrow)
            {
                _lastGoodAt = _now;
                _hops.Add(new Hop(_now, obs.FineHz, obs.Snr, obs.Narrow, obs.Mark));
            }
            else
            {

                // Rejected hops are still stored, with Hz 0 and no mark, so they break mark runs
                // in Keyed and are skipped by Stable.
                _hops.Add(new Hop(_now, 0, obs.Snr, obs.Narrow, Mark: false));
            }

            // Only fires after at least one good hop: at 48000 Hz, 192000 samples without one
            // return to Idle.
            if (_lastGoodAt >= 0 && _now - _lastGoodAt > Samples(LostMs))
            {
                DropAcquisition();
                _state = CwAutoState.Idle;
                return;
            }

            if (!Keyed())
            {
                return;
            }

            if (_state == CwAutoState.Idle)
            {
                _state = CwAutoState.Seen;
            }

            if (!Stable(out var tone))
            {
                return;
            }

            _toneHz = tone;
            // A positive error means the tone sits above the pitch, e.g. 712 against 700 gives 12.
            var err = tone - _pitch;
            _offsetHz = (int)Math.Round(err);
            MaybeCorrect(err);
        }
    }

    public bool TryTakeCorrection(out int deltaHz)
    {
        lock (_gate)
        {
            if (!_hasPending || _pendingDelta == 0)
            {
                deltaHz = 0;
                return false;
            }

            deltaHz = _pendingDelta;
            _hasPending = false;
            _pendingDelta = 0;
            // Taking a correction starts the settle window and counts toward MaxCorrections.
            _lastCorrectionAt = _now;
            _corrections++;
            _state = CwAutoState.Tuning;
            return true;
        }
    }

    private void MaybeCorrect(double err)
    {
        var mag = Math.Abs(err);
        if (Settling())
        {
            return;
        }

        if (mag < DeadBandHz)
        {

            _driftStart = -1;
            // Lock hits count at most once per SettleMs, so Locked needs two in-band readings at
            // least 700 ms apart.
            if (_lastLockHitAt < 0 || _now - _lastLockHitAt >= Samples(SettleMs))
            {
                _lockHits++;
                _lastLockHitAt = _now;
            }

            if (_lockHits >= 2)
            {

                _state = CwAutoState.Locked;
                _hasPending = false;
                _pendingDelta = 0;
                // Clearing the count lets later drift corrections go out once locked.
                _corrections = 0;
            }

            return;
        }

        _lockHits = 0;
        _lastLockHitAt = -1;
        if (_state == CwAutoState.Locked)
        {

            // While locked, errors from 4 up to 8 Hz are ignored, and larger ones must persist for
            // DriftMs before a step is proposed.
            if (mag < DriftHz)
            {
                _driftStart = -1;
                return;
            }

            if (_driftStart < 0)
            {
                _driftStart = _now;
            }

            if (_now - _driftStart < Samples(DriftMs))
            {
                return;
            }
        }
        else if (_corrections >= MaxCorrections)
        {

            return;
        }

        // The step is the rounded error capped at 400 Hz, e.g. 523.6 becomes 400.
        var step = (int)Math.Clamp(Math.Round(err), -MaxStepHz, MaxStepHz);
        if (step == 0)
        {
            return;
        }

        _pendingDelta = step;
        _hasPending = true;
        if (_state != CwAutoState.Locked)
        {
            // A drift correction leaves Locked in place until TryTakeCorrection switches to
            // Tuning.
            _state = CwAutoState.Tuning;
        }
    }

    /// <summary>
    /// True within SettleMs of a dial move or a taken correction, while readings may still show the
    /// old frequency.
    /// </summary>
    private bool Settling()
        => (_movedAt >= 0 && _now - _movedAt < Samples(SettleMs))
           || (_lastCorrectionAt >= 0 && _now - _lastCorrectionAt < Samples(SettleMs));

    /// <summary>
    /// Splits window hops into contiguous mark runs, each as long as its first-to-last span plus
    /// one hop, and keeps runs of 20 to 400 ms. It needs four runs with the longest at least 2.2
    /// times the lower-quartile run: runs of 60, 60, 60 and 180 ms pass, since 180 ≥ 132.
    /// </summary>
    private bool Keyed()
    {
        var since = _now - Samples(KeyWindowMs);
        // Hop length comes from the spacing of the last two hops, or 128 samples before there are
        // two.
        var hopSamples = _hops.Count >= 2 ? Math.Max(1, _hops[^1].At - _hops[^2].At) : 128L;
        var runs = new List<double>();
        var inRun = false;
        long runStart = 0;
        long runEnd = 0;
        foreach (var h in _hops)
        {
            if (h.At < since)
            {
                continue;
            }

            if (h.Mark)
            {
                if (!inRun)
                {
                    inRun = true;
                    runStart = h.At;
                }

                runEnd = h.At;
            }
            else if (inRun)
            {
                AddRun(runs, runEnd - runStart + hopSamples);
                inRun = false;
            }
        }

        if (inRun)
        {
            AddRun(runs, runEnd - runStart + hopSamples);
        }

        if (runs.Count < MinMarkRuns)
        {
            return false;
        }

        runs.Sort();
        var shortMark = runs[runs.Count / 4];
        if (shortMark < 1)
        {
            shortMark = runs[0];
        }

        return runs[^1] >= shortMark * DahDit;
    }

    private void AddRun(List<double> runs, long samples)
    {
        var ms = samples * 1000.0 / _rate;
        if (ms >= MinMarkMs && ms <= MaxMarkMs)
        {
            runs.Add(ms);
        }
    }

    /// <summary>
    /// Takes the upper median of mark-hop pitches from the last second and needs at least eight
    /// values with population deviation under 10 Hz; with eight values the median is at index 4.
    /// </summary>
    private bool Stable(out double median)
    {
        median = 0;
        var since = _now - Samples(StableWindowMs);
        var pitches = new List<double>();
        foreach (var h in _hops)
        {
            if (h.At >= since && h.Mark && h.Hz > 0)
            {
                pitches.Add(h.Hz);
            }
        }

        if (pitches.Count < 8)
        {
            return false;
        }

        pitches.Sort();
        median = pitches[pitches.Count / 2];
        var avg = 0.0;
        foreach (var p in pitches)
        {
            avg += p;
        }

        avg /= pitches.Count;
        var sum = 0.0;
        foreach (var p in pitches)
        {
            var d = p - avg;
            sum += d * d;
        }

        var std = Math.Sqrt(sum / pitches.Count);
        return std < MaxStdHz;
    }

    private void Trim()
    {
        var horizon = Samples(KeyWindowMs);
        var cut = _now - horizon;
        var drop = 0;
        // Hops are in time order, so the stale ones form a leading block.
        while (drop < _hops.Count && _hops[drop].At < cut)
        {
            drop++;
        }

        if (drop > 0)
        {
            _hops.RemoveRange(0, drop);
        }
    }

    /// <summary>
    /// Clears measurement and correction bookkeeping but not pitch, capture, clock, suspension or
    /// state, which callers set themselves.
    /// </summary>
    private void DropAcquisition()
    {
        _hops.Clear();
        _hasPending = false;
        _pendingDelta = 0;
        _corrections = 0;
        _lockHits = 0;
        _lastLockHitAt = -1;
        _driftStart = -1;
        _lastGoodAt = -1;
        _lastCorrectionAt = -1;
        _movedAt = -1;
        _toneHz = 0;
        _offsetHz = 0;
    }

    /// <summary>
    /// Multiplies in long, so 1500 ms at 48000 Hz gives 72000 without overflow.
    /// </summary>
    private long Samples(int ms) => (long)_rate * ms / 1000;

    /// <summary>
    /// At is the clock after the hop, and Hz 0 marks a rejected hop.
    /// </summary>
    private readonly record struct Hop(long At, double Hz, double Snr, double Narrow, bool Mark);
}

/// <summary>Where the follower stands: nothing keyed, keying seen, moving the dial, locked on the tone, or
/// confirming a tone it locked.</summary>
public enum CwAutoState { Idle, Seen, Tuning, Locked, Verifying }
