/*
 * Checks the contact side of the CW desk: which calls the copy offers, how heard text fills the
 * exchange, how spots and split set the radio, and how logging closes a contact. Each test opens
 * its own desk, drives it with named ops and Morse audio, then reads the resulting JSON snapshot
 * and the rig state. Prepare seeds the data folder before the desk opens, so the spot list and the
 * one-line log are already in place when calls are judged.
 */
using System.Text.Json;

namespace Hcc.Module.Cw.Tests;

public class QsoTests
{
    /// <summary>
    /// Three spots: a CW spot at 7025.7 kHz, an FT8 spot on the same frequency, and a spot with no
    /// mode but "CW 25 WPM" in its comment. Together they test which spots count as CW and where a
    /// speed can come from.
    /// </summary>
    private const string Spots = """
        [{"call":"W1AW","khz":7025.7,"mode":"CW","comment":"20 WPM","ageMin":3,"source":"rbn","spotter":"DL9XX"},
         {"call":"K1FT","khz":7025.7,"mode":"FT8","comment":"","ageMin":1},
         {"call":"DL2XYZ","khz":14025.0,"mode":"","comment":"CW 25 WPM","ageMin":5}]
        """;

    /// <summary>
    /// Seeds a log that already holds W1AW on 40m CW, so that call counts as worked.
    /// </summary>
    private static void Prepare(string data)
    {
        File.WriteAllText(Path.Combine(data, "spots.json"), Spots);
        File.WriteAllText(Path.Combine(data, "log.jsonl"), """{"call":"W1AW","band":"40m","mode":"CW"}""" + "\n");
    }

    [Fact]
    public async Task TheCopyFillsTheQsoAndListsTheCallsWithTheirMarks()
    {
        await using var desk = await Desk.OpenAsync(prepare: Prepare);
        var calls = desk.Snap().GetProperty("qso").GetProperty("calls");
        Assert.Equal("W1AW", calls[0].GetProperty("call").GetString());          // spotted on the frequency, offered anyway
        Assert.True(calls[0].GetProperty("guessed").GetBoolean());
        // K1FT shares the frequency but is spotted in FT8, so it is left out of the call list.
        Assert.DoesNotContain(calls.EnumerateArray(), c => c.GetProperty("call").GetString() == "K1FT");

        // The name is typed before the copy arrives. The checks below show that a typed value is
        // kept (upper-cased), with heard.name false, while the copied QTH sets heard.qth.
        await desk.Op("dx", new { name = "jim" });
        await desk.HearAsync(Desk.Morse("DL1ABC DE W1AW W1AW UR RST 579 579 NAME BOB BOB QTH DENVER K"));
        var snap = desk.Snap();
        var dx = snap.GetProperty("dx");
        Assert.Equal("579", dx.GetProperty("rcvd").GetString());
        Assert.Equal("JIM", dx.GetProperty("name").GetString());                 // typed: kept
        Assert.Equal("DENVER", dx.GetProperty("qth").GetString());
        Assert.True(dx.GetProperty("heard").GetProperty("qth").GetBoolean());
        Assert.False(dx.GetProperty("heard").GetProperty("name").GetBoolean());
        var w1aw = snap.GetProperty("qso").GetProperty("calls")[0];
        Assert.Equal("W1AW", w1aw.GetProperty("call").GetString());
        // The copy is addressed to the desk's own call, and W1AW follows DE, which gives afterDe
        // and toMe. The spotted and worked marks come from the seeded spot list and log.
        Assert.True(w1aw.GetProperty("afterDe").GetBoolean() && w1aw.GetProperty("toMe").GetBoolean());
        Assert.True(w1aw.GetProperty("spotted").GetBoolean() && w1aw.GetProperty("worked").GetBoolean());
        // The heard call is recorded at the spot's frequency: 7025.7 kHz becomes 7_025_700 Hz.
        Assert.Contains(desk.St.Spots is HamCommandCenter.Modules.BenchSpots s ? s.Heard : [], h => h.Call == "W1AW" && h.FreqHz == 7_025_700);

        // Hunting a call already logged on this band and mode reports it as neither a new call nor
        // a new slot. It also starts the exchange fields afresh, so the typed name is cleared.
        await desk.Op("hunt", new { call = "w1aw" });
        var need = desk.Snap().GetProperty("qso").GetProperty("book").GetProperty("need");
        Assert.False(need.GetProperty("newCall").GetBoolean());
        Assert.False(need.GetProperty("newSlot").GetBoolean());
        Assert.Equal("", desk.Snap().GetProperty("dx").GetProperty("name").GetString());
    }

    [Fact]
    public async Task ContestSetsFillTheirOwnExchangeFromTheCopy()
    {
        await using (var desk = await Desk.OpenAsync())
        {
            await desk.Op("set", new { id = "cwt" });
            // In the cwt set, the name and number after TU go into name and qth: BOB and 1234.
            await desk.HearAsync(Desk.Morse("DL1ABC TU BOB 1234"));
            var dx = desk.Snap().GetProperty("dx");
            Assert.Equal(("BOB", "1234"), (dx.GetProperty("name").GetString(), dx.GetProperty("qth").GetString()));
        }
        await using (var desk = await Desk.OpenAsync())
        {
            await desk.Op("set", new { id = "lzdx" });
            // In lzdx, the cut 5NN is read as 599 and the number after it lands in qth, leaving
            // name empty.
            await desk.HearAsync(Desk.Morse("DL1ABC 5NN 28"));
            var dx = desk.Snap().GetProperty("dx");
            Assert.Equal(("599", "28", ""), (dx.GetProperty("rcvd").GetString(), dx.GetProperty("qth").GetString(), dx.GetProperty("name").GetString()));
        }
    }

