/*
 * Exercises the receive chain piece by piece: the tone follower that suggests dial corrections,
 * the copy's pitch and speed limits and its noise-word filter, the beam decoder with its word
 * model, the recorder's size cap, and the spectrum binning used by the module. Tone observations,
 * Morse audio and spectrum lines are all synthesised in the test, so every expected number follows
 * from the inputs.
 */
using HamCommandCenter.Modules;
using Hcc.Module.Cw;

namespace Hcc.Module.Cw.Tests;

public class CopyRuleTests
{
    /// <summary>Hops of a keyed tone (dit, gap, dah, gap: 60/60/180/60 ms) as CwCopy observes it.</summary>
    private static void Keyed(CwAutoTune auto, double hz, int ms, double snr = 10)
    {
        // Steps go in 128-sample hops at 48 kHz, about 2.67 ms each. t is the position in a 360 ms
        // cycle: a mark from 0 to 60 ms, a gap to 120 ms, a mark from 120 to 300 ms and a gap to
        // 360 ms. For example, s=3072 gives t=64, which is a gap.
        for (long s = 0; s < ms * 48L; s += 128)
        {
            double t = s / 48.0 % 360;
            bool mark = t < 60 || t is >= 120 and < 300;
            // Gaps report 0 Hz, an SNR of 1 and a low level, so only marks carry the tone.
            auto.Push(new CwToneObs(mark ? hz : 0, mark ? snr : 1, mark ? 0.8 : 0.1, mark), 128);
        }
    }

    [Fact]
    public void TheFollowerCorrectsAKeyedToneLocksAndOnlyThenFollowsDrift()
    {
        var auto = new CwAutoTune(48000);
        auto.Configure(700, 400);
        Keyed(auto, 760, 2000);
        Assert.Equal(CwAutoState.Tuning, auto.State);
        Assert.True(auto.TryTakeCorrection(out int delta));
        // The tone at 760 Hz against the configured 700 Hz gives a correction of 60.
        Assert.Equal(60, delta);
        // After the dial has moved, the tone sits on 700 Hz, and the follower is expected to lock
        // instead of correcting again.
        auto.NoteDialMoved();
        Keyed(auto, 700, 3000);
        Assert.Equal(CwAutoState.Locked, auto.State);
        Assert.False(auto.TryTakeCorrection(out _));
        Keyed(auto, 712, 2000);
        Assert.False(auto.TryTakeCorrection(out _));           // drift must hold for three seconds
        Keyed(auto, 712, 1500);
        // After 3.5 s at 712 Hz the 12 Hz drift is released. The 2 s run on its own was not
        // enough.
        Assert.True(auto.TryTakeCorrection(out delta));
        Assert.Equal(12, delta);

        var carrier = new CwAutoTune(48000);
        // A steady carrier that is never keyed, however strong, is expected to leave the follower
        // idle.
        for (int i = 0; i < 1200; i++) carrier.Push(new CwToneObs(760, 20, 0.9, true), 128);
        Assert.Equal(CwAutoState.Idle, carrier.State);
        var weak = new CwAutoTune(48000);
        Keyed(weak, 760, 3000, snr: 2);
        Assert.Equal(CwAutoState.Idle, weak.State);
        // While suspended for 1000 ms, 900 ms of keying must not wake the follower.
        auto.Suspend(1000);
        Keyed(auto, 760, 900);
        Assert.Equal(CwAutoState.Idle, auto.State);
    }

    [Fact]
    public void TheCopyMovesItsPitchWithTheDialAndDropsNoiseWords()
    {
        var copy = new CwCopy(48000, 700, 20);
        // Moving the dial up by 100 Hz is expected to lower the decode pitch from 700 to 600.
        copy.NoteRetune(100);
        Assert.Equal(600, copy.DecodePitch);
        copy.Configure(5000, 99);
        // Out-of-range values are clamped: the pitch to CopyHiHz and the speed to 50 wpm.
        Assert.Equal((CwCopy.CopyHiHz, 50), (copy.Pitch, copy.Wpm));

        var words = new List<string>();
        var quiet = new CwCopy(48000, 700, 20);
        quiet.WordCopied += words.Add;
        // With noise far above the tone, the lone E and the EEEE are dropped as noise words. Only
        // TEST reaches both the text and the WordCopied event.
        quiet.Push(Desk.Morse("E EEEE TEST", amp: 800, noise: 3000));
        Assert.Equal("TEST", quiet.Text);
        Assert.Equal(["TEST"], words);
        var loud = new CwCopy(48000, 700, 20);
        loud.Push(Desk.Morse("E TEST", amp: 8000, noise: 20));
        // On a clean, loud signal a single E is kept.
        Assert.Equal("E TEST", loud.Text);
    }

