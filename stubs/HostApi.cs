// Stand-in for the desk host's module API (namespace HamCommandCenter.Modules). The real host program is not in
// this repository: these are only the types and members the CW module uses, as ../shared/host-api.md lists them.
using System.Text.Json;

namespace HamCommandCenter.Modules;

public enum RxSource { Radio, Replay }

public enum ActivationReason { User, Restore }

public interface IRxSink { void OnRx(ReadOnlySpan<short> pcm48, RxSource source); }

public readonly record struct IqHeader(int SampleRate, long CenterHz, int UsableHz, bool Gap, string Source);

public interface IIqSink { void OnIq(in IqHeader header, ReadOnlySpan<float> iq); }

public sealed record ModuleManifest(string Id, string Name)
{
    public static ModuleManifest Parse(string json)
    {
        var root = JsonDocument.Parse(json).RootElement;
        return new(root.GetProperty("id").GetString() ?? "", root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "");
    }
}

public sealed record ModuleReply(bool Success, string Text)
{
    public static ModuleReply Ok { get; } = new(true, "");
    public static ModuleReply Fail(string text) => new(false, text);
    public static ModuleReply Done(string text) => new(true, text);
}

public static class ModuleOps
{
    public static string Unknown(string id, string op) => id + ": unknown op '" + op + "'";
}

/// <summary>The module's side of the host contract, and the calls a host makes on it.</summary>
public abstract class DeskModuleBase(ModuleManifest manifest) : IAsyncDisposable
{
    protected IStation St { get; private set; } = null!;
    public string Id { get; } = manifest.Id;

    public Task StartAsync(IStation station, CancellationToken ct = default)
    {
        St = station;
        return OnStartAsync(ct);
    }

    public Task DeactivateAsync(CancellationToken ct = default) => OnDeactivateAsync(ct);
    public Task PttDroppedAsync(string reason) => OnPttDroppedAsync(reason);

    /// <summary>An op from the host page: tune, mode and band have their own handlers, every other op goes to OnOpAsync.</summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct = default) => op switch
    {
        "tune" => OnTuneAsync(msg, ct),
        "mode" => OnModeAsync(msg, ct),
        "band" => OnBandAsync(msg, ct),
        _ => OnOpAsync(op, msg, ct),
    };

    protected virtual Task OnStartAsync(CancellationToken ct) => Task.CompletedTask;
    public virtual Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    protected virtual Task OnDeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    protected virtual Task OnPttDroppedAsync(string reason) => Task.CompletedTask;
    public virtual object? Snapshot() => null;
    public virtual object? Live() => null;
    protected virtual Task<ModuleReply> OnTuneAsync(JsonElement msg, CancellationToken ct) => Task.FromResult(ModuleReply.Ok);
    protected virtual Task<ModuleReply> OnBandAsync(JsonElement msg, CancellationToken ct) => Task.FromResult(ModuleReply.Ok);
    protected virtual Task<ModuleReply> OnOpAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail(ModuleOps.Unknown(Id, op)));

    /// <summary>Puts the rig in the mode asked for, at its dial.</summary>
    protected virtual async Task<ModuleReply> OnModeAsync(JsonElement msg, CancellationToken ct)
    {
        string err = await St.Radio.Cat.TuneWorkAsync(St.Radio.Cat.FreqHz, Text(msg, "mode").ToUpperInvariant(), 0).ConfigureAwait(false);
        return err.Length == 0 ? ModuleReply.Ok : ModuleReply.Fail(err);
    }

    public virtual ValueTask DisposeAsync() => ValueTask.CompletedTask;

    protected static string Text(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "").Trim() : "";

    protected static bool Long(JsonElement e, string name, out long value)
    {
        value = 0;
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)) return false;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out value)) return true;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out double d)) { value = (long)Math.Round(d); return true; }
        return p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), out value);
    }
}

public interface IStation
{
    IStationInfo Info { get; }
    IStore Store { get; }
    ILog Log { get; }
    IMap Map { get; }
    IGeo Geo { get; }
    ISpots Spots { get; }
    ILogBook Book { get; }
    IRadio Radio { get; }
    void Changed();
    void Status(string text);
    void Flash(string text);
    string T(string key, string fallback);
}

public interface IStationInfo { string MyCall { get; } string DataRoot { get; } }
public interface IStore { string Get(string key, string fallback); void Set(string key, string value); }
public interface ILog { void Info(string text); void Warn(string text); }
public interface IMap { void Focus(string call, string? label); void Clear(); }

