// Stand-in for the desk host's station: a bench with no radio attached. It does what ../shared/host-api.md marks
// "(bench)": a rig that holds its dial, mode, RIT and split; receive audio and I/Q played from memory in real time;
// transmit audio kept and saved as a WAV; a store, a QSO log and spots in files under the data folder.
using System.Diagnostics;
using System.Text.Json;

namespace HamCommandCenter.Modules;

public sealed class BenchOptions
{
    public string MyCall { get; init; } = "";
    public string DataRoot { get; init; } = "";
    /// <summary>Receive audio, 48 kHz mono; played once in real time, then silence. Null: no audio is played.</summary>
    public short[]? Rx { get; init; }
    /// <summary>I/Q, interleaved, as floats in -1..1; null: no I/Q feed.</summary>
    public float[]? Iq { get; init; }
    public int IqRate { get; init; } = 48000;
    /// <summary>The radio keys CW itself over CAT (its own keyer) rather than taking a tone on USB.</summary>
    public bool Keyer { get; init; }
    public long DialHz { get; init; } = 7_025_000;
    /// <summary>The mode the rig starts in; empty for the desk's own (USB, or CW with the keyer).</summary>
    public string Mode { get; init; } = "";
    public bool CanSplit { get; init; } = true;
    public TextWriter Out { get; init; } = Console.Out;
}

public sealed class BenchStation : IStation, IStationInfo, IStore, ILog, IMap, IGeo, IRadio, IClock, IDisposable
{
    private readonly BenchOptions _o;
    private readonly Dictionary<string, string> _store;
    private readonly string _storePath;

    public BenchStation(BenchOptions options)
    {
        _o = options;
        Directory.CreateDirectory(options.DataRoot);
        _storePath = Path.Combine(options.DataRoot, "store.json");
        _store = File.Exists(_storePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_storePath)) ?? new()
            : new();
        Bands = new BenchBands();
        Rig = new BenchRig(this, options);
        AudioBench = new BenchAudio(options, Rig);
        Spots = new BenchSpots(options);
        Book = new BenchBook(options.DataRoot, Bands);
        Drive = new BenchDrive();
        IqBench = new BenchIq(options);
    }

    public BenchRig Rig { get; }
    public BenchAudio AudioBench { get; }
    public BenchDrive Drive { get; }
    public BenchIq IqBench { get; }

    public IStationInfo Info => this;
    public string MyCall => _o.MyCall;
    public string DataRoot => _o.DataRoot;
    public IStore Store => this;
    public ILog Log => this;
    public IMap Map => this;
    public IGeo Geo => this;
    public ISpots Spots { get; }
    public ILogBook Book { get; }
    public IRadio Radio => this;

    public void Changed() { }                       // a page would repaint from Snapshot() and Live()
    public void Status(string text) => Print("status: " + text);
    public void Flash(string text) => Print("flash: " + text);
    public string T(string key, string fallback) => fallback;
    internal void Print(string line) { lock (_o.Out) _o.Out.WriteLine(line); }

    public string Get(string key, string fallback) { lock (_store) return _store.TryGetValue(key, out var v) ? v : fallback; }
    public void Set(string key, string value)
    {
        lock (_store)
        {
            _store[key] = value;
            File.WriteAllText(_storePath, JsonSerializer.Serialize(_store));
        }
    }

    void ILog.Info(string text) => Print("info: " + text);
    void ILog.Warn(string text) => Print("warn: " + text);
    void IMap.Focus(string call, string? label) => Print("map: " + call);
    void IMap.Clear() { }
    public DxccInfo Dxcc(string call) => new(false, "");

    public IClock Clock => this;
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public IBandPlan Bands { get; }
    public IRig Cat => Rig;
    public IAudio Audio => AudioBench;
    public IPtt Ptt => Rig;
    public ITxDrive TxDrive => Drive;
    public IAfFeed Af => AudioBench;
    public IIqFeed Iq => IqBench;

    public void Dispose() { AudioBench.Dispose(); IqBench.Dispose(); }
}

