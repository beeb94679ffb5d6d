namespace Hcc.Module.Cw;

/// <summary>
/// Beam search over Morse timing. The same runs can be read many ways — every path picks its own
/// element and letter boundaries — and the paths are kept side by side and scored instead of
/// committing to one reading early.
///
/// Final score = element timing fit + language model + a bonus for a known word or a call-shaped text.
/// </summary>
internal static class CwBeam
{
    const int Width = 32;

    const double Invalid = -9.0, KnownWord = 1.4, CallShape = 0.9;
    const double Hand = 0.15;

    public static string Decode(IReadOnlyList<CwRun> runs, CwTiming t, CwLanguage lm, out double margin)
    {
        margin = 0;
        if (runs.Count == 0 || t.UnitMs <= 0) return "";

        var paths = new List<Path> { new() };
        // A first mark shorter than an element may be an accident — so a path that skips it and the
        // gap after it is tried as well.
        if (runs.Count >= 3 && runs[0].Mark && runs[0].Ms / t.UnitMs < 0.6)
            paths.Add(new Path { Skip = 2, Score = Math.Log(Accident(runs[0].Snr)) });

        foreach (var r in runs)
        {
            var next = new List<Path>(paths.Count * 3);
            double u = r.Ms / t.UnitMs;

            foreach (var p in paths)
            {
                // A path still skipping takes the run unread, so the mark and gap it skips add
                // nothing.
                if (p.Skip > 0) { var s = p.Copy(); s.Skip--; next.Add(s); continue; }
                if (r.Mark) OnMark(p, u, r.Snr, t, lm, next);
                else OnGap(p, u, t, next);
            }

            paths = Prune(next);
            if (paths.Count == 0) return "";
        }

        // Read the pattern as it stands: the last mark is closed in both flavours (dit or dash),
        // then the letter is closed and the whole text is scored.
        var done = new List<Path>();
        foreach (var p in paths)
            foreach (var m in CloseMark(p, t))
            {
                var q = CloseLetter(m, lm);
                q.Score += lm.LogP(q.Text, null);
                if (lm.Known(q.Text)) q.Score += KnownWord;
                else if (CwCalls.IsCall(q.Text)) q.Score += CallShape;
                done.Add(q);
            }
        if (done.Count == 0) return "";

        done.Sort((a, b) => b.Score.CompareTo(a.Score));
        var best = done[0];
        // The runner-up must read differently. When every path agrees, margin stays 0.
        var second = done.FirstOrDefault(d => d.Text != best.Text);
        margin = second == null ? 0 : best.Score - second.Score;
        return best.Text;
    }

    static void OnMark(Path p, double u, double snr, CwTiming t, CwLanguage lm, List<Path> next)
    {
        if (p.Gap < 0)                          // extend the mark in progress (keeping the stronger SNR)
        {
            var e = p.Copy();
            e.Mark = Math.Max(p.Mark, 0) + u;
            // A fresh mark starts from this run's SNR, not from the stale SNR of an earlier mark.
            e.MarkSnr = Math.Max(p.Mark < 0 ? 0 : p.MarkSnr, snr);
            next.Add(e);
            return;
        }
        // A short mark inside a gap may be noise, so it is also read as part of the gap.
        if (u < 0.6)
        {
            var acc = p.Copy(); acc.Gap += u; acc.Score += Math.Log(Accident(snr)); next.Add(acc);
        }
        // The gap that just ended was either between elements or between letters.
        double sig = Sloppy(p.MarkSnr);
        // The priors say an element gap (0.6) is likelier than a letter gap (0.4).
        var m1 = p.Copy(); m1.Score += Fit(p.Gap, t.ElementGapUnits, sig) + Math.Log(0.6);
        m1.Gap = -1; m1.Mark = u; m1.MarkSnr = snr; next.Add(m1);
        var m2 = CloseLetter(p, lm); m2.Score += Fit(p.Gap, t.LetterGapUnits, sig) + Math.Log(0.4);
        m2.Gap = -1; m2.Mark = u; m2.MarkSnr = snr; next.Add(m2);
    }

    static void OnGap(Path p, double u, CwTiming t, List<Path> next)
    {
        if (p.Mark < 0)                         // between letters — this is where a WORD gap grows
        {
            // With no mark yet, a leading gap leaves the path as it is, so silence before the first
            // mark is skipped and never scored.
            if (p.Gap < 0) { next.Add(p.Copy()); return; }   // nothing keyed yet; don't bank air
            var g = p.Copy(); g.Gap += u; next.Add(g);
            return;
        }
        // A short gap inside a mark may be a dropout, so it is also read as part of the mark.
        if (u < 0.7)
        {
            var acc = p.Copy(); acc.Mark += u; acc.Score += Math.Log(Accident(p.MarkSnr)); next.Add(acc);
        }
        foreach (var d in CloseMark(p, t)) { d.Gap = u; next.Add(d); }
    }

