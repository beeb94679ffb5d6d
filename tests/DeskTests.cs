/*
 * Tests desk features end to end through Desk: recording, the audio spectrum in Live, lab capture,
 * clearing, tx keying settings, and the empty state after deactivation. Each test drives ops, then
 * checks files under the desk's data folder or fields of Snapshot and Live.
 */
using System.Text.Json;
using HamCommandCenter.Modules;

namespace Hcc.Module.Cw.Tests;

public class DeskTests
{
    [Fact]
    public async Task RecSavesTheAudioWithTheWordsCopied()
    {
        await using var desk = await Desk.OpenAsync();
        await desk.Op("rec", new { on = true });
        Assert.True(desk.Snap().GetProperty("rec").GetProperty("on").GetBoolean());
        await desk.HearAsync(Desk.Morse("CQ DE W1AW K"));
        await desk.Op("rec", new { on = false });
        string file = desk.Snap().GetProperty("rec").GetProperty("file").GetString()!;
        string folder = Path.Combine(desk.Data, "cw", "rec");
        Assert.EndsWith(".wav", file);
        string stem = Path.Combine(folder, Path.GetFileNameWithoutExtension(file));
        var pcm = Hcc.Module.Cw.CwPcmCapture.ReadWav(stem + ".wav", out int rate);
        Assert.Equal(48000, rate);
        // The Morse plus its two-second noise tail has to be well over five seconds at 48 kHz.
        Assert.True(pcm.Length > 48000 * 5);
        Assert.Contains("CQ DE W1AW K", File.ReadAllText(stem + ".copia.txt"));
        Assert.Equal("CQ DE W1AW K", JsonDocument.Parse(File.ReadAllText(stem + ".json")).RootElement.GetProperty("text").GetString());
    }

    [Fact]
    public async Task WfPutsTheAudioSpectrumInLive()
    {
        // The bench plays back this rx audio, a run of T's at 1000 Hz with no noise.
        await using var desk = await Desk.OpenAsync(rx: Desk.Morse("TTTTTTTT", wpm: 10, pitch: 1000, noise: 0));
        // af stays null until the wf op turns it on.
        Assert.Equal(JsonValueKind.Null, JsonSerializer.SerializeToElement(desk.M.Live()).GetProperty("af").ValueKind);
        await desk.Op("wf", new { on = true });
        int[] af = [];
        await Desk.Until(() =>
        {
            af = [.. JsonSerializer.SerializeToElement(desk.M.Live()).GetProperty("af").EnumerateArray().Select(e => e.GetInt32())];
            return af.Length == CwModule.AfShowBins && af.Max() > 80;
        });
        // The bins cover 0 to 2800 Hz, so the index of the strongest bin times 2800 / AfShowBins
        // must land within 50 Hz of the 1000 Hz tone.
        Assert.InRange(Array.IndexOf(af, af.Max()) * 2800.0 / CwModule.AfShowBins, 950, 1050);
    }

    [Fact]
    public async Task LabModeCapturesAMinuteAndKeepsALiveLog()
    {
        // store.json with lab set to "1" turns on lab mode before the module starts.
        await using var desk = await Desk.OpenAsync(prepare: data => File.WriteAllText(Path.Combine(data, "store.json"), """{"lab":"1"}"""));
        await desk.HearAsync(new short[48000 * 61]);
        string lab = Path.Combine(desk.Data, "cw", "lab");
        var pcm = Hcc.Module.Cw.CwPcmCapture.ReadWav(Path.Combine(lab, "capture.wav"), out int rate);
        // 61 seconds are fed, but the capture keeps exactly 60 s, which is 2_880_000 samples.
        Assert.Equal(48000 * 60, pcm.Length);
        Assert.Contains("dial=7025000", File.ReadAllText(Path.Combine(lab, "live.log")));
    }

    [Fact]
    public async Task ClearEmptiesTheBoardAndCopyAndTxSetsTheKeying()
    {
        await using var desk = await Desk.OpenAsync();
        await desk.HearAsync(Desk.Morse("CQ DE W1AW K"));
        await desk.Op("clear");
        var snap = desk.Snap();
        Assert.Equal("", snap.GetProperty("text").GetString());
        Assert.Equal(0, snap.GetProperty("board").GetProperty("qsos").GetArrayLength());
        // Clearing empties the text and the board and raises gen to 1.
        Assert.Equal(1, snap.GetProperty("board").GetProperty("gen").GetInt32());

        await desk.Op("tx", new { wpm = 30, rise = 20, edge = "blackman", weight = 55, ratio = 3.5, word = 6, lead = 40, tail = 50, farnsworth = 18, level = 80 });
        var key = desk.Snap().GetProperty("keying");
        Assert.Equal(30, desk.Snap().GetProperty("txWpm").GetInt32());
        Assert.Equal(10, key.GetProperty("rise").GetDouble());                  // held to 4..10 ms
        Assert.Equal("blackman", key.GetProperty("edge").GetString());
        Assert.Equal((55, 3.5, 6, 40, 50, 18, 80), (key.GetProperty("weight").GetInt32(), key.GetProperty("ratio").GetDouble(),
            key.GetProperty("word").GetInt32(), key.GetProperty("lead").GetInt32(), key.GetProperty("tail").GetInt32(),
            key.GetProperty("farnsworth").GetInt32(), key.GetProperty("level").GetInt32()));
        // A level of 80 is asserted to give a keying amplitude of 24000.
        Assert.Equal(24000, desk.M.Keying().Amp);
    }

    [Fact]
    public async Task SnapshotAndLiveShowTheDeskOnlyWhileActive()
    {
        // Without await using, so the test can dispose the desk itself and then read Snapshot and
        // Live.
        var desk = await Desk.OpenAsync();
        var snap = desk.Snap();
        // Compared with CwContests.Now at the same moment, so the check holds on any day.
        Assert.Equal(Hcc.Module.Cw.CwContests.Now(DateTimeOffset.UtcNow), snap.GetProperty("sets").GetProperty("contest").GetString());
        Assert.Equal("qso", snap.GetProperty("sets").GetProperty("id").GetString());
        Assert.Equal(8, snap.GetProperty("macros").GetArrayLength());
        var live = JsonSerializer.SerializeToElement(desk.M.Live());
        Assert.Equal(700, live.GetProperty("pitch").GetInt32());
        Assert.Equal(JsonValueKind.Array, live.GetProperty("tones").ValueKind);
        await desk.DisposeAsync();
        // After deactivation both Snapshot and Live return null.
        Assert.Null(desk.M.Snapshot());
        Assert.Null(desk.M.Live());
    }
}
