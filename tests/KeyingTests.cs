/*
 * Tests MorseUsb keying timings at 20 WPM, where one unit is 60 ms. Runs turns rendered audio into
 * alternating silent and keyed durations. These are compared with unit counts for plain,
 * Farnsworth and weighted keying, and Progress timestamps and prosign keying are checked as well.
 */
using Hcc.Module.Cw;

namespace Hcc.Module.Cw.Tests;

public class KeyingTests
{
    /// <summary>The keyed and silent stretches of rendered audio, in ms, measured at half the tone's amplitude.</summary>
    private static List<(bool On, double Ms)> Runs(short[] pcm, MorseKeying key)
    {
        // The window is one tone period plus a sample, centred on each sample, so zero crossings
        // inside a keyed stretch do not split it.
        int span = key.SampleRate / key.PitchHz + 1;
        var runs = new List<(bool, double)>();
        bool on = false;
        int start = 0;
        for (int i = 0; i < pcm.Length; i++)
        {
            int peak = 0;
            for (int j = Math.Max(0, i - span / 2); j < Math.Min(pcm.Length, i + span / 2); j++) peak = Math.Max(peak, Math.Abs((int)pcm[j]));
            // The state only changes when the window's peak crosses half the amplitude. The first
            // run is silent, which is the lead.
            if (peak >= key.Amp / 2 == on) continue;
            runs.Add((on, (i - start) * 1000.0 / key.SampleRate));
            on = !on;
            start = i;
        }
        runs.Add((on, (pcm.Length - start) * 1000.0 / key.SampleRate));
        return runs;
    }

    [Fact]
    public void TheToneFollowsSpeedWeightFarnsworthLeadAndTail()
    {
        var key = new MorseKeying { Wpm = 20, LeadMs = 50, TailMs = 100 };
        var pcm = MorseUsb.Render("ET E", key);
        var runs = Runs(pcm, key);
        // A dit is 1 unit, a letter gap 3, a dah 3 and a word gap 7 units of 60 ms.
        double[] want = [50, 60, 180, 180, 420, 60, 100];   // lead, E, letter gap, T, word gap, E, tail
        Assert.Equal(want.Length, runs.Count);
        for (int i = 0; i < want.Length; i++) Assert.InRange(runs[i].Ms, want[i] - 3, want[i] + 3);
        Assert.Equal(MorseUsb.DurationMs("ET E", key), pcm.Length * 1000 / key.SampleRate, 1.0);

        // Farnsworth: characters stay at 20 WPM, the spaces stretch to 10 WPM overall.
        var slow = key with { FarnsworthWpm = 10 };
        var stretched = Runs(MorseUsb.Render("ET E", slow), slow);
        // Characters keep their 31 units at 60 ms, and the 19 spacing units fill the rest of 6000
        // ms: (6000 − 1860) / 19 ≈ 217.9 ms. That makes a letter gap about 654 ms and a word gap
        // about 1525 ms.
        double space = (6000 - 31 * 60) / 19.0;
        Assert.InRange(stretched[1].Ms, 57, 63);
        Assert.InRange(stretched[3].Ms, 177, 183);
        Assert.InRange(stretched[2].Ms, 3 * space - 3, 3 * space + 3);
        Assert.InRange(stretched[4].Ms, 7 * space - 3, 7 * space + 3);

        // Weight 60: a dit is 20 % longer and the gap after it as much shorter.
        var heavy = key with { WeightPct = 60 };
        var weighted = Runs(MorseUsb.Render("I", heavy), heavy);
        // A 72 ms dit, followed by a 48 ms gap.
        Assert.InRange(weighted[1].Ms, 69, 75);
        Assert.InRange(weighted[2].Ms, 45, 51);
    }

    [Fact]
    public void ProgressMarksWhenEachCharacterStartsAndProsignsKeyAsOne()
    {
        var key = new MorseKeying { Wpm = 20, LeadMs = 50 };
        // Gives one mark per character with its start time in seconds. The prosign's characters
        // share a single start.
        var marks = MorseUsb.Progress("ET <SK>", key);
        Assert.Equal(Enumerable.Range(0, 7), marks.Select(m => m.Item1));
        Assert.Equal(0.05, marks[0].Item2, 3);
        Assert.Equal(0.29, marks[1].Item2, 3);                 // 50 + 60 + 180
        Assert.Equal(0.47, marks[2].Item2, 3);                 // the space: where T stops
        Assert.Equal(0.89, marks[3].Item2, 3);                 // after the word gap
        Assert.Equal(marks[3].Item2, marks[5].Item2);
        var sk = Runs(MorseUsb.Render("<SK>", key), key).Where(r => r.On).Select(r => r.Ms > 120).ToArray();
        // True marks a run longer than 120 ms, a dah, so SK is keyed as one character: three dits,
        // dah, dit, dah.
        Assert.Equal([false, false, false, true, false, true], sk);
        Assert.Equal("", MorseUsb.Unsendable("cq de <sk> 73?"));
        // Reports the characters it cannot send: the # and an unclosed <.
        Assert.Equal("#<", MorseUsb.Unsendable("CQ # <SK #"));
    }
}
