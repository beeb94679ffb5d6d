using System.Text;

namespace Hcc.Module.Cw;

/// <summary>
/// The classic ear under CwCopy: hears the tone at its pitch against a noise floor it tracks, measures each mark
/// and space, follows the sender's speed, and reads letters and words from the element timing. With SecondReading a
/// finished word is read again from its runs by CwBeam; in Soft mode words are read by CwBeam alone.
/// </summary>
internal sealed class CwEar
{
    /// <summary>Dit/dah pattern to letter text: MorseUsb's table read the other way, prosigns as "&lt;SK&gt;".</summary>
    public static IReadOnlyDictionary<string, string> Code { get; } = BuildCode();

    private const double OnSnr = 2.5, OffSnr = 1.8;   // linear amplitude ratios over the floor
    private const int DebounceMs = 4;
    private const int Remember = 24;                    // marks the speed is learnt from

    private readonly int _rate, _perMs, _window;
    private double _pitch, _cos = 1, _sin, _stepCos = 1, _stepSin;
    private readonly double[] _i1, _q1, _i2, _q2;
    private double _si1, _sq1, _si2, _sq2;
    private int _at1, _at2, _inMs;
    private double _lastI, _lastQ;

    private double _unit = 60, _dashUnits = 3;
    private double _floor = -1, _peak;
    private long _now, _runStart, _spaceStart, _pendingSince = -1;
    private CwRun _space;                               // the space before the mark now on
    private double _runSnr;
    private int _runN;
    private readonly List<double> _markMs = [];
    private readonly List<CwRun> _wordRuns = [];
    private readonly StringBuilder _pattern = new(), _word = new(), _soft = new();
    private double _letterSnr;
    private int _letterMarks;

    public event Action<string, double>? Letter;
    public event Action<string>? WordEnd;
    public event Action<string>? SoftWord;

    public CwEar(int rate)
    {
        _rate = rate;
        _perMs = Math.Max(1, (int)Math.Round(rate / 1000.0));
        // Two 5 ms moving averages after the mixer: about 200 Hz wide, with the skirts well down.
        _window = Math.Max(4, rate / 200);
        _i1 = new double[_window]; _q1 = new double[_window]; _i2 = new double[_window]; _q2 = new double[_window];
        SetPitch(700);
    }

    public bool Track { get; set; } = true;
    public bool SecondReading { get; set; }
    public bool Soft { get; set; }
    public int Wpm => (int)Math.Round(1200 / _unit);
    public bool MarkOn { get; private set; }
    public int Marks { get; private set; }
    public int Letters { get; private set; }
    public double Snr { get; private set; }
    public double PeakSnr { get; private set; }
    /// <summary>The tone's offset from the pitch, in Hz, as measured over the marks.</summary>
    public double FineHz { get; private set; }
    public string LastWord { get; private set; } = "";
    public string SoftText => _soft.ToString();
    public string SoftPending { get; private set; } = "";
    public string TimingLine => $"unit={_unit:0.0}ms dah={_dashUnits:0.00} floor={_floor:0.0} peak={_peak:0.0}";
    public CwTiming Timing => new(_unit, _dashUnits, 1, 3);

    public void Configure(int pitchHz, int wpm)
    {
        SetPitch(pitchHz);
        _unit = 1200.0 / Math.Clamp(wpm, 5, 60);
        _dashUnits = 3;
        _markMs.Clear();
    }

    public void SetPitch(int hz)
    {
        if (hz == _pitch) return;
        _pitch = hz;
        _stepCos = Math.Cos(2 * Math.PI * hz / _rate);
        _stepSin = Math.Sin(2 * Math.PI * hz / _rate);
    }

    public void Reset()
    {
        _pattern.Clear(); _word.Clear(); _wordRuns.Clear(); _soft.Clear();
        SoftPending = ""; LastWord = "";
        MarkOn = false; _pendingSince = -1; _runStart = _spaceStart = _now; _runSnr = 0; _runN = 0;
        _peak = 0; PeakSnr = 0;
    }