/// <summary>The HF bands with their CW dials, IBP beacon and QRP spots.</summary>
public sealed class BenchBands : IBandPlan
{
    // band, low, high, CW dial, end of the CW segment, QRP centre, beacon (0: none)
    private static readonly (string Band, long Lo, long Hi, long Dial, long CwEnd, long Qrp, long Beacon)[] Plan =
    [
        ("160m", 1_810_000, 2_000_000, 1_830_000, 1_838_000, 1_836_000, 0),
        ("80m", 3_500_000, 3_800_000, 3_530_000, 3_570_000, 3_560_000, 0),
        ("40m", 7_000_000, 7_200_000, 7_030_000, 7_040_000, 7_030_000, 0),
        ("30m", 10_100_000, 10_150_000, 10_116_000, 10_130_000, 10_116_000, 0),
        ("20m", 14_000_000, 14_350_000, 14_030_000, 14_070_000, 14_060_000, 14_100_000),
        ("17m", 18_068_000, 18_168_000, 18_086_000, 18_095_000, 18_086_000, 18_110_000),
        ("15m", 21_000_000, 21_450_000, 21_030_000, 21_070_000, 21_060_000, 21_150_000),
        ("12m", 24_890_000, 24_990_000, 24_906_000, 24_915_000, 24_906_000, 24_930_000),
        ("10m", 28_000_000, 29_700_000, 28_030_000, 28_070_000, 28_060_000, 28_200_000),
    ];

    public string NameOf(long hz) => Plan.FirstOrDefault(p => hz >= p.Lo && hz <= p.Hi).Band ?? "";
    public bool IsAmateur(long hz) => NameOf(hz).Length > 0;
    public long DialHz(string band, string mode) => Plan.FirstOrDefault(p => p.Band == band).Dial;

    public string CwSegment(long hz)
    {
        var p = Plan.FirstOrDefault(p => hz >= p.Lo && hz <= p.Hi);
        if (p.Band is null) return "";
        if (p.Beacon > 0 && Math.Abs(hz - p.Beacon) <= 500) return "beacon";
        if (Math.Abs(hz - p.Qrp) <= 1_000) return "qrp";
        if (hz < p.Lo + 10_000 && p.Band is "20m" or "15m" or "10m") return "dx";
        return hz > p.CwEnd ? "other" : "";
    }
}

/// <summary>A rig that holds its dial, mode, RIT and split, keys text for the time it takes, and a PTT.</summary>
public sealed class BenchRig(BenchStation st, BenchOptions o) : IRig, IPtt
{
    private long _pttUntil;
    private int _keyerBusy;
    private CancellationTokenSource? _keyerCts;

    public long FreqHz { get; private set; } = o.DialHz;
    public string Mode { get; set; } = o.Mode.Length > 0 ? o.Mode : o.Keyer ? "CW" : "USB";
    public bool CwKeyer => o.Keyer;
    public bool CanSplit { get; set; } = o.CanSplit;
    public long SplitTxHz { get; private set; }
    public int RitHz { get; private set; }
    public int CwPitch { get; private set; } = 700;
    public int NotedPitch { get; private set; }
    /// <summary>Each text the radio's keyer sent, with its speed.</summary>
    public List<(string Text, int Wpm)> KeyerSent { get; } = [];
    public bool Keyed => Environment.TickCount64 < Interlocked.Read(ref _pttUntil);
    public bool Transmitting => Keyed || Volatile.Read(ref _keyerBusy) != 0;

    public bool IsAmateurHz(long hz) => st.Bands.IsAmateur(hz);
    public void ShowDial(long hz, string mode) { }
    public bool TryFastFreq(long hz) { FreqHz = hz; return true; }

    public Task<string> TuneWorkAsync(long hz, string mode, int widthHz)
    {
        if (hz > 0) FreqHz = hz;
        if (!string.IsNullOrEmpty(mode)) Mode = mode;
        return Task.FromResult("");
    }

    public Task<string> TuneUsbAudioAsync(long hz, int widthHz) => TuneWorkAsync(hz, "USB", widthHz);
    public Task<string> EnsureCwCleanAsync() => Task.FromResult("");

    public async Task HaltIfRadiatingAsync()
    {
        if (!Transmitting) return;
        await StopCwTextAsync();
        await ReleaseAsync("");
    }

    public Task<string> SetRitAsync(int hz) { RitHz = hz; return Task.FromResult(""); }

