/*
 * Checks how the tuning ops and the automatic follower place the radio. The first test chains ops
 * whose offsets build on each other, from a 700 Hz pitch onward. The second feeds audio in chunks
 * and switches to the centred signal once the dial has moved, so the follower sees its own
 * correction. The third shows that during a run a station is netted by RIT, and that moving off
 * the CQ frequency ends the run.
 */
namespace Hcc.Module.Cw.Tests;

public class TuningTests
{
    [Fact]
    public async Task TheTuningOpsPutTheRadioWhereTheyShould()
    {
        await using var desk = await Desk.OpenAsync();
        var rig = desk.St.Rig;
        var band = await desk.Op("band", new { band = "20 m" });
        // The band op replies with mode, dial and band, and 20 m puts the dial at 14_029_300.
        Assert.Equal("USB 14029.300 · 20m", band.Text);
        Assert.Equal(14_029_300, rig.FreqHz);
        await desk.Op("qsy-band", new { carrier = 7_030_000, band = "40m" });
        // The dial is placed 700 Hz below the carrier: 7_030_000 becomes 7_029_300.
        Assert.Equal(7_029_300, rig.FreqHz);
        await desk.Op("tune", new { hz = 7_025_000, mode = "CW" });
        await Desk.Until(() => rig.FreqHz == 7_024_300);
        await desk.Op("step", new { hz = 100 });
        await Desk.Until(() => rig.FreqHz == 7_024_400);
        // A station heard at 800 Hz is 100 Hz above pitch, so the dial goes up 100, placing the
        // station at 7_025_200.
        await desk.Op("net", new { af = 800 });
        await Desk.Until(() => rig.FreqHz == 7_024_500);
        // The new pitch keeps that station: 7_025_200 minus 750 gives 7_024_450.
        await desk.Op("ear", new { pitch = 750 });
        await Desk.Until(() => rig.FreqHz == 7_024_450);
        Assert.Equal(750, desk.Snap().GetProperty("pitch").GetInt32());

        await desk.Op("mode", new { mode = "LSB" });
        Assert.Equal("LSB", rig.Mode);
        await desk.Op("usb");
        await Desk.Until(() => rig.Mode == "USB");

        await desk.Op("width", new { hz = 250 });
        Assert.Equal(250, desk.Snap().GetProperty("width").GetInt32());
        // A request of 300 Hz is not kept as asked, and 500 comes back.
        await desk.Op("width", new { hz = 300 });
        Assert.Equal(500, desk.Snap().GetProperty("width").GetInt32());

        await desk.Op("cat-level", new { lvl = "KEYSPD", value = 30 });
        Assert.Equal(30, desk.Snap().GetProperty("txWpm").GetInt32());
        await desk.Op("cat-level", new { lvl = "CWPITCH", value = 600 });
        Assert.Equal(600, desk.Snap().GetProperty("pitch").GetInt32());
        // A CW pitch level sets the desk pitch and is also noted on the rig.
        Assert.Equal(600, rig.NotedPitch);
    }

    [Fact]
    public async Task TheFollowerCentresTheStationAndTheSpeedFollowsIt()
    {
        await using var desk = await Desk.OpenAsync();
        long dial = desk.St.Rig.FreqHz;
        // A station 100 Hz above the pitch, heard 100 Hz lower once the dial has moved up to it.
        var above = Desk.Morse("CQ CQ DE W1AW W1AW W1AW K", wpm: 28, pitch: 800);
        var centred = Desk.Morse("CQ CQ DE W1AW W1AW W1AW K", wpm: 28, pitch: 700);
        // The audio goes in 960-sample chunks, and the copy is drained every fifth chunk. Once the
        // dial is 50 Hz up, the centred audio replaces the 800 Hz tone.
        for (int i = 0; i < above.Length; i += 960)
        {
            var heard = desk.St.Rig.FreqHz - dial >= 50 ? centred : above;
            desk.M.OnRx(heard.AsSpan(i, Math.Min(960, heard.Length - i)), HamCommandCenter.Modules.RxSource.Radio);
            if (i % 4800 == 0) await desk.M.DrainCopyAsync();
        }
        await desk.M.DrainRxAsync();
        // The dial ends about 100 Hz up, the send speed follows the copied 28 WPM, and the
        // follower reports locked.
        Assert.InRange(desk.St.Rig.FreqHz - dial, 90, 110);
        var snap = desk.Snap();
        Assert.Equal(28, snap.GetProperty("txWpm").GetInt32());
        Assert.Equal("locked", snap.GetProperty("auto").GetProperty("state").GetString());

        await desk.Op("auto", new { on = false });
        // Turning the follower off is stored as "0". A station at 600 Hz heard afterwards leaves
        // the dial alone.
        Assert.Equal("0", desk.St.Store.Get("autoTune", ""));
        dial = desk.St.Rig.FreqHz;
        await desk.HearAsync(Desk.Morse("CQ CQ DE W1AW W1AW W1AW K", wpm: 28, pitch: 600));
        Assert.Equal(dial, desk.St.Rig.FreqHz);
    }

    [Fact]
    public async Task InARunAStationIsTunedWithRitAndLeavingTheCqFrequencyEndsTheRun()
    {
        await using var desk = await Desk.OpenAsync();
        await desk.Op("tx", new { wpm = 40 });
        await desk.Op("send", new { text = "CQ TEST DL1ABC" });
        await Desk.Until(() => !desk.Sending);
        // A CQ at 40 WPM starts a run at the tone frequency: dial 7_025_000 plus 700 gives
        // 7_025_700.
        Assert.Equal(7_025_700, desk.Snap().GetProperty("practice").GetProperty("run").GetInt64());
        await desk.Op("net", new { af = 900 });
        // During the run, netting a station at 900 Hz goes into RIT (+200), and the dial stays
        // put.
        await Desk.Until(() => desk.St.Rig.RitHz == 200);
        Assert.Equal(7_025_000, desk.St.Rig.FreqHz);

        // Stepping 1500 Hz leaves the CQ frequency. This ends the run with a toSp note, turns off
        // the run flag in the esm set, and clears RIT.
        await desk.Op("step", new { hz = 1500 });
        await Desk.Until(() => desk.St.Rig.FreqHz == 7_026_500);
        Assert.Equal("toSp", desk.Note);
        Assert.False(desk.Snap().GetProperty("sets").GetProperty("esm").GetProperty("run").GetBoolean());
        await Desk.Until(() => desk.St.Rig.RitHz == 0);
    }
}
