/*
 * Tests the CW decoding parts on synthetic, seeded Morse, so each run hears the same noise. CwCopy
 * and CwEar take PCM directly. The running module gets its audio through Desk.HearAsync and is
 * read back from its JSON snapshot. CwBand takes I/Q blocks, and the CwRed model is checked
 * through Copy, NormalizeSpeed and CwRedLive. Mix sums several Desk.Morse signals into one stream,
 * and Iq builds a station off the I/Q centre.
 */
using HamCommandCenter.Modules;
using Hcc.Module.Cw;

namespace Hcc.Module.Cw.Tests;

public class DecoderTests
{
    /// <summary>
    /// Each read calls CwRed.Shared on the folder from CwModule.RedFolder and drops the out value;
    /// the ! expects a model to be there.
    /// </summary>
    private static CwRed Red => CwRed.Shared(CwModule.RedFolder(), out _)!;

    private static short[] Mix(params short[][] parts)
    {
        // The result is as long as the longest part. Each sum is clamped to the short range, so
        // 30000 + 10000 gives 32767 instead of wrapping to a negative value.
        var pcm = new short[parts.Max(p => p.Length)];
        foreach (var p in parts)
            for (int i = 0; i < p.Length; i++) pcm[i] = (short)Math.Clamp(pcm[i] + p[i], short.MinValue, short.MaxValue);
        return pcm;
    }

    [Fact]
    public void TheClassicEarCopiesAndFollowsTheSendersSpeed()
    {
        // The copy is built with 700 and 15, while the signal is keyed at 720 Hz and 30 WPM. The
        // Wpm and DecodePitch asserts therefore show that the copy moved to the sender.
        var copy = new CwCopy(48000, 700, 15);
        var words = new List<string>();
        copy.WordCopied += words.Add;
        copy.Push(Desk.Morse("VVV CQ CQ DE W1AW W1AW K", wpm: 30, pitch: 720));
        // EndsWith instead of Equal leaves room for however much of the leading VVV is copied.
        Assert.EndsWith("CQ CQ DE W1AW W1AW K", copy.Text);
        Assert.InRange(copy.Wpm, 28, 32);
        // WordCopied must have fired once for each word of the final text, in the same order.
        Assert.Equal(copy.Text.Split(' '), words);
        Assert.InRange(copy.DecodePitch, 700, 740);
        Assert.True(copy.SnrDb > 20);
    }

    [Fact]
    public void TheSecondReadingIsCwBeamsReadingOfTheWordsRuns()
    {
        // Weak enough that the classic reading drops letters; CwBeam, over the same runs, reads the words.
        var pcm = Desk.Morse("CQ TEST DE W1AW", amp: 800, noise: 3500);
        var classic = new CwCopy(48000, 700, 20);
        classic.Push(pcm);
        var second = new CwCopy(48000, 700, 20) { SecondReading = true };
        var reread = new List<(string, string)>();
        // Reread reports only the words the second reading changed, as pairs of first and second
        // readings.
        second.Reread += (first, again, _) => reread.Add((first, again));
        second.Push(pcm);
        Assert.Equal("CQ TEST DE W1AW", second.Text);
        Assert.NotEqual(second.Text, classic.Text);
        Assert.Equal([("C", "CQ"), ("AW", "W1AW")], reread);
        Assert.Equal(2, second.SecondReadingChanges);

        var plain = new CwEar(48000);
        string? heard = null;
        plain.WordEnd += word => heard = word;
        foreach (var s in Desk.Morse("TEST")) plain.Push(s);
        // The test pins that WordEnd carries an empty string here while LastWord keeps the word.
        // Push is fed one sample at a time.
        Assert.Equal("", heard);
        Assert.Equal("TEST", plain.LastWord);
    }

    [Fact]
    public async Task CallersAcrossThePassbandAreEachListedAtTheirOwnToneAndMarkedByTheScpList()
    {
        // Gives W1AW plus 1200 distinct generated calls. For example, i = 263 gives "K3AAB": 263 %
        // 10 = 3, 26 % 26 = 0 gives A, and 263 / 260 = 1 gives B. The pair of letters fixes i /
        // 10, so no entry repeats and the count is 1201.
        string[] scp = ["W1AW", .. Enumerable.Range(0, 1200).Select(i => "K" + i % 10 + "A" + (char)('A' + i / 10 % 26) + (char)('A' + i / 260))];
        // OpenAsync runs prepare before the module starts, so the list file is already in place
        // when the module loads it.
        await using var desk = await Desk.OpenAsync(prepare: data =>
        {
            Directory.CreateDirectory(Path.Combine(data, "cw"));
            File.WriteAllLines(Path.Combine(data, "cw", "MASTER.SCP"), scp);
        });
        Assert.Equal(1201, desk.Snap().GetProperty("decoder").GetProperty("scp").GetInt32());
        // Two callers 600 Hz apart are summed into one stream, each with its own noise seed.
        await desk.HearAsync(Mix(Desk.Morse("CQ W1AW W1AW", wpm: 26, pitch: 1300, amp: 5000, tailS: 0.3),
                                 Desk.Morse("DL1ABC F5XYZ", wpm: 24, pitch: 1900, amp: 5000, seed: 2, tailS: 0.3)));
        // A lane that is not read yet tries the next two speeds of its grid on the next pass, four seconds on.
        await Desk.Until(() => desk.Snap().GetProperty("callers") is var c && c.GetArrayLength() == 2
                               && c.EnumerateArray().All(e => e.GetProperty("sure").GetBoolean() || e.GetProperty("call").GetString() != "W1AW"), 20000);
        var list = desk.Snap().GetProperty("callers").EnumerateArray().OrderBy(c => c.GetProperty("hz").GetInt32()).ToList();
        Assert.Equal(["W1AW", "F5XYZ"], list.Select(c => c.GetProperty("call").GetString()));
        // Callers are sorted by audio tone. rfHz is the 7_025_000 dial plus about 1300 Hz.
        Assert.InRange(list[0].GetProperty("hz").GetInt32(), 1280, 1320);
        Assert.InRange(list[1].GetProperty("hz").GetInt32(), 1880, 1920);
        Assert.InRange(list[0].GetProperty("rfHz").GetInt64(), 7_026_280, 7_026_320);
        Assert.True(list[0].GetProperty("known").GetBoolean() && list[0].GetProperty("sure").GetBoolean());
        Assert.False(list[1].GetProperty("known").GetBoolean());
        // F5XYZ was heard after DL1ABC, the desk's own call, so it is marked toMe even though it
        // is not in the list.
        Assert.True(list[1].GetProperty("toMe").GetBoolean(), list[1].ToString());
    }

