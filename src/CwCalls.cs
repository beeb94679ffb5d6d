using HamCommandCenter.Modules;

namespace Hcc.Module.Cw;

/// <summary>Picks the likely callsigns out of the words a live CW decoder produced: garbled letters, joined words, and plenty besides.
/// <para>
/// Every word that reads as a call gets a vote. Readings of one call that differ by a stuttered letter are folded into
/// the better supported one, and readings close to a call spotted on the frequency are folded onto the spot.
/// </para>
/// <para>
/// Words with letters the decoder could not settle support the calls they fit, or name a spot when exactly one
/// fits. A single copy one letter away from a call spotted on the band also puts that call forward, and the
/// spotted calls on frequency are offered even when nothing was copied.
/// </para></summary>
public static class CwCalls
{
    /// <summary>How many of the most recent words it looks at. The middle of an
    /// over is where the callsigns are; the rest of it is the station calling.</summary>
    public const int Window = 60;

    private sealed class Vote
    {
        public Vote(string call) { Call = call; }
        public string Call { get; }
        public int Seen, Support, Last;
        public bool AfterDe, ToMe, Spotted, Guessed;

        public int Weight => 2 * Seen + Support;      // copies of it count double — it has to hold up

        public int Score(int words)
        {
            // Example: two copies, one fold, after DE and sent to me, heard within the last 12
            // words: 4 + 1 + 3 + 4 + 1 = 13.
            int score = 2 * Seen + Support
                      + (AfterDe ? 3 : 0)
                      + (ToMe ? 4 : 0)
                      + (Spotted ? 3 : 0)
                      + (Last >= 0 && words - Last <= 12 ? 1 : 0);
            // Only a guess with no copy of its own loses the point. The Last = -1 given to
            // unanswered spots also keeps them from the recency point.
            return score - (Guessed && Seen == 0 ? 1 : 0);      // a guess has to be worth asking about
        }
    }