    /// <summary>
    /// Both flavours of "the mark just ended": read as a dit or as a dash, each scored by how well
    /// the mark's length fits.
    /// </summary>
    static IEnumerable<Path> CloseMark(Path p, CwTiming t)
    {
        if (p.Mark < 0) { yield return p.Copy(); yield break; }

        double sig = Sloppy(p.MarkSnr);
        var dit = p.Copy(); dit.Score += Fit(p.Mark, 1.0, sig) + Math.Log(0.5);
        dit.Pat += "."; dit.Mark = -1; yield return dit;
        var dah = p.Copy(); dah.Score += Fit(p.Mark, t.DashUnits, sig) + Math.Log(0.5);
        dah.Pat += "-"; dah.Mark = -1; yield return dah;
    }

    static Path CloseLetter(Path p, CwLanguage lm)
    {
        var q = p.Copy();
        // An empty pattern adds no letter, so repeated closes are harmless.
        if (q.Pat.Length == 0) return q;        // nothing keyed — leave the inter-letter gap growing
        if (CwEar.Code.TryGetValue(q.Pat, out var ch)) { q.Score += lm.LogP(q.Text, ch); q.Text += ch; }
        else { q.Score += Invalid; q.Text += "_"; }
        q.Pat = "";
        return q;
    }

    static double Fit(double units, double should, double s)
    {
        // Sigma mixes a hand jitter of 15% of the expected length with SNR noise. For example,
        // with should = 3 and s = 0.15, sigma = sqrt(0.45² + 0.15²) ≈ 0.474.
        double sigma = Math.Sqrt(Hand * should * Hand * should + s * s);
        double z = (units - should) / sigma;
        // This is the Gaussian log-density without its constant, so a wider sigma costs log(sigma)
        // even on a perfect fit.
        return -z * z / 2 - Math.Log(sigma);
    }
    /// <summary>
    /// A weaker signal allows looser timing. SNR 3 gives 0.5 (the cap), SNR 10 gives 0.15, and SNR
    /// 30 or more gives 0.05.
    /// </summary>
    static double Sloppy(double snr) => Math.Clamp(1.5 / Math.Max(snr, 1), 0.05, 0.5);
    /// <summary>
    /// An accident gets likelier as SNR falls: SNR 2 gives 0.175 and SNR 10 gives 0.007, kept
    /// between 0.003 and 0.2.
    /// </summary>
    static double Accident(double snr) => Math.Clamp(0.7 / (Math.Max(snr, 1) * Math.Max(snr, 1)), 0.003, 0.2);

    /// <summary>
    /// Paths that agree on text, pattern, open mark, open gap and skip count are merged, keeping the
    /// better score; patterns longer than eight elements are dropped and the best <c>Width</c> are kept.
    /// </summary>
    static List<Path> Prune(List<Path> all)
    {
        // Mark and gap are keyed to a hundredth of a unit, so distinct timings are not merged.
        var best = new Dictionary<(string, string, long, long), Path>();
        foreach (var p in all)
        {
            // Patterns over eight elements are dropped before merging, so they never take one of
            // the Width slots.
            if (p.Pat.Length > 8) continue;
            // Skip is folded into the gap slot at a million per step, so paths that differ only in
            // skip count never merge; a gap of -1 keys as -100.
            var key = (p.Text, p.Pat, (long)Math.Round(p.Mark * 100), (long)Math.Round(p.Gap * 100) + p.Skip * 1_000_000);
            if (!best.TryGetValue(key, out var b) || p.Score > b.Score) best[key] = p;
        }
        var l = best.Values.ToList();
        l.Sort((a, b) => b.Score.CompareTo(a.Score));
        if (l.Count > Width) l.RemoveRange(Width, l.Count - Width);
        return l;
    }

    sealed class Path
    {
        public double MarkSnr;
        /// <summary>
        /// A shallow copy is enough because every field is a value or an immutable string.
        /// </summary>
        public Path Copy() => (Path)MemberwiseClone();
        public string Text = "", Pat = "";
        /// <summary>
        /// A value of -1 means nothing is open: Mark &lt; 0 means no mark in progress, and Gap &lt;
        /// 0 means a mark is running or nothing has been keyed yet.
        /// </summary>
        public double Mark = -1, Gap = -1, Score;
        public int Skip;
    }
}
