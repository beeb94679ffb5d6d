/*
 * Tests operating flows end to end on a Desk: the live keyboard, macros, an ESM run from QRL
 * through CQ to the log, QRL answers, and auto CQ. What was sent is read two ways: from board
 * lines marked tx by SentLines, or by decoding the bench's transmitted audio with a fresh CwCopy
 * in Copy.
 */
using System.Text.Json;
using Hcc.Module.Cw;

namespace Hcc.Module.Cw.Tests;

public class OperatingTests
{
    private static string[] SentLines(Desk desk) =>
        [.. desk.Snap().GetProperty("board").GetProperty("qsos").EnumerateArray()
            .SelectMany(q => q.GetProperty("lines").EnumerateArray())
            .Where(l => l.GetProperty("tx").GetBoolean()).Select(l => l.GetProperty("text").GetString()!)];

    private static string Copy(Desk desk)
    {
        // The copy gets half a second of silence before the bench's tx audio and two seconds after
        // it, so that the last word can end.
        var copy = new CwCopy(12000, 700, 40);
        copy.Push(new short[6000]);
        copy.Push(desk.St.AudioBench.Tx);
        copy.Push(new short[12000 * 2]);
        return copy.Text;
    }

    [Fact]
    public async Task LiveKeyboardSendsEachFinishedWordAndFlushesTheRest()
    {
        await using var desk = await Desk.OpenAsync();
        await desk.Op("tx", new { wpm = 40 });
        await desk.Op("live", new { on = true });
        // Only finished words go out, so "cq te" sends just CQ.
        await desk.Op("type", new { text = "cq te" });
        await Desk.Until(() => desk.Snap().GetProperty("tx").GetProperty("sending").GetString() == "CQ");
        await desk.Op("type", new { text = "cq test " });
        // The flush sends the unfinished word as well and leaves the live text empty.
        await desk.Op("type", new { text = "cq test de", flush = true });
        var live = desk.Snap().GetProperty("live");
        Assert.Equal("", live.GetProperty("text").GetString());
        await Desk.Until(() => !desk.Sending);
        Assert.Equal("CQ TEST DE", Copy(desk));
    }

    [Fact]
    public async Task MacrosFillTheirPlaceholdersOrSayWhatIsMissing()
    {
        // The callbook gives DL1ABC the value 28, which the lzdx set later uses as its exchange.
        await using var desk = await Desk.OpenAsync(prepare: data => File.WriteAllText(Path.Combine(data, "callbook.txt"), "DL1ABC 28\n"));
        await desk.Op("macro", new { n = 2 });
        Assert.Equal("macroNeeds", desk.Note);
        // Macro 2 needs a call, and none is set yet.
        Assert.Equal("CALL", desk.Snap().GetProperty("note").GetProperty("arg").GetString());
        await desk.Op("macro-set", new { n = 5, label = "hi", text = "de {mycall} {name}" });
        // The stored text is uppercased.
        Assert.Equal("DE {MYCALL} {NAME}", desk.Snap().GetProperty("macros")[4].GetProperty("text").GetString());
        await desk.Op("dx", new { call = "W1AW", name = "John" });
        await desk.Op("macro", new { n = 5 });
        await Desk.Until(() => desk.Snap().GetProperty("tx").GetProperty("sending").GetString() == "DE DL1ABC JOHN");
        await desk.Op("abort");
        await desk.Op("macro-reset");
        // The reset puts slot 5 back to its default text.
        Assert.Equal("{MYCALL}", desk.Snap().GetProperty("macros")[4].GetProperty("text").GetString());

        await desk.Op("set", new { id = "test" });
        await desk.Op("contest", new { exch = "{NR}", nr = 7 });
        // Under the test set, a number of 7 is sent as 007 after the 5NN report.
        Assert.Equal("W1AW 5NN 007", desk.M.MacroText(5, out _) + " " + desk.M.MacroText(2, out _));

        await desk.Op("set", new { id = "lzdx" });
        await Desk.Until(() => desk.Snap().GetProperty("sets").GetProperty("exch").GetString() == "28");
        Assert.Equal("5NN 28", desk.M.MacroText(2, out _));
    }

    [Fact]
    public async Task EnterRunsTheQsoFromQrlAndCqToTheLog()
    {
        await using var desk = await Desk.OpenAsync();
        // A short listening window, so the run reaches its CQ quickly.
        desk.M.QrlListenMs = 200;
        await desk.Op("tx", new { wpm = 40 });
        await desk.Op("esm", new { on = true, run = true });
        await desk.Op("enter");
        await Desk.Until(() => SentLines(desk).Length == 3 && !desk.Sending, 30000);
        // Two QRL? calls go out before the CQ.
        Assert.Equal(["QRL? DE DL1ABC", "QRL? DE DL1ABC", "CQ CQ DE DL1ABC DL1ABC K"], SentLines(desk));

        await desk.Op("dx", new { call = "W1AW" });
        await desk.Op("enter");
        // The first enter sends the report and the second sends the TU with <SK> and logs the QSO;
        // afterwards the dx call is cleared.
        await desk.Op("enter");
        await Desk.Until(() => SentLines(desk).Length == 5);
        Assert.Equal(["W1AW DE DL1ABC UR RST 599 599 KN", "W1AW TU 73 DE DL1ABC <SK>"], SentLines(desk)[3..]);
        Assert.Contains("\"call\":\"W1AW\"", File.ReadAllText(Path.Combine(desk.Data, "log.jsonl")));
        Assert.Equal("", desk.Snap().GetProperty("dx").GetProperty("call").GetString());
    }

    [Fact]
    public async Task QrlIsAnsweredByTheWordsHeardAfterIt()
    {
        Assert.True(CwModule.QrlAnswer(" R R"));
        Assert.True(CwModule.QrlAnswer("YES QRL"));
        // A lone C counts as an answer, while a leading ? does not.
        Assert.True(CwModule.QrlAnswer("C"));
        Assert.False(CwModule.QrlAnswer("CQ DE W1AW"));
        Assert.False(CwModule.QrlAnswer("TNX FER CALL"));
        Assert.False(CwModule.QrlAnswer("?R"));

        await using var desk = await Desk.OpenAsync();
        await desk.Op("qrl");
        await Desk.Until(() => SentLines(desk).Length == 1);
        Assert.Equal("QRL? DE DL1ABC", SentLines(desk)[0]);
    }

    [Fact]
    public async Task AutoCqCallsAgainUntilTheOperatorActs()
    {
        await using var desk = await Desk.OpenAsync();
        // The CQ repeats 300 ms after the last one finished.
        desk.M.AutoCqMs = 300;
        await desk.Op("tx", new { wpm = 40 });
        await desk.Op("autocq", new { on = true });
        await desk.Op("send", new { text = "CQ DL1ABC" });
        await Desk.Until(() => SentLines(desk).Length >= 3, 20000);
        await desk.Op("abort");
        await Task.Delay(1500);
        int after = SentLines(desk).Length;
        await Task.Delay(1500);
        // After the abort, no CQ is sent during a further 1.5 s.
        Assert.Equal(after, SentLines(desk).Length);
        Assert.All(SentLines(desk), l => Assert.Equal("CQ DL1ABC", l));
    }
}
