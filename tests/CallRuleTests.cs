/*
 * Checks how candidate calls are pulled from copied words, how CW spots are filtered, merged and
 * matched to the running call, and how the SCP list is parsed, queried and loaded from disk. Each
 * fact drives the static helpers directly with hand-built word lists, spot records or temporary
 * files, so no desk or audio is involved.
 */
using HamCommandCenter.Modules;
using Hcc.Module.Cw;

namespace Hcc.Module.Cw.Tests;

public class CallRuleTests
{
    /// <summary>
    /// Splits on single spaces only, so two adjacent spaces would hand the finder an empty word.
    /// </summary>
    private static string[] W(string text) => text.Split(' ');

    [Fact]
    public void CallsFoldStutteredReadingsAndLeanOnSpots()
    {
        // Three readings go in, yet one candidate seen twice is expected. The off-by-one W1AV is
        // absorbed rather than listed. The call follows DE, and the line is addressed to my call,
        // which is itself never returned.
        var calls = CwCalls.Find(W("DL1ABC DE W1AW W1AW W1AV K"), "DL1ABC");
        var w1aw = Assert.Single(calls);
        Assert.Equal(("W1AW", 2, true, true), (w1aw.Call, w1aw.Seen, w1aw.AfterDe, w1aw.ToMe));

        // A copy one letter off a spot on the frequency is folded onto the spot; a partial names the one spot it fits.
        calls = CwCalls.Find(W("DE K1ABD K1ABD"), "DL1ABC", onFrequency: ["K1ABC"]);
        Assert.Equal("K1ABC", calls[0].Call);
        Assert.True(calls[0].Spotted);
        // The underscore stands for a letter that was not read. OK_XYZ fits both OK1XYZ and
        // OK2XYZ, so no OK call is expected. OK1XY has another length and does not count as a
        // second fit.
        calls = CwCalls.Find(W("DE OK_XYZ"), "", onBand: ["OK1XYZ", "OK2XYZ", "OK1XY"]);
        Assert.DoesNotContain(calls, c => c.Call.StartsWith("OK"));
        // Fixing the digit leaves OK1XYZ as the only fit, and the result is flagged as guessed
        // rather than read.
        calls = CwCalls.Find(W("DE OK1_YZ"), "", onBand: ["OK1XYZ", "OK2XYZ"]);
        Assert.Equal("OK1XYZ", calls[0].Call);
        Assert.True(calls[0].Guessed);
        // My own call is never a candidate, nor is a report, a power or a frequency.
        Assert.Empty(CwCalls.Find(W("DE DL1ABC/P 5NN 599 100W 7MHZ"), "DL1ABC"));
        // The distance is expected to weigh some letter swaps as cheaper than others, not just
        // count edits. Dropping a trailing letter costs 1.
        Assert.True(CwCalls.Distance("W1AW", "W1AV") < CwCalls.Distance("W1AW", "W1AT"));
        Assert.Equal(1, CwCalls.Distance("W1AW", "W1A"));
        // With a bound of 1, a far-apart pair only has to come back above the bound, not as its
        // exact distance.
        Assert.True(CwCalls.DistanceWithin("DL1ABC", "W1AW", 1) > 1);
    }

    private static readonly BenchBands Bands = new();
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// Each spot is timed ageMin minutes before the shared Now, so the ages seen by Pick are exact
    /// whole minutes.
    /// </summary>
    private static SpotInfo Spot(string call, double khz, string mode = "CW", string comment = "", int ageMin = 1) =>
        new(call, khz, mode, comment, Now.AddMinutes(-ageMin), 10, "rbn", "DL9XX");

