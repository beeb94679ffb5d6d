/*
 * Checks the transmit path. A message is keyed as audio that decodes back to the same text. Sends
 * are refused with a note for bad characters, excess length, a frequency outside the band or on a
 * beacon, or the wrong rig mode. Messages queue up to CwModule.MaxQueued, and abort or a PTT drop
 * by the host empties that queue. With a radio keyer, the text goes to the rig after zero beat and
 * split are applied.
 */
using Hcc.Module.Cw;

namespace Hcc.Module.Cw.Tests;

public class SendTests
{
    [Fact]
    public async Task SendKeysTheMessageAsAToneThatCopiesBack()
    {
        await using var desk = await Desk.OpenAsync();
        // The op succeeds and marks Sending at once, before the key goes down.
        Assert.True((await desk.Op("send", new { text = "CQ DE DL1ABC K" })).Success);
        Assert.True(desk.Sending);
        await Desk.Until(() => desk.St.Rig.Keyed);
        await Desk.Until(() => !desk.Sending);
        Assert.False(desk.St.Rig.Keyed);
        // The transmitted audio is run back through a CwCopy at 700 Hz and 22 WPM. Silence before
        // and after frames the message, so the decoded text can be compared whole.
        var copy = new CwCopy(12000, 700, 22);
        copy.Push(new short[6000]);
        copy.Push(desk.St.AudioBench.Tx);
        copy.Push(new short[12000 * 2]);
        Assert.Equal("CQ DE DL1ABC K", copy.Text);
        // The sent message appears on the board as a line marked tx.
        var board = desk.Snap().GetProperty("board").GetProperty("qsos")[0].GetProperty("lines")[0];
        Assert.True(board.GetProperty("tx").GetBoolean());
    }
}

public class SendRuleTests
{
    [Fact]
    public async Task SendIsRefusedWithANoteWhenItCannotGoOut()
    {
        await using (var desk = await Desk.OpenAsync())
        {
            await desk.Op("send", new { text = "CQ #5" });
            Assert.Equal("badChar", desk.Note);
            // The refusal note names the offending character.
            Assert.Equal("#", desk.Snap().GetProperty("note").GetProperty("arg").GetString());
            await desk.Op("tx", new { wpm = 5 });
            // At 5 WPM, this 59-character text of zeros is refused as tooLong, and nothing starts
            // sending.
            await desk.Op("send", new { text = string.Join(' ', Enumerable.Repeat("0000", 12)) });
            Assert.Equal("tooLong", desk.Note);
            Assert.False(desk.Sending);
        }
        // The tone would go out at 7_200_500 (dial plus 700), so the send is refused as out of
        // band.
        await using (var desk = await Desk.OpenAsync(dialHz: 7_199_800))
        {
            await desk.Op("send", new { text = "TEST" });
            Assert.Equal("outOfBand", desk.Note);
        }
        // The tone would land on 14_100_000, so the send is refused as a beacon frequency.
        await using (var desk = await Desk.OpenAsync(dialHz: 14_099_300))
        {
            await desk.Op("send", new { text = "TEST" });
            Assert.Equal("beacon", desk.Note);
        }
    }

    [Fact]
    public async Task AMessageOffTheDesksModeIsRefusedAndTheModeSetForTheNextTry()
    {
        await using var desk = await Desk.OpenAsync(mode: "CW");
        // Opened in CW, the desk moves the rig to USB by itself. Forcing CW back makes the next
        // send fail with needUsb, and the rig is returned to USB so the retry keys.
        await Desk.Until(() => desk.St.Rig.Mode == "USB");
        desk.St.Rig.Mode = "CW";
        await desk.Op("send", new { text = "TEST" });
        Assert.Equal("needUsb", desk.Note);
        await Desk.Until(() => desk.St.Rig.Mode == "USB");
        await desk.Op("send", new { text = "TEST" });
        Assert.True(desk.Sending);
    }

    [Fact]
    public async Task MessagesQueueBehindTheKeyUpToTheLimitAndAbortEmptiesIt()
    {
        await using var desk = await Desk.OpenAsync();
        // One send more than MaxQueued: the first goes out and all the rest wait.
        for (int i = 0; i <= CwModule.MaxQueued; i++) await desk.Op("send", new { text = "TEST " + i });
        await Desk.Until(() => desk.Snap().GetProperty("tx").GetProperty("sending").GetString() != "");
        var tx = desk.Snap().GetProperty("tx");
        Assert.Equal("TEST 0", tx.GetProperty("sending").GetString());
        Assert.Equal(CwModule.MaxQueued, tx.GetProperty("waiting").GetInt32());
        await desk.Op("send", new { text = "ONE TOO MANY" });
        Assert.Equal("queueFull", desk.Note);

        // Abort drops the waiting messages and releases the key within three seconds.
        await desk.Op("abort");
        await Desk.Until(() => !desk.Sending, 3000);
        Assert.Equal(0, desk.Snap().GetProperty("tx").GetProperty("waiting").GetInt32());
        Assert.False(desk.St.Rig.Keyed);
    }

    [Fact]
    public async Task APttDroppedByTheHostStopsTheKeyWithANote()
    {
        await using var desk = await Desk.OpenAsync();
        await desk.Op("send", new { text = "CQ CQ CQ DE DL1ABC DL1ABC K" });
        await desk.Op("send", new { text = "QUEUED" });
        // A PTT drop reported by the host clears the queued message too, not just the one on the
        // air.
        await desk.M.PttDroppedAsync("PTT timeout");
        await Desk.Until(() => !desk.Sending, 3000);
        var snap = desk.Snap();
        Assert.Equal("dropped", snap.GetProperty("note").GetProperty("code").GetString());
        Assert.Equal(0, snap.GetProperty("tx").GetProperty("waiting").GetInt32());
        Assert.False(desk.St.Rig.Keyed);
    }

    [Fact]
    public async Task TheRadiosKeyerGetsTheTextAfterZeroBeatAndSplit()
    {
        await using var desk = await Desk.OpenAsync(keyer: true);
        await desk.Op("auto", new { on = false });
        // The station is heard at 780 Hz, 80 Hz above the default 700 Hz pitch.
        await desk.HearAsync(Desk.Morse("DE W1AW W1AW", pitch: 780, tailS: 0.3));
        await desk.Op("dx", new { call = "W1AW" });
        var r = await desk.Op("split", new { khz = 1 });
        Assert.Equal("", r.Text);
        await Desk.Until(() => desk.St.Rig.SplitTxHz == 7_026_000);
        long dial = desk.St.Rig.FreqHz;
        await desk.Op("send", new { text = "W1AW DE DL1ABC" });
        await Desk.Until(() => desk.St.Rig.KeyerSent.Count == 1);
        Assert.Equal(("W1AW DE DL1ABC", 22), desk.St.Rig.KeyerSent[0]);
        // Before the text reaches the keyer at 22 WPM, the dial moves up 60 to 100 Hz to zero-beat
        // that station. The split transmit moves with it, staying 1000 Hz above.
        Assert.InRange(desk.St.Rig.FreqHz - dial, 60, 100);
        Assert.Equal(desk.St.Rig.FreqHz + 1000, desk.St.Rig.SplitTxHz);
    }
}