    [Fact]
    public void CwBeamReadsThroughAGlitchAndTheLanguageWeighsWords()
    {
        var t = new CwTiming(60, 3, 1, 3);
        CwRun M(double units) => new(true, units * 60, 12);
        CwRun G(double units) => new(false, units * 60, 12);
        // C Q: -.-. --.- with a 10 ms click in the gap after C's second element.
        CwRun[] runs = [M(3), G(1), M(1), G(0.4), new(true, 10, 3), G(0.5), M(3), G(1), M(1), G(3), M(3), G(1), M(3), G(1), M(1), G(1), M(3)];
        Assert.Equal("CQ", CwBeam.Decode(runs, t, CwLanguage.From("CQ DE TEST"), out double margin));
        Assert.True(margin > 0);
        // A leading 9-unit gap is expected to change nothing.
        Assert.Equal("CQ", CwBeam.Decode([G(9), .. runs], t, CwLanguage.From("CQ DE TEST"), out _));   // silence first is skipped
        var lm = CwLanguage.From("@ 2\nCQ TEST");
        Assert.True(lm.Known("CQ"));
        Assert.True(lm.LogP("C", "Q") > lm.LogP("C", "X"));
        Assert.True(lm.LogP("CQ", null) > lm.LogP("CQ", "X"));
    }

    [Fact]
    public void TheRecorderKeepsItsLimitAndWordsOnlyWhileThereIsRoom()
    {
        var rec = new CwRecorder(1000, 1);                   // held to five seconds at the least
        // At 1000 samples per second, 4000 samples are 4 s. The second push would reach 8 s, so
        // the recorder is expected to stop at its 5 s floor and be full. LATE arrives after that
        // and is not kept.
        rec.Push(new short[4000]);
        rec.AddWord("CQ");
        rec.Push(new short[4000]);
        rec.AddWord("LATE");
        Assert.True(rec.Full);
        Assert.Equal(5.0, rec.Seconds);
        string dir = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The text file is expected to hold the kept words with the word passed to Save after
            // them, giving "CQ PEND".
            string wav = rec.Save(dir, "PEND", 700, 20);
            Assert.Equal(5000, CwPcmCapture.ReadWav(wav, out int rate).Length);
            Assert.Equal(1000, rate);
            string txt = File.ReadAllText(Path.ChangeExtension(wav, ".copia.txt"));
            Assert.Contains("CQ PEND", txt);
            Assert.DoesNotContain("LATE", txt);
            // A recorder that heard nothing saves no file and returns an empty path.
            Assert.Equal("", new CwRecorder(1000, 5).Save(dir, "", 700, 20));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Only Latest is read by the binning, so Request is never expected to be called.
    /// </summary>
    private sealed class Af(AfLine? line) : IAfFeed
    {
        public bool Available => true;
        public AfLine? Latest => line;
        public IDisposable Request(string owner) => throw new NotSupportedException();
    }

    [Fact]
    public void TheSpectrumIsSpreadOverTheShownBinsAsPercentages()
    {
        var level = new byte[1024];
        // The line has 1024 bins over 6000 Hz, so 1000 Hz lands in bin 170 and 2000 Hz in bin 341.
        level[1000 * 1024 / 6000] = 255;
        level[2000 * 1024 / 6000] = 128;
        var bins = CwModule.AfBins(new Af(new AfLine(1, level, 6000)));
        Assert.Equal(CwModule.AfShowBins, bins.Length);
        // Shown bins span 2800 Hz. The level 255 maps to 100 and 128 maps to 50, since 128/255 is
        // about 50.2 percent.
        Assert.Equal(100, bins[1000 * CwModule.AfShowBins / 2800]);
        Assert.Equal(50, bins[2000 * CwModule.AfShowBins / 2800]);
        // The total of 150 shows that no other shown bin picked up any level.
        Assert.Equal(150, bins.Sum());
        Assert.Empty(CwModule.AfBins(new Af(null)));
        // A line that reaches only 2000 Hz still yields the full count of shown bins.
        Assert.Equal(CwModule.AfShowBins, CwModule.AfBins(new Af(new AfLine(1, [255, 0, 0, 0], 2000))).Length);
    }
}