    public void Push(short sample)
    {
        // Mix the pitch down to 0 Hz with a rotating phasor, renormalised now and then.
        double c = _cos, s = _sin;
        _cos = c * _stepCos - s * _stepSin;
        _sin = c * _stepSin + s * _stepCos;
        double i = sample * c, q = -sample * s;
        _si1 += i - _i1[_at1]; _sq1 += q - _q1[_at1];
        _i1[_at1] = i; _q1[_at1] = q;
        _at1 = (_at1 + 1) % _window;
        double a1 = _si1 / _window, b1 = _sq1 / _window;
        _si2 += a1 - _i2[_at2]; _sq2 += b1 - _q2[_at2];
        _i2[_at2] = a1; _q2[_at2] = b1;
        _at2 = (_at2 + 1) % _window;
        if (++_inMs < _perMs) return;
        _inMs = 0;
        double n = Math.Sqrt(_cos * _cos + _sin * _sin);
        _cos /= n; _sin /= n;
        double zi = _si2 / _window, zq = _sq2 / _window;
        Millisecond(2 * Math.Sqrt(zi * zi + zq * zq), zi, zq);
    }

    private void Millisecond(double env, double zi, double zq)
    {
        _now++;
        if (_floor < 0) _floor = Math.Max(env, 0.5);
        double snr = env / _floor;
        Snr = snr;
        PeakSnr = Math.Max(PeakSnr * 0.999, snr);
        _peak = Math.Max(_peak * 0.9995, env);
        double mid = _floor + (_peak - _floor) * (MarkOn ? 0.4 : 0.5);
        bool want = MarkOn ? env >= mid && snr >= OffSnr : env > mid && snr > OnSnr && _now >= 250;
        if (MarkOn)
        {
            // The tone's offset: how far its phase turns in a millisecond.
            double re = zi * _lastI + zq * _lastQ, im = zq * _lastI - zi * _lastQ;
            if (re * re + im * im > 0) FineHz += (Math.Atan2(im, re) * 1000 / (2 * Math.PI) - FineHz) * 0.05;
        }
        // The first quarter second settles the floor on whatever the band holds; after that it rises slowly.
        else if (_now < 250) _floor = Math.Max(0.5, _floor + (env - _floor) * 0.05);
        else if (env < mid) _floor = Math.Max(0.5, _floor + (env - _floor) * (env < _floor ? 0.02 : 0.002));
        (_lastI, _lastQ) = (zi, zq);

        if (want != MarkOn)
        {
            if (_pendingSince < 0) _pendingSince = _now;
            if (_now - _pendingSince >= DebounceMs)
            {
                Turn(_pendingSince);
                _pendingSince = -1;
            }
        }
        else _pendingSince = -1;
        _runSnr += snr; _runN++;

        if (!MarkOn)
        {
            long space = _now - _runStart;
            if (_pattern.Length > 0 && space > 2 * _unit) EndLetter();
            if (_wordRuns.Count > 0 && space > 5 * _unit) EndWord();
        }
    }

    /// <summary>The mark turned on or off at 'at': the run that ended is measured and read.</summary>
    private void Turn(long at)
    {
        double ms = at - _runStart, snr = _runN > 0 ? _runSnr / _runN : Snr;
        var run = new CwRun(MarkOn, ms, snr);
        if (MarkOn && ms < Math.Max(10, 0.3 * _unit))
        {
            // A blip of noise, not an element: the space before it goes on.
            MarkOn = false;
            _runStart = _spaceStart;
            return;
        }
        if (!MarkOn) (_spaceStart, _space) = (_runStart, run);
        if (MarkOn)
        {
            if (_wordRuns.Count > 0) _wordRuns.Add(_space);
            Marks++;
            _pattern.Append(ms < _unit * (1 + _dashUnits) / 2 ? '.' : '-');
            _letterSnr += snr; _letterMarks++;
            _wordRuns.Add(run);
            // Noise keys short, weak marks: only a clear mark of a real speed (60 WPM or slower) teaches it.
            if (snr >= 4 && ms >= 15) Learn(ms);
        }
        MarkOn = !MarkOn;
        _runStart = at;
        _runSnr = 0; _runN = 0;
    }