public sealed record DxccInfo(bool Found, string Entity);
public interface IGeo { DxccInfo Dxcc(string call); }

public sealed record SpotInfo(string Callsign, double FrequencyKhz, string Mode, string Comment, DateTimeOffset Utc,
                              int Snr, string Source, string Spotter);

public sealed record HeardReport
{
    public string Call { get; init; } = "";
    public long FreqHz { get; init; }
    public int Snr { get; init; }
    public string Mode { get; init; } = "";
}

public interface ISpots
{
    event Action Changed;
    IReadOnlyList<SpotInfo> Current();
    void ReportHeard(HeardReport report);
}

public sealed record BookEntry(string Call, int? ItuZone);

public sealed record NeedInfo(string Entity, bool Ready, bool NewEntity, bool NewBand, bool NewSlot, bool NewCall, bool Lotw);

public sealed record QsoDraft
{
    public string Call { get; init; } = "";
    public long FreqHz { get; init; }
    public string Mode { get; init; } = "";
    public string RstSent { get; init; } = "";
    public string RstRcvd { get; init; } = "";
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset EndUtc { get; init; }
    public string Name { get; init; } = "";
    public string Qth { get; init; } = "";
    public string Comment { get; init; } = "";
}

public enum LogStatus { Logged, Queued, Duplicate, Failed }

public sealed record LogResult(LogStatus Status, string Text)
{
    public bool Ok => Status != LogStatus.Failed;
}

public interface ILogBook
{
    bool Ready { get; }
    Task<BookEntry?> LookupAsync(string call, CancellationToken ct);
    bool Worked(string call, string band, string mode);
    NeedInfo Needed(string call, string band, string mode, string? slot);
    Task<LogResult> WriteAsync(QsoDraft draft, CancellationToken ct);
}

public interface IRadio
{
    IClock Clock { get; }
    IBandPlan Bands { get; }
    IRig Cat { get; }
    IAudio Audio { get; }
    IPtt Ptt { get; }
    ITxDrive TxDrive { get; }
    IAfFeed Af { get; }
    IIqFeed Iq { get; }
}

public interface IClock { DateTimeOffset UtcNow { get; } }

public interface IBandPlan
{
    string NameOf(long hz);
    bool IsAmateur(long hz);
    long DialHz(string band, string mode);
    /// <summary>"beacon", "dx", "qrp", "qrs", "other" (outside the CW segment) or "".</summary>
    string CwSegment(long hz);
}

public interface IRig
{
    long FreqHz { get; }
    string Mode { get; }
    bool CwKeyer { get; }
    bool CanSplit { get; }
    long SplitTxHz { get; }
    bool Transmitting { get; }
    bool IsAmateurHz(long hz);
    void ShowDial(long hz, string mode);
    bool TryFastFreq(long hz);
    Task<string> TuneWorkAsync(long hz, string mode, int widthHz);
    Task<string> TuneUsbAudioAsync(long hz, int widthHz);
    Task<string> EnsureCwCleanAsync();
    Task HaltIfRadiatingAsync();
    Task<string> SetRitAsync(int hz);
    Task<string> SetSplitAsync(long txHz);
    Task<string> SetCwPitchAsync(int hz);
    Task<string> SendCwTextAsync(string text, int wpm, CancellationToken ct);
    Task StopCwTextAsync();
    void NoteCwPitch(int hz);
}

public interface IAudio
{
    string Attach(string owner, IRxSink sink, bool copy);
    void Detach(string owner);
    bool IsOpen { get; }
    string EnsureOpen();
    bool Hear { get; }
    string Diag();
    void CancelTx();
    void WriteTx12k(ReadOnlySpan<short> pcm);
}

public interface IPtt
{
    Task<string> KeyAsync(string owner, TimeSpan hold);
    Task ReleaseAsync(string owner);
}

public interface ITxDrive
{
    int Level { get; }
    bool Auto { get; }
    string Band { get; }
    string SetLevel(int level);
    event Action<int> LevelChanged;
}

/// <summary>One spectrum line of the receive audio: Level 0..255 per bin from 0 to HighHz.</summary>
public sealed record AfLine(long Seq, byte[] Level, int HighHz);

public interface IAfFeed
{
    bool Available { get; }
    AfLine? Latest { get; }
    IDisposable Request(string owner);
}

public interface IIqFeed
{
    bool Available { get; }
    string Source { get; }
    IDisposable Request(string owner, IIqSink sink);
}