    public static IReadOnlyList<CwCallCandidate> Find(IReadOnlyList<string> words, string myCall,
                                                      IReadOnlyList<string> onFrequency = null,
                                                      IReadOnlyList<string> onBand = null, int max = 4)
    {
        string me = Callsign.Canonical(myCall);
        var wanted = Clean(onFrequency, me);
        var band = Clean(onBand, me);
        var recent = words.Skip(Math.Max(0, words.Count - Window)).Select(Tidy).ToList();

        var votes = new Dictionary<string, Vote>(StringComparer.Ordinal);
        var partials = new List<string>();

        for (int i = 0; i < recent.Count; i++)
        {
            string word = recent[i];
            if (word.Length < 3) continue;

            // Tidy has already upper-cased and stripped the words, so a bare "de," still matches
            // here.
            bool follows = i > 0 && recent[i - 1] == "DE";
            // ToMe needs the pattern "<my call> DE <word>". It is never set when my call is empty.
            bool toMe = follows && i > 1 && me.Length > 0
                && Callsign.Canonical(recent[i - 2]) == me;

            if (IsCall(word))
            {
                if (Callsign.Canonical(word) == me) continue;        // that is my own call
                if (!votes.TryGetValue(word, out var entry)) votes[word] = entry = new Vote(word);
                entry.Seen++;
                entry.AfterDe |= follows;
                entry.ToMe |= toMe;
                entry.Last = i;
            }
            else if ((word.Contains('_') || follows) && word.Length <= 12)
            {
                // half a callsign the letter test could not finish, or whatever followed a bare `DE`.
                // A sentence is never this short.
                if (word.Count(c => c == '_') <= 2 && word.Any(char.IsLetterOrDigit))
                    partials.Add(word);
            }
        }

        // One callsign, several readings off successive marks. They are the same station with a stuttered
        // letter, and left as two, the copy of it that was missed never settles. The weakest are folded first.
        foreach (var entry in votes.Values.OrderBy(v => v.Weight).ToList())
        {
            if (!votes.ContainsKey(entry.Call)) continue;

            // A rival must have been copied at least twice as often, or be spotted on frequency
            // when this reading is not. Two readings each copied once can never fold into each
            // other this way.
            var rival = votes.Values.Where(v => v != entry && (v.Seen >= 2 * entry.Seen
                            || (wanted.Contains(v.Call) && !wanted.Contains(entry.Call))))
                                    .OrderBy(v => Distance(entry.Call, v.Call))
                                    .FirstOrDefault();
            if (rival is null) continue;

            // Distance here is Morse-weighted: trading two letters whose dit-dah patterns differ
            // by one element out of four costs 0.25, so several near-alike swaps can still fall
            // within 1.
            double distance = Distance(entry.Call, rival.Call);
            if (distance > 1) continue;                          // another station, not another letter's stammer

            // Only the folded reading's own copies move across, as Support rather than Seen.
            // Support it had gathered earlier is dropped with it.
            rival.Support += entry.Seen;
            rival.AfterDe |= entry.AfterDe;
            rival.ToMe |= entry.ToMe;
            rival.Last = Math.Max(rival.Last, entry.Last);
            votes.Remove(entry.Call);
        }

        // The spots, before the partials: a spotted call is a call somebody chose, whatever our decoder
        // made of it. A copy that is itself spotted is marked so; one that is close to a spot is folded
        // onto the spot, which has the name, rather than the other way round.
        foreach (var entry in votes.Values.ToList())
        {
            if (wanted.Contains(entry.Call))
            {
                entry.Spotted = true;
                continue;
            }

            // Nearest returns null when two spots sit equally close, so an ambiguous copy stays as
            // it was rather than being given to either spot.
            string name = Nearest(entry.Call, wanted, within: 1);
            if (name == null) continue;

            votes.Remove(entry.Call);
            // Folding onto a spot with no copies of its own creates it with Seen 0 but not
            // Guessed, so it takes no guess penalty in Score.
            if (!votes.TryGetValue(name, out var spot)) votes[name] = spot = new Vote(name);
            spot.Support += entry.Seen;
            spot.AfterDe |= entry.AfterDe;
            spot.ToMe |= entry.ToMe;
            spot.Last = Math.Max(spot.Last, entry.Last);
            spot.Spotted = true;
        }

        // A `_` is a letter that did not land; the letters that did are what it is, and a spot names it.
        foreach (var partial in partials)
        {
            // A partial first backs every copied call it fits, even several at once; only when
            // none fits does it go looking among the spots.
            var named = votes.Values.Where(v => Fits(partial, v.Call)).ToList();
            if (named.Count > 0)
            {
                foreach (var v in named) v.Support++;
                continue;
            }

            // A spot is only named when exactly one spotted call fits, because two or more matches
            // leave the missing letters unknown.
            var fits = wanted.Concat(band).Distinct().Where(c => Fits(partial, c)).ToList();
            if (fits.Count == 1)
            {
                var entry = votes.TryGetValue(fits[0], out var existing)
                    ? existing : votes[fits[0]] = new Vote(fits[0]) { Guessed = true };
                entry.Support++;
                entry.Spotted |= wanted.Contains(fits[0]);
            }
        }

        // What was called and came out a letter wrong: one copy, backed by nothing else, of a call that
        // *is* spotted on the band close by. That call is put forward beside it as a guess.
        foreach (var entry in votes.Values.Where(v => !v.Guessed && !v.Spotted && v.Seen == 1 && !band.Contains(v.Call)).ToList())
        {
            // The band bar of 0.5 is half the one used for the frequency, because a spot elsewhere
            // on the band is weaker evidence than a spot on this frequency.
            var near = Nearest(entry.Call, band, within: 0.5);
            if (near == null || votes.ContainsKey(near)) continue;
            // The copied reading stays in the votes beside the guess, so the operator sees both.
            votes[near] = new Vote(near)
            {
                Guessed = true,
                Support = 1,
                Last = entry.Last,
                AfterDe = entry.AfterDe,
                ToMe = entry.ToMe,
            };
        }

        // What is spotted on the frequency, if nobody has answered: offered anyway.
        foreach (var call in wanted.Take(2))
            if (!votes.ContainsKey(call))
                votes[call] = new Vote(call) { Spotted = true, Guessed = true, Last = -1 };

        // Ties are broken by the number of real copies, then by ordinal call order, so the result
        // is the same every run. At least one candidate is returned even if max is 0 or negative.
        return votes.Values
            .Select(v => new CwCallCandidate(v.Call, v.Score(recent.Count), v.Seen, v.AfterDe, v.ToMe, v.Spotted, v.Guessed && v.Seen == 0))
            .OrderByDescending(c => c.Score)
            .ThenByDescending(c => c.Seen)
            .ThenBy(c => c.Call, StringComparer.Ordinal)
            .Take(Math.Max(1, max))
            .ToList();
    }