    public Task<string> SetSplitAsync(long txHz)
    {
        if (!CanSplit) return Task.FromResult("this radio has no split");
        SplitTxHz = txHz;
        return Task.FromResult("");
    }

    public Task<string> SetCwPitchAsync(int hz) { CwPitch = hz; return Task.FromResult(""); }
    public void NoteCwPitch(int hz) => NotedPitch = hz;

    public async Task<string> SendCwTextAsync(string text, int wpm, CancellationToken ct)
    {
        lock (KeyerSent) KeyerSent.Add((text, wpm));
        st.Print("keyer: " + text + " (" + wpm + " WPM)");
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _keyerCts = cts;
        Interlocked.Exchange(ref _keyerBusy, 1);
        // About 50 dot units for every six characters, as in PARIS and its word space.
        int ms = (int)(1200.0 / Math.Max(5, wpm) * text.Length * 50 / 6);
        try { await Task.Delay(ms, cts.Token); }
        catch (OperationCanceledException) { }
        finally { Interlocked.Exchange(ref _keyerBusy, 0); }
        return "";
    }

    public Task StopCwTextAsync()
    {
        try { _keyerCts?.Cancel(); } catch (ObjectDisposedException) { }
        return Task.CompletedTask;
    }

    public Task<string> KeyAsync(string owner, TimeSpan hold)
    {
        Interlocked.Exchange(ref _pttUntil, Environment.TickCount64 + (long)hold.TotalMilliseconds);
        return Task.FromResult("");
    }

    public Task ReleaseAsync(string owner)
    {
        Interlocked.Exchange(ref _pttUntil, 0);
        return Task.CompletedTask;
    }
}

/// <summary>Receive audio played in real time into the attached sink in 20 ms blocks, transmit audio kept, and
/// spectrum lines of what is played. The recording was made at the dial the bench started on: as the dial and RIT
/// move, its tones move the other way, as a radio's would.</summary>
public sealed class BenchAudio(BenchOptions o, BenchRig rig) : IAudio, IAfFeed, IDisposable
{
    private const int Taps = 255;                       // the Hilbert transformer that gives the shift its quadrature
    private static readonly double[] Hilbert = [.. Enumerable.Range(0, Taps).Select(i =>
    {
        int n = i - Taps / 2;
        return n % 2 == 0 ? 0 : 2 / (Math.PI * n) * (0.54 + 0.46 * Math.Cos(2 * Math.PI * n / Taps));
    })];
    private readonly double[] _hist = new double[Taps];
    private int _at;
    private double _phase;

    public const int Rate = 48000, Block = 960, TxRate = 12000;
    private readonly List<short> _tx = [];
    private readonly short[] _recent = new short[2048];
    private IRxSink? _sink;
    private Thread? _player;
    private volatile bool _stop;
    private int _afHolders;
    private long _afSeq;

    public long Played;
    public AfLine? Latest { get; private set; }
    public bool Available => o.Rx is not null;
    public bool IsOpen => true;
    public bool Hear => true;
    public string EnsureOpen() => "";
    public string Diag() => $"bench rx={Interlocked.Read(ref Played) / (double)Rate:0.0}s tx={TxSeconds:0.0}s";
    public double TxSeconds { get { lock (_tx) return _tx.Count / (double)TxRate; } }
    public short[] Tx { get { lock (_tx) return [.. _tx]; } }
    public void CancelTx() { }
    public void WriteTx12k(ReadOnlySpan<short> pcm) { lock (_tx) foreach (var s in pcm) _tx.Add(s); }

    public string Attach(string owner, IRxSink sink, bool copy)
    {
        _sink = sink;
        if (o.Rx is not null && _player is null)
        {
            _player = new Thread(Play) { IsBackground = true, Name = "bench rx" };
            _player.Start();
        }
        return "";
    }

    public void Detach(string owner) => _sink = null;

