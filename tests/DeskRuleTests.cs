/*
 * Tests the module's sending rules and QSO board through Desk. Each test opens a fresh module in
 * its own temp folder, issues ops by name and reads the outcome from the snapshot's note, sending
 * and board fields. The rules covered are a CQ held until a second press, the ESM enter key in
 * search-and-pounce, a heard QRL answer ending a run, and the board opening new QSOs.
 */
namespace Hcc.Module.Cw.Tests;

public class DeskRuleTests
{
    [Fact]
    public async Task ACqOnASpecialSegmentOrJustAfterSomethingWasHeardNeedsASecondPress()
    {
        // At this dial the desk notes segment "qrp" on the first CQ and sends nothing. The same CQ
        // pressed again goes out.
        await using (var desk = await Desk.OpenAsync(dialHz: 7_029_300))
        {
            await desk.Op("send", new { text = "CQ DL1ABC" });
            Assert.Equal(("segment", "qrp"), (desk.Note, desk.Snap().GetProperty("note").GetProperty("arg").GetString()));
            Assert.False(desk.Sending);
            await desk.Op("send", new { text = "CQ DL1ABC" });
            Assert.True(desk.Sending);
        }
        await using (var desk = await Desk.OpenAsync())
        {
            // The copied DE W1AW makes the frequency count as just heard.
            await desk.HearAsync(Desk.Morse("DE W1AW", tailS: 1.5));
            await desk.HearAsync(new short[960]);                  // the next block notes that the copy grew
            await desk.Op("send", new { text = "TU" });             // only a CQ is held back
            Assert.True(desk.Sending);
            await desk.Op("abort");
            // Waits until the abort has stopped the sending before pressing CQ, so the CQ is
            // judged on its own.
            await Desk.Until(() => !desk.Sending);
            await desk.Op("send", new { text = "CQ DL1ABC" });
            Assert.Equal("busy", desk.Note);
            await desk.Op("send", new { text = "CQ DL1ABC" });
            Assert.True(desk.Sending);
        }
    }

    [Fact]
    public async Task SearchAndPounceCallsThenSendsTheExchangeAndAPartialCallGoesOutAsAQuestion()
    {
        await using var desk = await Desk.OpenAsync();
        await desk.Op("esm", new { on = true, run = false });
        // With run off, the enter key starts at macro 2, which notes macroNeeds until a call is
        // set.
        Assert.Equal([2], desk.M.EsmNext().Keys);
        await desk.Op("enter");
        Assert.Equal("macroNeeds", desk.Note);
        await desk.Op("dx", new { call = "W1AW" });
        await desk.Op("enter");
        // Once a call is set, enter moves on to macro 3, and that step writes the log.
        Assert.Equal([3], desk.M.EsmNext().Keys);
        Assert.True(desk.M.EsmNext().Logs);
        await Desk.Until(() => desk.Snap().GetProperty("tx").GetProperty("sending").GetString() == "W1AW DE DL1ABC DL1ABC KN");
        await desk.Op("abort");
        await desk.Op("dx", new { call = "W1A?" });
        // A call containing ? sets the partial flag, and the next enter sends only the partial
        // call as a question.
        Assert.True(desk.Snap().GetProperty("sets").GetProperty("esm").GetProperty("partial").GetBoolean());
        await Desk.Until(() => !desk.Sending);
        await desk.Op("enter");
        await Desk.Until(() => desk.Snap().GetProperty("tx").GetProperty("sending").GetString() == "W1A?");
    }

    [Fact]
    public async Task AQrlAnsweredFromTheFrequencyStopsTheCq()
    {
        await using var desk = await Desk.OpenAsync();
        // A four-second listening window leaves time for the QRL to be heard; 40 WPM keeps our own
        // sending short.
        desk.M.QrlListenMs = 4000;
        await desk.Op("tx", new { wpm = 40 });
        await desk.Op("esm", new { on = true, run = true });
        await desk.Op("enter");
        await Desk.Until(() => desk.Sending);
        await Desk.Until(() => !desk.Sending);
        await Task.Delay(400);                                      // our own tail is not copied
        await desk.HearAsync(Desk.Morse("QRL", tailS: 1.5));
        // After the qrlBusy note, the run must not go on to send its CQ, and the qrl flag must be
        // cleared.
        await Desk.Until(() => desk.Note == "qrlBusy", 8000);
        await Task.Delay(500);
        Assert.False(desk.Sending);
        Assert.False(desk.Snap().GetProperty("practice").GetProperty("qrl").GetBoolean());
    }

    [Fact]
    public async Task TheBoardStartsANewQsoOnAnotherFrequencyOrStation()
    {
        await using var desk = await Desk.OpenAsync();
        await desk.HearAsync(new short[48000]);
        desk.M.BoardRx("CQ DE W1AW", 100);
        desk.M.BoardTx("W1AW DE DL1ABC");
        desk.M.BoardRx("R", 50);                                   // copied before what was sent: goes in front of it
        var qsos = desk.Snap().GetProperty("board").GetProperty("qsos");
        // The R given the smaller second argument is placed before the sent line in the same QSO.
        Assert.Equal(["CQ DE W1AW R", "W1AW DE DL1ABC"], qsos[0].GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("text").GetString()));

        await desk.Op("dx", new { call = "W1AW" });
        await desk.Op("dx", new { call = "K1ABC" });               // another station: the QSO so far is closed
        qsos = desk.Snap().GetProperty("board").GetProperty("qsos");
        Assert.Equal(2, qsos.GetArrayLength());
        // The closed QSO keeps its place, and the new one carries K1ABC.
        Assert.True(qsos[0].GetProperty("Closed").GetBoolean());
        Assert.Equal("K1ABC", qsos[1].GetProperty("Dx").GetString());

        desk.M.BoardRx("QRZ", 200);
        await desk.Op("step", new { hz = 300 });
        // Waits for the rig to move 300 Hz, so that the next copy counts as another frequency and
        // opens a third QSO.
        await Desk.Until(() => desk.St.Rig.FreqHz == 7_025_300);
        desk.M.BoardRx("CQ TEST", 300);
        qsos = desk.Snap().GetProperty("board").GetProperty("qsos");
        Assert.Equal(3, qsos.GetArrayLength());
        Assert.Equal(7026.0, qsos[2].GetProperty("hz").GetDouble());
    }
}
