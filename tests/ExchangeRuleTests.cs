/*
 * Tests the pure text rules. CwFields finds report, name and QTH in copied words, and CwCwt and
 * CwLzDx read contest exchanges. CwContests.Now places a time inside a contest window, CwMacros
 * loads, cleans and expands macro keys, and CwModule.SplitIn reads an up or down hint. W splits a
 * line on single spaces.
 */
using Hcc.Module.Cw;

namespace Hcc.Module.Cw.Tests;

public class ExchangeRuleTests
{
    private static string[] W(string text) => text.Split(' ');

    [Fact]
    public void FieldsTakeTheBackedReportTheNameAfterItsLeadInAndATwoWordQth()
    {
        var f = CwFields.Find(W("TNX FER CALL UR RST 5NN 5NN NAME IS HR JOHN JOHN QTH NR NEW YORK BK"));
        // The report is read as 599 from 5NN, with N standing for 9. Name and QTH come after their
        // lead-in words, and the QTH keeps two words.
        Assert.Equal(new CwQsoFacts("599", "JOHN", "NEW YORK"), f);
        // A lone three-digit group is a serial, not a report; trade words are never a name or a place.
        Assert.Equal(CwQsoFacts.None, CwFields.Find(W("NR 579 NAME HR QTH UP")));
        // A stands for 1. A middle 0 or a first digit of 6 gives no report at all.
        Assert.Equal("571", CwFields.Report("57A"));
        Assert.Null(CwFields.Report("509"));
        Assert.Null(CwFields.Report("699"));
        // The report heard last wins a tie.
        Assert.Equal("559", CwFields.Find(W("UR 579 UR 559")).Rst);
    }

    [Fact]
    public void CwtTakesTheLatestNameAndNumberButNeverACall()
    {
        // The latest name and number win. 1TT reads as 100, with T standing for 0. A call such as
        // W1AW gives no number, and when the own call is given, nothing is taken.
        Assert.Equal(("BOB", "1234"), CwCwt.Find(W("CWT W1AW BOB 1234")));
        Assert.Equal(("ANN", "CA"), CwCwt.Find(W("TU JIM 1TT ANN CA")));
        Assert.Equal(("", ""), CwCwt.Find(W("DL1ABC 123 TU 5NN"), "DL1ABC"));
        Assert.Equal("100", CwCwt.Info("1TT"));
        Assert.Equal("0", CwCwt.Info("T0"));
        Assert.Equal("", CwCwt.Info("W1AW"));
    }

    [Fact]
    public void LzDxTakesReportAndZoneAndRunsInItsOwnWindow()
    {
        // 5NN is turned into 599, and the latest report and zone are kept.
        Assert.Equal(("599", "SF"), CwLzDx.Find(W("TU 5NN SF")));
        Assert.Equal(("579", "28"), CwLzDx.Find(W("579 2N 579 28")));
        // 1T gives zone 10, while NN and 91 give no zone.
        Assert.Equal("10", CwLzDx.Zone("1T"));
        Assert.Equal("", CwLzDx.Zone("NN"));
        Assert.Equal("", CwLzDx.Zone("91"));

        var start = CwLzDx.Start(2026);
        // The window opens on 21 November 2026 at 12:00 UTC and is closed 24 hours later.
        Assert.Equal(new DateTimeOffset(2026, 11, 21, 12, 0, 0, TimeSpan.Zero), start);
        Assert.Equal("lzdx", CwContests.Now(start));
        Assert.Equal("", CwContests.Now(start.AddHours(24)));
        // 13Z on a Wednesday is CWT, whatever offset the time carries.
        Assert.Equal("cwt", CwContests.Now(new DateTimeOffset(2026, 12, 16, 15, 30, 0, TimeSpan.FromHours(2))));
        // 03:00Z on the next day is also inside a CWT window, and 14:00Z on the Wednesday is not.
        Assert.Equal("cwt", CwContests.Now(new DateTimeOffset(2026, 12, 17, 3, 0, 0, TimeSpan.Zero)));
        Assert.Equal("", CwContests.Now(new DateTimeOffset(2026, 12, 16, 14, 0, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void MacrosLoadCleanAndExpandWithoutGaps()
    {
        // Loading uppercases the text and folds double spaces. A non-object row falls back to its
        // default, and an empty label is filled, here as RST.
        var keys = CwMacros.Load("""[{"label":"cq","text":"cq  test {mycall}"},7,{"label":"","text":"{CALL} DE {MYCALL} {MYCALL} K"}]""");
        Assert.Equal(new CwMacro("CQ", "CQ TEST {MYCALL}"), keys[0]);
        Assert.Equal(CwMacros.Defaults[1], keys[1]);                                        // a bad row keeps its default
        Assert.Equal(new CwMacro("RST", "{CALL} DE {MYCALL} {MYCALL} K"), keys[2]);         // an operator's own text stays
        // The same text placed in slot 1 under label CALL loads as slot 1's default text.
        Assert.Equal(CwMacros.Defaults[1].Text, CwMacros.Load("""[{"label":"X","text":"x"},{"label":"CALL","text":"{CALL} DE {MYCALL} {MYCALL} K"}]""")[1].Text);
        Assert.Equal(CwMacros.Defaults, CwMacros.Load("{not json"));
        // A 500-character text is cut down to MaxText.
        Assert.Equal(CwMacros.MaxText, CwMacros.Clean("a", new string('E', 500), CwMacros.Defaults[0]).Text.Length);

        // Placeholders match in any case, the call is uppercased, RSTN shortens 599 to 5NN, and
        // extra spaces fold.
        Assert.Equal("W1AW 5NN", CwMacros.Expand("{call}  {RSTN}", "DL1ABC", "w1aw", "599", "", out var missing));
        Assert.Equal("", missing);
        // A blank name empties the whole result and reports NAME as missing.
        Assert.Equal("", CwMacros.Expand("{CALL} {NAME} {FOO}", "DL1ABC", "W1AW", "599", " ", out missing));
        Assert.Equal("NAME", missing);
        // Placeholder forms it does not know are left as written.
        Assert.Equal("{RST1} {MY CALL}", CwMacros.Expand("{RST1} {MY CALL}", "", "", "", "", out missing));
        // 9 is sent as N and 0 as T.
        Assert.Equal("5NT", CwMacros.Cut("590"));
        Assert.True(CwMacros.LooksLikeCall("dl/w4abc/p"));
        Assert.False(CwMacros.LooksLikeCall("AGN?"));
        Assert.Equal(CwMacros.Sets[0], CwMacros.Set("nope"));
    }

    [Fact]
    public void TheSplitHintIsReadFromTheLastWords()
    {
        // A bare UP means 1000 Hz, and a number after it is read in kHz. The last hint wins.
        Assert.Equal(1000, CwModule.SplitIn(W("QRZ UP")));
        Assert.Equal(2000, CwModule.SplitIn(W("UP 2 TU")));
        Assert.Equal(-1500, CwModule.SplitIn(W("DWN1.5")));
        Assert.Equal(-5000, CwModule.SplitIn(W("DOWN 5K")));
        Assert.Equal(1000, CwModule.SplitIn(W("UP QRZ")));
        Assert.Equal(3000, CwModule.SplitIn(W("UP 1 UP 3")));
        Assert.Null(CwModule.SplitIn(W("UP 99")));
        Assert.Null(CwModule.SplitIn(W("UPSIDE")));
        // No hint is read when it is followed by twelve more words.
        Assert.Null(CwModule.SplitIn(W("UP 2 " + string.Join(' ', Enumerable.Repeat("TU", 12)))));
    }
}