    /// <summary>I/Q at 48 kHz of one station 'offHz' from the centre, keyed as MorseUsb keys it.</summary>
    private static float[] Iq(string text, int offHz, int wpm, int seed)
    {
        // The tone is rendered at |offHz|, and the sign of offHz only flips Q, which puts the
        // station below the centre. For 3000 Hz the quarter period is 48000 / 3000 / 4 = 4
        // samples, and for 6000 Hz it is 2 samples.
        int f = Math.Abs(offHz);
        var x = MorseUsb.Render(text, new MorseKeying { Wpm = wpm, PitchHz = f, SampleRate = 48000, Amp = 8000, LeadMs = 500 });
        int quarter = 48000 / f / 4;       // a quarter period: the sine becomes a cosine
        var rnd = new Random(seed);
        // Holds nine seconds of interleaved I/Q pairs. Past the end of the render only the ±100
        // noise is left, scaled by 1/32768.
        var iq = new float[2 * 48000 * 9];
        for (int n = 0; n < iq.Length / 2; n++)
        {
            double i = n + quarter < x.Length ? x[n + quarter] : 0, q = n < x.Length ? x[n] : 0;
            iq[2 * n] = (float)((i + rnd.NextDouble() * 200 - 100) / 32768);
            iq[2 * n + 1] = (float)((Math.Sign(offHz) * q + rnd.NextDouble() * 200 - 100) / 32768);
        }
        return iq;
    }

    [Fact]
    public void TheBandIsHeardFromIq()
    {
        // thread: false keeps the band's work on the test's own calls, and Beat then brings the
        // list up to date.
        var band = new CwBand(Red, () => "DL1ABC", () => null, thread: false);
        var a = Iq("CQ CQ DE W1AW W1AW K", 3000, 22, 1);
        var b = Iq("CQ TEST OK1XYZ OK1XYZ", -6000, 26, 2);
        var iq = new float[a.Length];
        for (int i = 0; i < iq.Length; i++) iq[i] = a[i] + b[i];
        // Each block is 1920 floats, which is 960 pairs or 20 ms at 48 kHz. Only the first header
        // is flagged.
        for (int at = 0; at < iq.Length; at += 1920)
            band.OnIq(new IqHeader(48000, 7_020_000, 19200, at == 0, "test"), iq.AsSpan(at, Math.Min(1920, iq.Length - at)));
        band.Beat();
        var list = band.List;
        // The list is in RF order: 7_020_000 − 6000 for OK1XYZ, then 7_020_000 + 3000 for W1AW.
        Assert.Equal(["OK1XYZ", "W1AW"], list.Select(c => c.Call));
        Assert.InRange(list[0].Hz, 7_013_950, 7_014_050);
        Assert.InRange(list[1].Hz, 7_022_950, 7_023_050);
        Assert.True(list[1].Cq);
    }

    [Fact]
    public void TheModelsReadingFoldsWordSpacesAndKeepsItsClock()
    {
        // Rows over blank, space and 45 letters: A, then space or blank twice around a sure blank, then B.
        float[] Row(params (int token, double p)[] tokens)
        {
            // Every token starts at −30, almost zero probability, so only the tokens given count.
            var row = Enumerable.Repeat(-30f, 47).ToArray();
            foreach (var (token, p) in tokens) row[token] = (float)Math.Log(p);
            return row;
        }
        // A space survives unless both uncertain rows are blank: 1 − 0.68² = 0.5376.
        var maybe = Row((1, 0.32), (0, 0.68));
        // "A B" holds 0.54 of the mass over every space-blank-space reading, "AB" 0.46.
        Assert.Equal("A B", Red.Copy([Row((2, 1)), maybe, Row((0, 1)), maybe, Row((3, 1))]));

        // A frame lasts hop_ms: 100 frames of 2 ms at 20 WPM (a symbol unit of 15 ms, fpu 2) give 27 frames.
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in Directory.GetFiles(CwModule.RedFolder())) File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
        var json = Path.Combine(folder, "red.json");
        // The edit depends on red.json containing exactly "\"hop_ms\": 1,"; if it does not, the
        // file is left unchanged.
        File.WriteAllText(json, File.ReadAllText(json).Replace("\"hop_ms\": 1,", "\"hop_ms\": 2,"));
        // The using disposes the model before its folder is deleted.
        using (var slow = CwRed.TryLoad(folder, out _)!)
            Assert.Equal(27, slow.NormalizeSpeed(Enumerable.Range(0, 100).Select(_ => new float[2]).ToArray(), 20).Length);
        Directory.Delete(folder, true);

        // Only checks that a live reader without a thread can be built and disposed.
        new CwRedLive(Red, 8000, () => (700, 20), thread: false).Dispose();
    }
}