    private void Play()
    {
        var rx = o.Rx!;
        var clock = Stopwatch.StartNew();
        var block = new short[Block];
        while (!_stop)
        {
            while (Interlocked.Read(ref Played) + Block <= clock.ElapsedMilliseconds * (Rate / 1000))
            {
                long at = Interlocked.Read(ref Played);
                Array.Clear(block);
                if (at < rx.Length) Array.Copy(rx, at, block, 0, (int)Math.Min(Block, rx.Length - at));
                Shift(block, o.DialHz - rig.FreqHz - rig.RitHz);
                _sink?.OnRx(block, RxSource.Radio);
                Array.Copy(_recent, Block, _recent, 0, _recent.Length - Block);
                Array.Copy(block, 0, _recent, _recent.Length - Block, Block);
                long n = Interlocked.Add(ref Played, Block);
                if (Volatile.Read(ref _afHolders) > 0 && n % (Block * 5) == 0) Latest = Spectrum();
            }
            Thread.Sleep(5);
        }
    }

    /// <summary>Moves every tone of the block by 'hz': the real part of the analytic signal turned at that rate.</summary>
    private void Shift(short[] block, long hz)
    {
        double step = 2 * Math.PI * hz / Rate;
        for (int k = 0; k < block.Length; k++)
        {
            _hist[_at] = block[k];
            _at = (_at + 1) % Taps;
            if (hz == 0) continue;
            double q = 0;
            for (int i = 0; i < Taps; i++) q += Hilbert[Taps - 1 - i] * _hist[(_at + i) % Taps];
            double x = _hist[(_at + Taps / 2) % Taps];
            _phase = (_phase + step) % (2 * Math.PI);
            block[k] = (short)Math.Clamp(x * Math.Cos(_phase) - q * Math.Sin(_phase), short.MinValue, short.MaxValue);
        }
    }

    /// <summary>256 bins from 0 to 3000 Hz over the last 2048 samples, -90..0 dBFS as 0..255.</summary>
    private AfLine Spectrum()
    {
        const int bins = 256, high = 3000;
        var level = new byte[bins];
        for (int k = 0; k < bins; k++)
        {
            double w = 2 * Math.PI * k * high / bins / Rate, re = 0, im = 0;
            for (int i = 0; i < _recent.Length; i++) { re += _recent[i] * Math.Cos(w * i); im += _recent[i] * Math.Sin(w * i); }
            double amp = Math.Sqrt(re * re + im * im) / (_recent.Length / 2.0) / 32768.0;
            level[k] = (byte)Math.Clamp((20 * Math.Log10(amp + 1e-9) + 90) * 255 / 90, 0, 255);
        }
        return new AfLine(++_afSeq, level, high);
    }

    public IDisposable Request(string owner)
    {
        Interlocked.Increment(ref _afHolders);
        return new Release(() => Interlocked.Decrement(ref _afHolders));
    }

    public void Dispose() { _stop = true; _player?.Join(1000); }
}

internal sealed class Release(Action release) : IDisposable
{
    private int _done;
    public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) release(); }
}

/// <summary>I/Q played in real time, 20 ms a block, centred on the dial the bench started on; silence after it ends.</summary>
public sealed class BenchIq(BenchOptions o) : IIqFeed, IDisposable
{
    private volatile bool _stop;
    private Thread? _player;
    public bool Available => o.Iq is not null;
    public string Source => Available ? "bench" : "none";

    public IDisposable Request(string owner, IIqSink sink)
    {
        var iq = o.Iq ?? throw new InvalidOperationException("no I/Q on this bench");
        long centre = o.DialHz;                         // where the recording was made
        bool held = true;
        _player = new Thread(() =>
        {
            int block = o.IqRate / 50 * 2;
            var buf = new float[block];
            var clock = Stopwatch.StartNew();
            long sent = 0;
            bool first = true;
            while (!_stop && held)
            {
                while (held && sent / 2 + block / 2 <= clock.ElapsedMilliseconds * o.IqRate / 1000)
                {
                    Array.Clear(buf);
                    if (sent < iq.Length) Array.Copy(iq, sent, buf, 0, (int)Math.Min(block, iq.Length - sent));
                    sink.OnIq(new IqHeader(o.IqRate, centre, o.IqRate * 2 / 5, first, Source), buf);
                    first = false;
                    sent += block;
                }
                Thread.Sleep(5);
            }
        }) { IsBackground = true, Name = "bench iq" };
        _player.Start();
        return new Release(() => held = false);
    }

    public void Dispose() { _stop = true; _player?.Join(1000); }
}

public sealed class BenchDrive : ITxDrive
{
    public int Level { get; private set; } = 50;
    public bool Auto => false;
    public string Band => "";
    public event Action<int>? LevelChanged;