    static HashSet<string> Clean(IReadOnlyList<string> calls, string my)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var call in calls ?? Array.Empty<string>())
        {
            string norm = (call ?? "").Trim().ToUpperInvariant();
            // A spotted entry of my own call is dropped, just as copies of it are skipped in the
            // word loop.
            if (norm.Length >= 3 && Callsign.Canonical(norm) != my) set.Add(norm);
        }
        return set;
    }

    /// <summary>A decoded word in upper case with the punctuation around it stripped. A word in angle
    /// brackets is dropped.</summary>
    static string Tidy(string word)
    {
        string w = (word ?? "").Trim().ToUpperInvariant();
        // The whole word becomes empty, and the length check in Find then skips it.
        if (w.StartsWith('<') && w.EndsWith('>')) return "";                 // a bracket the slicer could not place
        return w.Trim('.', ',', '?', '=', '+', ':', ';', '(', ')', '"', '\'', '!', '-');
    }

    // A word counts as a call only if it could not be a sentence: what a callsign
    // looks like, and is neither a signal report, a frequency nor a power.
    public static bool IsCall(string token)
    {
        if (token.Length < 3 || token.Length > 12 || token.Contains('_')) return false;
        if (!token.Any(char.IsLetter) || !token.Any(char.IsDigit)) return false;

        // Matches forms like 599 or 5NN, where N stands in for a cut 9, with the first digit from
        // 1 to 5.
        if (token.Length == 3 && token[0] is >= '1' and <= '5' && (char.IsDigit(token[1]) || token[1] == 'N') && (char.IsDigit(token[2]) || token[2] == 'N'))
            return false;                                                    // an RST report

        int digits = token.TakeWhile(char.IsDigit).Count();
        // Example: 100W or 7MHZ, which are leading digits followed by a unit and have no letters
        // before them.
        if (digits > 0 && token[digits..] is "KW" or "MW" or "HZ" or "DB" or "WPM" or "KHZ" or "MHZ" or "M" or "W")
            return false;

        return Callsign.IsReal(token);
    }

    internal static bool Fits(string partial, string call)
    {
        // A partial must be the same length as the call, with each '_' standing for one unknown
        // character. At least two known characters must match, so "__A" fits nothing.
        if (partial.Length != call.Length) return false;
        int pinned = 0;
        for (int i = 0; i < call.Length; i++)
        {
            if (partial[i] == '_') continue;
            if (partial[i] != call[i]) return false;
            pinned++;
        }
        return pinned >= 2;
    }

    static string Nearest(string call, IEnumerable<string> among, double within)
    {
        string best = null;
        double bestDistance = double.MaxValue;
        bool tied = false;
        foreach (var name in among)
        {
            // An exact match is not "near". In Find, callers only get here after an exact hit has
            // already been handled.
            if (name == call) continue;
            double distance = Distance(call, name);
            if (distance > within) continue;
            // The 1e-9 tolerance treats sums of swap fractions that differ only by rounding as
            // equal, so such ties are noticed.
            if (distance < bestDistance - 1e-9) { best = name; bestDistance = distance; tied = false; }
            else if (Math.Abs(distance - bestDistance) <= 1e-9) tied = true;       // two names reachable so close we cannot choose
        }
        return tied ? null : best;
    }

    /// <summary>How far apart two renderings of a callsign are: an edit distance where inserting or
    /// dropping a character costs one, and trading one character for another costs how different their
    /// Morse patterns are, so letters that sound alike are close.</summary>
    public static double Distance(string a, string b)
    {
        var dp = new double[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) dp[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) dp[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
            {
                dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                                    dp[i - 1, j - 1] + Swap(a[i - 1], b[j - 1]));
            }
        return dp[a.Length, b.Length];
    }

    /// <summary>The swap costs, precomputed once over the letters a callsign can hold. The dynamic programme
    /// asks them for every cell, and a table answers what would otherwise be worked out each time.</summary>
    static readonly double[,] SwapTable = BuildSwaps();

    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789/";

    static double[,] BuildSwaps()
    {
        var table = new double[Alphabet.Length, Alphabet.Length];
        for (int i = 0; i < Alphabet.Length; i++)
            for (int j = 0; j < Alphabet.Length; j++)
                table[i, j] = SwapOf(Alphabet[i], Alphabet[j]);
        return table;
    }

    /// <summary>Whether two renderings sit within a distance of one another, stopping as soon as every route
    /// is further away than that. A row of distances that will never fall below the bar is work with no
    /// answer in it.</summary>
    public static double DistanceWithin(string a, string b, double max)
    {
        // A return above max means "further than max", not a true distance.
        if (Math.Abs(a.Length - b.Length) > max) return max + 1;             // each character of difference in length costs one at least

        Span<double> prev = stackalloc double[b.Length + 1];
        Span<double> curr = stackalloc double[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            double rowBest = curr[0];
            for (int j = 1; j <= b.Length; j++)
            {
                double cost = Math.Min(Math.Min(prev[j] + 1, curr[j - 1] + 1),
                                       prev[j - 1] + Swap(a[i - 1], b[j - 1]));
                curr[j] = cost;
                if (cost < rowBest) rowBest = cost;
            }
            // Each cell is at least the smallest value in the row above, so once a whole row
            // passes max, no later cell can come back under it.
            if (rowBest > max) return max + 1;                               // and the rest of the grid cannot come back
            // The two spans trade places after each row, and prev then holds the finished row.
            // Returning prev gives the last row, including when a is empty.
            Span<double> swap = prev;
            prev = curr;
            curr = swap;
        }
        return prev[b.Length];
    }

    /// Read off the alphabet once, into a table the one loop that asks it indexes.
    static double Swap(char x, char y)
    {
        if (x == y) return 0;

        int i = Alphabet.IndexOf(x), j = Alphabet.IndexOf(y);
        // Characters outside the alphabet, such as '_' or lower case, fall back to SwapOf, and
        // through it to cost 1 when they have no Morse pattern.
        return i < 0 || j < 0 ? SwapOf(x, y) : SwapTable[i, j];
    }

    /// <summary>What a character costs to trade for another — the character-level distance
    /// between their dit-dah renderings, divided by the longer one, so closeness is phonetic
    /// rather than literal.</summary>
    static double SwapOf(char x, char y)
    {
        if (x == y) return 0;

        string ex = MorseUsb.Pattern(x), ey = MorseUsb.Pattern(y);
        if (ex == null || ey == null) return 1;               // not something a callsign holds

        var dp = new int[ex.Length + 1, ey.Length + 1];
        for (int i = 0; i <= ex.Length; i++) dp[i, 0] = i;
        for (int j = 0; j <= ey.Length; j++) dp[0, j] = j;
        for (int i = 1; i <= ex.Length; i++)
            for (int j = 1; j <= ey.Length; j++)
            {
                dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                                    dp[i - 1, j - 1] + (ex[i - 1] == ey[j - 1] ? 0 : 1));
            }

        // The result is normalised to fall between 0 and 1, so a swap never costs more than
        // dropping one letter and inserting another.
        return (double)dp[ex.Length, ey.Length] / Math.Max(ex.Length, ey.Length);
    }
}
