/*
 * Runs the whole module end to end: a desk is opened, synthetic Morse audio is played into it, and
 * the JSON snapshot is expected to carry the copied text, a received line on the first QSO of the
 * board, a speed near 20 wpm and a loaded decoder.
 */
using HamCommandCenter.Modules;

namespace Hcc.Module.Cw.Tests;

public class CopyTests
{
    [Fact]
    public async Task ReceiveAudioIsCopiedIntoTheTextAndOntoTheBoard()
    {
        await using var desk = await Desk.OpenAsync();
        await desk.HearAsync(Desk.Morse("CQ CQ DE W1AW W1AW K"));
        var snap = desk.Snap();
        Assert.Equal("CQ CQ DE W1AW W1AW K", snap.GetProperty("text").GetString()!.Trim());
        var line = snap.GetProperty("board").GetProperty("qsos")[0].GetProperty("lines")[0];
        Assert.False(line.GetProperty("tx").GetBoolean());
        Assert.Equal("CQ CQ DE W1AW W1AW K", line.GetProperty("text").GetString());
        // A speed window from 18 to 22 tolerates estimation error around the generated speed.
        Assert.InRange(snap.GetProperty("wpm").GetInt32(), 18, 22);
        Assert.True(snap.GetProperty("decoder").GetProperty("loaded").GetBoolean());
    }
}