    [Fact]
    public async Task SpotGoesToTheStationAtItsSpeed()
    {
        await using var desk = await Desk.OpenAsync(prepare: Prepare);
        await desk.Op("spot", new { call = "DL2XYZ" });
        // The spot at 14025.0 kHz puts the dial at 14_024_300, 700 Hz below it. The 25 WPM is
        // taken from the spot comment even though the mode field is empty.
        await Desk.Until(() => desk.St.Rig.FreqHz == 14_024_300);
        var snap = desk.Snap();
        Assert.Equal("DL2XYZ", snap.GetProperty("dx").GetProperty("call").GetString());
        Assert.Equal(25, snap.GetProperty("wpm").GetInt32());
    }

    [Fact]
    public async Task SplitByTheRadioOrByRitAndFromTheHintInTheCopy()
    {
        await using (var desk = await Desk.OpenAsync())
        {
            // From the default dial of 7_025_000, 2 kHz up puts the radio's split transmit at
            // 7_027_000.
            await desk.Op("split", new { khz = 2 });
            await Desk.Until(() => desk.St.Rig.SplitTxHz == 7_027_000);
            Assert.Equal("radio", desk.Snap().GetProperty("split").GetProperty("by").GetString());
            await desk.Op("split", new { khz = 0 });
            await Desk.Until(() => desk.St.Rig.SplitTxHz == 0);
            // 80 kHz is outside the accepted range, so it is refused with the range given in the
            // reply text.
            var far = await desk.Op("split", new { khz = 80 });
            Assert.Equal("SPLIT: between 0.2 and 50 kHz", far.Text);
        }
        await using (var desk = await Desk.OpenAsync(canSplit: false))
        {
            // "UP 2" in the copy is kept as a hint of 2000 Hz, not acted on.
            await desk.HearAsync(Desk.Morse("QRZ UP 2"));
            Assert.Equal(2000, desk.Snap().GetProperty("split").GetProperty("hint").GetInt32());
            // Without radio split, the hint is carried out with RIT. The dial moves up 2000 Hz to
            // transmit on 7_027_000, and RIT at -2000 keeps reception on 7_025_000. Setting hz 0
            // later undoes both.
            Assert.True((await desk.Op("split", new { hint = true })).Success);
            await Desk.Until(() => desk.St.Rig.RitHz == -2000 && desk.St.Rig.FreqHz == 7_027_000);
            Assert.Equal("rit", desk.Snap().GetProperty("split").GetProperty("by").GetString());
            await desk.Op("split", new { hz = 0 });
            await Desk.Until(() => desk.St.Rig.RitHz == 0 && desk.St.Rig.FreqHz == 7_025_000);
        }
    }

    [Fact]
    public async Task LogWritesTheQsoClosesItOnTheBoardAndMovesTheSerialOn()
    {
        await using var desk = await Desk.OpenAsync();
        await desk.Op("log");
        Assert.Equal("logNeedsCall", desk.Note);

        await desk.Op("set", new { id = "test" });
        await desk.Op("contest", new { nr = 41 });
        await desk.Op("dx", new { call = "W1AW", rcvd = "559", qth = "ct" });
        // The copy at 22 WPM supplies the speed in the logged comment. The typed 559 stays as the
        // received report rather than the copied 5NN.
        await desk.HearAsync(Desk.Morse("DL1ABC 5NN 12", wpm: 22));
        var reply = await desk.Op("log");
        Assert.Equal("W1AW → LOG", reply.Text);
        Assert.Equal("logged", desk.Note);
        var line = JsonDocument.Parse(File.ReadLines(Path.Combine(desk.Data, "log.jsonl")).Single()).RootElement;
        Assert.Equal("559", line.GetProperty("rstRcvd").GetString());
        Assert.Equal("HCC CW 22 WPM · QTH CT", line.GetProperty("comment").GetString());
        var snap = desk.Snap();
        var qso = snap.GetProperty("board").GetProperty("qsos")[0];
        Assert.True(qso.GetProperty("Closed").GetBoolean());
        Assert.Equal("W1AW", qso.GetProperty("Logged").GetString());
        // Logging moves the serial from 41 to 42, and the exchange call is cleared for the next
        // contact.
        Assert.Equal(42, snap.GetProperty("sets").GetProperty("nr").GetInt32());
        Assert.Equal("", snap.GetProperty("dx").GetProperty("call").GetString());

        await desk.Op("dx", new { call = "W1AW" });
        // Logging the same call again is refused as a duplicate.
        await desk.Op("log");
        Assert.Equal("logDup", desk.Note);

        File.Delete(Path.Combine(desk.Data, "log.jsonl"));
        Directory.CreateDirectory(Path.Combine(desk.Data, "log.jsonl"));     // the book cannot write
        await desk.Op("dx", new { call = "K1ABC" });
        await desk.Op("log");
        Assert.Equal("logFail", desk.Note);
        // When the log write fails, the exchange is kept, so the call is still there for another
        // try.
        Assert.Equal("K1ABC", desk.Snap().GetProperty("dx").GetProperty("call").GetString());
    }
}