    public string SetLevel(int level)
    {
        Level = Math.Clamp(level, 0, 100);
        LevelChanged?.Invoke(Level);
        return "";
    }
}

/// <summary>Spots read from spots.json under the data folder: [{"call","khz","mode","comment","ageMin","snr","source","spotter"}].
/// Heard reports are printed and kept.</summary>
public sealed class BenchSpots(BenchOptions o) : ISpots
{
    public List<HeardReport> Heard { get; } = [];
#pragma warning disable CS0067 // the bench's spot list only changes with its file
    public event Action? Changed;
#pragma warning restore CS0067

    public IReadOnlyList<SpotInfo> Current()
    {
        string path = Path.Combine(o.DataRoot, "spots.json");
        if (!File.Exists(path)) return [];
        var now = DateTimeOffset.UtcNow;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        string S(JsonElement e, string n) => e.TryGetProperty(n, out var p) ? p.GetString() ?? "" : "";
        double D(JsonElement e, string n) => e.TryGetProperty(n, out var p) ? p.GetDouble() : 0;
        return [.. doc.RootElement.EnumerateArray().Select(e => new SpotInfo(S(e, "call"), D(e, "khz"), S(e, "mode"), S(e, "comment"),
            now.AddMinutes(-D(e, "ageMin")), (int)D(e, "snr"), S(e, "source"), S(e, "spotter")))];
    }

    public void ReportHeard(HeardReport report)
    {
        lock (Heard) Heard.Add(report);
        lock (o.Out) o.Out.WriteLine($"heard: {report.Call} {report.FreqHz} {report.Mode} {report.Snr} dB");
    }
}

/// <summary>The QSO log as JSON lines in log.jsonl under the data folder, and callbook zones from callbook.txt
/// ("CALL ITU-ZONE" a line).</summary>
public sealed class BenchBook(string dataRoot, IBandPlan bands) : ILogBook
{
    private readonly object _gate = new();
    private string LogPath => Path.Combine(dataRoot, "log.jsonl");
    public bool Ready => true;

    public Task<BookEntry?> LookupAsync(string call, CancellationToken ct)
    {
        string path = Path.Combine(dataRoot, "callbook.txt");
        var line = File.Exists(path)
            ? File.ReadLines(path).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).FirstOrDefault(p => p.Length >= 2 && p[0] == call)
            : null;
        return Task.FromResult(line is null ? null : (BookEntry?)new BookEntry(call, int.TryParse(line[1], out int z) ? z : null));
    }

    private List<(string Call, string Band, string Mode)> Read()
    {
        lock (_gate)
        {
            if (!File.Exists(LogPath)) return [];
            return [.. File.ReadLines(LogPath).Where(l => l.Length > 0).Select(l =>
            {
                var e = JsonDocument.Parse(l).RootElement;
                return (e.GetProperty("call").GetString() ?? "", e.GetProperty("band").GetString() ?? "", e.GetProperty("mode").GetString() ?? "");
            })];
        }
    }

    public bool Worked(string call, string band, string mode) => Read().Any(q => q.Call == call && q.Band == band && q.Mode == mode);

    public NeedInfo Needed(string call, string band, string mode, string? slot)
    {
        var log = Read().Where(q => q.Call == call).ToList();
        return new NeedInfo("", true, false, !log.Any(q => q.Band == band), !log.Any(q => q.Band == band && q.Mode == mode), log.Count == 0, false);
    }

    public Task<LogResult> WriteAsync(QsoDraft d, CancellationToken ct)
    {
        string band = bands.NameOf(d.FreqHz);
        if (Worked(d.Call, band, d.Mode)) return Task.FromResult(new LogResult(LogStatus.Duplicate, ""));
        var line = JsonSerializer.Serialize(new
        {
            call = d.Call, band, mode = d.Mode, freqHz = d.FreqHz, rstSent = d.RstSent, rstRcvd = d.RstRcvd,
            start = d.StartUtc, end = d.EndUtc, name = d.Name, qth = d.Qth, comment = d.Comment,
        });
        lock (_gate) File.AppendAllText(LogPath, line + Environment.NewLine);
        return Task.FromResult(new LogResult(LogStatus.Logged, ""));
    }
}
