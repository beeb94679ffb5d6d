using HamCommandCenter.Modules;
using Hcc.Module.Cw;

namespace Hcc.Module.Cw.Tests;

public class DecoderTests
{
    private static CwRed Red => CwRed.Shared(CwModule.RedFolder(), out _)!;

    private static short[] Mix(params short[][] parts)
    {
        var pcm = new short[parts.Max(p => p.Length)];
        foreach (var p in parts)
            for (int i = 0; i < p.Length; i++) pcm[i] = (short)Math.Clamp(pcm[i] + p[i], short.MinValue, short.MaxValue);
        return pcm;
    }

    [Fact]
    public void TheClassicEarCopiesAndFollowsTheSendersSpeed()
    {
        var copy = new CwCopy(48000, 700, 15);
        var words = new List<string>();
        copy.WordCopied += words.Add;
        copy.Push(Desk.Morse("VVV CQ CQ DE W1AW W1AW K", wpm: 30, pitch: 720));
        Assert.EndsWith("CQ CQ DE W1AW W1AW K", copy.Text);
        Assert.InRange(copy.Wpm, 28, 32);
        Assert.Equal(copy.Text.Split(' '), words);
        Assert.InRange(copy.DecodePitch, 700, 740);
        Assert.True(copy.SnrDb > 20);
    }

    [Fact]
    public void TheSecondReadingIsCwBeamsReadingOfTheWordsRuns()
    {
        var ear = new CwEar(48000) { SecondReading = true };
        ear.Configure(700, 20);
        var seconds = new List<string>();
        var runs = new List<string>();
        ear.WordEnd += second => { seconds.Add(second); runs.Add(ear.LastWord); };
        foreach (var s in Desk.Morse("TEST W1AW", noise: 400)) ear.Push(s);
        Assert.Equal(["TEST", "W1AW"], seconds);
        Assert.Equal(["TEST", "W1AW"], runs);

        var plain = new CwEar(48000);
        string? heard = null;
        plain.WordEnd += second => heard = second;
        foreach (var s in Desk.Morse("TEST")) plain.Push(s);
        Assert.Equal("", heard);
        Assert.Equal("TEST", plain.LastWord);
    }

    [Fact]
    public void CallersAcrossThePassbandAreEachListedAtTheirOwnTone()
    {
        var scp = CwScp.Parse(["W1AW", .. Enumerable.Range(0, 1200).Select(i => "K" + (i % 10) + (char)('A' + i / 260 % 26) + (char)('A' + i / 10 % 26) + (char)('A' + i % 26))]);
        var callers = new CwCallers(Red, 48000, () => 700, () => "DL1ABC", thread: false, () => scp);
        callers.Push(Mix(Desk.Morse("CQ W1AW W1AW", wpm: 26, pitch: 1100, amp: 5000, tailS: 0.3),
                         Desk.Morse("DL1ABC DE F5XYZ F5XYZ", wpm: 40, pitch: 1700, amp: 5000, seed: 2, tailS: 0.3)));
        callers.Beat();
        callers.Beat();                     // a lane not read yet tries the next two speeds of its grid
        var list = callers.List.OrderBy(c => c.Hz).ToList();
        Assert.Equal(["W1AW", "F5XYZ"], list.Select(c => c.Call));
        Assert.InRange(list[0].Hz, 1080, 1120);
        Assert.InRange(list[1].Hz, 1680, 1720);
        Assert.Equal((true, true, true), (list[0].Known, list[0].Cq, list[0].Sure));
        Assert.Equal((false, true), (list[1].Known, list[1].ToMe));
    }

    /// <summary>I/Q at 48 kHz of one station 'offHz' from the centre, keyed as MorseUsb keys it.</summary>
    private static float[] Iq(string text, int offHz, int wpm, int seed)
    {
        int f = Math.Abs(offHz);
        var x = MorseUsb.Render(text, new MorseKeying { Wpm = wpm, PitchHz = f, SampleRate = 48000, Amp = 8000, LeadMs = 500 });
        int quarter = 48000 / f / 4;       // a quarter period: the sine becomes a cosine
        var rnd = new Random(seed);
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
        var band = new CwBand(Red, () => "DL1ABC", () => null, thread: false);
        var a = Iq("CQ CQ DE W1AW W1AW K", 3000, 22, 1);
        var b = Iq("CQ TEST OK1XYZ OK1XYZ", -6000, 26, 2);
        var iq = new float[a.Length];
        for (int i = 0; i < iq.Length; i++) iq[i] = a[i] + b[i];
        for (int at = 0; at < iq.Length; at += 1920)
            band.OnIq(new IqHeader(48000, 7_020_000, 19200, at == 0, "test"), iq.AsSpan(at, Math.Min(1920, iq.Length - at)));
        band.Beat();
        var list = band.List;
        Assert.Equal(["OK1XYZ", "W1AW"], list.Select(c => c.Call));
        Assert.InRange(list[0].Hz, 7_013_950, 7_014_050);
        Assert.InRange(list[1].Hz, 7_022_950, 7_023_050);
        Assert.True(list[1].Cq);
    }
}