    /// <summary>Follows the sender's speed: the last marks split into dits and dahs around their geometric middle.</summary>
    private void Learn(double ms)
    {
        _markMs.Add(ms);
        if (_markMs.Count > Remember) _markMs.RemoveAt(0);
        if (!Track || _markMs.Count < 4) return;
        // Marks of two lengths are split between them from the start; marks all alike are judged against the speed held.
        double shortest = _markMs.Min(), longest = _markMs.Max();
        double cut = longest > 2 * shortest ? Math.Sqrt(shortest * longest) : 2 * _unit, dits = 0, dahs = 0;
        int nd = 0, nh = 0;
        for (int pass = 0; pass < 4; pass++)
        {
            dits = dahs = 0; nd = nh = 0;
            foreach (var m in _markMs)
                if (m < cut) { dits += m; nd++; } else { dahs += m; nh++; }
            if (nd == 0 || nh == 0) break;
            cut = Math.Sqrt(dits / nd * (dahs / nh));
        }
        double unit = _unit;
        if (nd > 0 && nh > 0 && dahs / nh > 1.8 * (dits / nd))
        {
            unit = (dits / nd + dahs / nh / 3) / 2;
            _dashUnits = Math.Clamp(dahs / nh / (dits / nd), 2, 4.5);
        }
        else if (nh == 0 && dits / nd < 0.7 * _unit) unit = dits / nd;          // only dits, and quicker than we thought
        else if (nd == 0 && dahs / nh / 3 > 1.4 * _unit) unit = dahs / nh / 3;  // only dahs, and slower
        _unit = Math.Clamp(_unit + (unit - _unit) * 0.5, 1200.0 / 60, 1200.0 / 5);
    }

    private void EndLetter()
    {
        string pattern = _pattern.ToString();
        double snr = _letterMarks > 0 ? _letterSnr / _letterMarks : Snr;
        _pattern.Clear(); _letterSnr = 0; _letterMarks = 0;
        if (!Code.TryGetValue(pattern, out var letter)) return;
        Letters++;
        _word.Append(letter);
        if (Soft) SoftPending = CwBeam.Decode(_wordRuns, Timing, CwLanguage.Shared, out _);
        Letter?.Invoke(letter, snr);
    }

    private void EndWord()
    {
        if (_pattern.Length > 0) EndLetter();
        var runs = _wordRuns.ToArray();
        _wordRuns.Clear();
        LastWord = _word.ToString();
        _word.Clear();
        string read = Soft || SecondReading ? CwBeam.Decode(runs, Timing, CwLanguage.Shared, out _) : "";
        if (Soft)
        {
            SoftPending = "";
            if (read.Length > 0)
            {
                _soft.Append(read).Append(' ');
                if (_soft.Length > 4000) _soft.Remove(0, _soft.Length - 3500);
                SoftWord?.Invoke(read);
            }
        }
        WordEnd?.Invoke(SecondReading ? read : "");
    }

    private static Dictionary<string, string> BuildCode()
    {
        var code = new Dictionary<string, string>(StringComparer.Ordinal);
        for (char c = '!'; c <= 'Z'; c++)
            if (MorseUsb.Pattern(c) is { } p) code[p] = c.ToString();
        // The prosigns the air uses, where they share a pattern with punctuation.
        foreach (var prosign in new[] { "SK", "AR", "KN", "AS" })
            code[string.Concat(prosign.Select(MorseUsb.Pattern))] = "<" + prosign + ">";
        return code;
    }
}