    [Fact]
    public void SpotsKeepOneRowPerStationOnTheCwPartOfTheBand()
    {
        // An empty mode on the CW segment counts as CW. An FT8 comment on 14074 does not. A "cw"
        // comment counts even at 14200, outside the segment. An explicit SSB mode excludes the
        // spot even inside the segment.
        Assert.True(CwSpots.IsCw(Spot("W1AW", 14025, mode: ""), Bands));                            // on the CW segment
        Assert.False(CwSpots.IsCw(Spot("W1AW", 14074, mode: "", comment: "FT8 -10"), Bands));
        Assert.True(CwSpots.IsCw(Spot("W1AW", 14200, mode: "", comment: "cw 25 wpm"), Bands));
        Assert.False(CwSpots.IsCw(Spot("W1AW", 14025, mode: "SSB"), Bands));
        Assert.Equal(25, CwSpots.WpmOf("cw 25 wpm"));
        // A speed of 99 WPM is rejected as 0 rather than passed through.
        Assert.Equal(0, CwSpots.WpmOf("99 WPM"));

        var now = Now;
        // "w1aw" and "W1AW " are expected to merge into one W1AW row that keeps the 2-minute-old
        // spot at 7026.1. The 60-minute spot is expected to be dropped. The same-band W1AW is
        // expected ahead of the fresher K1ABC, with SameBand judged against the 7 025 000 Hz dial.
        var picked = CwSpots.Pick([Spot("w1aw", 7025.3, ageMin: 9), Spot("W1AW ", 7026.1, ageMin: 2), Spot("K1ABC", 14030, ageMin: 1),
                                   Spot("OLD1A", 7020, ageMin: 60)], now, 7_025_000, Bands);
        Assert.Equal(["W1AW", "K1ABC"], picked.Select(s => s.Call));
        Assert.Equal((7026.1, 2, true), (picked[0].Khz, picked[0].AgeMin, picked[0].SameBand));
        Assert.False(picked[1].SameBand);
        // W1AW at 7026.1 kHz is 100 Hz from the 7 026 000 Hz dial and is expected to count as on
        // frequency.
        Assert.Equal(["W1AW"], CwSpots.OnFrequency(picked, 7_026_000));

        // The running call spotted here is pinned; otherwise one near call is handed over, and a tie hands none.
        var here = CwSpots.Pick([Spot("W1AW", 7025.0), Spot("W1AV", 7025.1)], now, 7_025_000, Bands);
        // When the running call is itself spotted here, it is pinned and nothing is handed over.
        Assert.Equal(("W1AW", null), (CwSpots.OnCaller("W1AW", 7_025_000, here).Pinned?.Call, CwSpots.OnCaller("W1AW", 7_025_000, here).Handover));
        Assert.Equal("W1AV", CwSpots.OnCaller("W1AU", 7_025_000, [.. here.Where(s => s.Call == "W1AV")]).Handover?.Call);
        // W1AU matches neither spot exactly. The one near call, W1AV, is expected as the handover
        // whether or not W1AW is also in the list.
        Assert.Equal("W1AV", CwSpots.OnCaller("W1AU", 7_025_000, here).Handover?.Call);
        var two = CwSpots.Pick([Spot("W1AUX", 7025.0), Spot("W1AUZ", 7025.1)], now, 7_025_000, Bands);
        // W1AUX and W1AUZ are equally close to W1AU, so the tie yields no handover.
        Assert.Null(CwSpots.OnCaller("W1AU", 7_025_000, two).Handover);
    }

    [Fact]
    public void TheScpListKnowsCallsAndNamesTheOneCloseNeighbour()
    {
        // The comment line, "bad!" and the too-short "AB" are expected to be dropped, leaving five
        // entries.
        var scp = CwScp.Parse(["# MASTER.SCP", "W1AW", "K1ABC", "K1ABD", "DL2XYZ", "W1AW/P", "bad!", "AB"]);
        Assert.Equal(5, scp.Count);
        // The lookup is expected to ignore case and a portable prefix.
        Assert.True(scp.Known("dl/w1aw"));
        // A call already on the list is not its own neighbour.
        Assert.Null(scp.Near("W1AW"));
        Assert.Equal("DL2XYZ", scp.Near("DL2XYX"));
        Assert.Null(scp.Near("DL3XYZ"));                 // another number is another station
        Assert.Null(scp.Near("K1ABE"));                  // two neighbours just as close

        string dir = Path.Combine(Path.GetTempPath(), "scp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "cw"));
        try
        {
            File.WriteAllLines(CwScp.PathIn(dir), ["W1AW", "K1ABC"]);
            Assert.Null(CwScp.Load(CwScp.PathIn(dir)));  // too short a list to trust
            // The calls are K, then the digit i%10, then A, then letters from i/10%26 and i/260.
            // The triple is unique for i below 1500, so all 1500 calls differ. For example, i=1499
            // gives K9ATF.
            File.WriteAllLines(CwScp.PathIn(dir), Enumerable.Range(0, 1500).Select(i => "K" + i % 10 + "A" + (char)('A' + i / 10 % 26) + (char)('A' + i / 260)));
            // The same data is loaded through the file holder, which takes the directory from a
            // callback.
            Assert.Equal(1500, new CwScpFile(() => dir).Current?.Count);
        }
        finally { Directory.Delete(dir, true); }
    }
}
