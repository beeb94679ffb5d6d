using System.Text.Json;
using HamCommandCenter.Modules;
using Hcc.Module.Cw;

namespace Hcc.Module.Cw.Tests;

/// <summary>The host's part in a test: a bench station in a fresh data folder and the real CwModule, started and
/// activated as the host does it.</summary>
internal sealed class Desk : IAsyncDisposable
{
    public BenchStation St { get; }
    public CwModule M { get; } = new();
    public string Data { get; }

    private Desk(BenchOptions o) { St = new BenchStation(o); Data = o.DataRoot; }

    public static async Task<Desk> OpenAsync(bool keyer = false, string mode = "", bool canSplit = true, short[]? rx = null,
                                             Action<string>? prepare = null, string call = "DL1ABC", long dialHz = 7_025_000)
    {
        string data = Path.Combine(Path.GetTempPath(), "cw-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        prepare?.Invoke(data);
        var d = new Desk(new BenchOptions
        {
            MyCall = call, DataRoot = data, Keyer = keyer, Mode = mode, CanSplit = canSplit, Rx = rx, DialHz = dialHz,
            Out = TextWriter.Null,
        });
        await d.M.StartAsync(d.St);
        await d.M.ActivateAsync(ActivationReason.User, default);
        await Until(() => d.Snap().GetProperty("decoder").GetProperty("loaded").GetBoolean());
        return d;
    }

    public async Task<ModuleReply> Op(string op, object? msg = null)
    {
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(msg ?? new { }));
        return await M.HandleAsync(op, doc.RootElement);
    }

    public JsonElement Snap() => JsonSerializer.SerializeToElement(M.Snapshot());
    public string Note => Snap().GetProperty("note").GetProperty("code").GetString()!;
    public bool Sending => Snap().GetProperty("sending").GetBoolean();

    /// <summary>Hands the audio to OnRx as the host does, in 20 ms blocks at 48 kHz, and waits for the copy.</summary>
    public async Task HearAsync(short[] pcm)
    {
        for (int i = 0; i < pcm.Length; i += 960) M.OnRx(pcm.AsSpan(i, Math.Min(960, pcm.Length - i)), RxSource.Radio);
        await M.DrainRxAsync();
    }

    public static async Task Until(Func<bool> done, int ms = 15000)
    {
        long end = Environment.TickCount64 + ms;
        while (!done())
        {
            if (Environment.TickCount64 > end) throw new TimeoutException("the desk did not get there");
            await Task.Delay(20);
        }
    }

    /// <summary>Morse at 48 kHz with a little noise, followed by a couple of seconds of the same noise.</summary>
    public static short[] Morse(string text, int wpm = 20, int pitch = 700, int amp = 6000, int noise = 150, int seed = 1, double tailS = 2)
    {
        var tone = MorseUsb.Render(text, new MorseKeying { Wpm = wpm, PitchHz = pitch, Amp = amp, SampleRate = 48000, LeadMs = 600 });
        var rnd = new Random(seed);
        var pcm = new short[tone.Length + (int)(48000 * tailS)];
        for (int i = 0; i < pcm.Length; i++)
            pcm[i] = (short)Math.Clamp((i < tone.Length ? tone[i] : 0) + noise * (rnd.NextDouble() * 2 - 1), short.MinValue, short.MaxValue);
        return pcm;
    }

    public async ValueTask DisposeAsync()
    {
        await M.DeactivateAsync();
        await M.DisposeAsync();
        St.Dispose();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
