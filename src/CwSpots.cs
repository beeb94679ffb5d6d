using System.Text.RegularExpressions;
using HamCommandCenter.Modules;

namespace Hcc.Module.Cw;

// Pure CW-spot picking: which spots are CW, the pileup view, on-frequency crowd, and the
// caller-identification disambiguator. No I/O (unit-testable). This only HANDS the caller over.
public static partial class CwSpots
{
    // A spot counts as on the band's CW segment when it lies at most CwBelowHz below and
    // CwAboveHz above the band's CW dial frequency.
    private const long CwBelowHz = 100_000;
    private const long CwAboveHz = 30_000;
    public const int SameStationHz = 2_000;   // pileup: same call within this of where the radio is tuned
    public const int NearStationHz = 400;     // pileup: a different call this close counts as the caller

    // True when the spot is CW — by declared mode, by a Morse-ish indicator in the comment, or
    // by sitting on the band's CW segment.
    public static bool IsCw(SpotInfo s, IBandPlan bands)
    {
        string mode = (s.Mode ?? "").Trim().ToUpperInvariant();
        if (mode is "CW" or "CWR" or "CW-R") return true;           // declared — trust it
        // Any other declared mode wins over the comment and the frequency, so a labelled non-CW
        // spot is never reclassified.
        if (mode.Length > 0) return false;                           // declared some other mode

        // Padding the upper-cased comment with spaces lets a token at the very start or end still
        // match as a whole word, so "CW" inside a longer word does not count.
        string c = " " + (s.Comment ?? "").ToUpperInvariant() + " ";
        if (c.Contains(" CW ") || c.Contains(" WPM ")) return true;
        if (c.Contains(" FT8 ") || c.Contains(" FT4 ") || c.Contains(" RTTY ") || c.Contains(" SSB ")) return false;

        long hz = (long)Math.Round(s.FrequencyKhz * 1000);
        if (!bands.IsAmateur(hz)) return false;
        long qrp = bands.DialHz(bands.NameOf(hz), "CW");
        // A band with no CW dial comes back as 0 and rejects the spot. Example: dial 14,030,000
        // accepts 13,930,000 to 14,060,000 Hz.
        return qrp > 0 && hz >= qrp - CwBelowHz && hz <= qrp + CwAboveHz;
    }
    public static int WpmOf(string comment)
    {
        var m = WpmRx().Match(comment ?? "");
        // Only 5 to 60 WPM is accepted; anything else, or no match, gives 0, which means unknown.
        return m.Success && int.TryParse(m.Groups[1].Value, out int w) && w >= 5 && w <= 60 ? w : 0;
    }

    public static IReadOnlyList<CwSpot> Pick(IReadOnlyList<SpotInfo> spots, DateTimeOffset now, long rfHz,
        IBandPlan bands, int max = 30, int maxAgeMin = 45)
    {
        // With no tuned frequency the band stays empty and every row gets SameBand false.
        string rfBand = rfHz > 0 ? bands.NameOf(rfHz) : "";
        var cws = spots
            .Where(s => (s.Callsign ?? "").Trim().Length >= 3 && s.FrequencyKhz > 0 && IsCw(s, bands))
            .Where(s => (now - s.Utc).TotalMinutes <= maxAgeMin);

        // One row per station — keep that station's most recent CW spot (they QSY as they work).
        var byCall = new Dictionary<string, SpotInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in cws)
        {
            string call = (s.Callsign ?? "").Trim().ToUpperInvariant();
            // Calls are keyed after trim and upper-casing, so spots differing only in case or
            // spacing merge. On equal times the first spot seen is kept.
            if (!byCall.TryGetValue(call, out var prev) || s.Utc > prev.Utc) byCall[call] = s;
        }

        return byCall
            .Select(kv =>
            {
                SpotInfo s = kv.Value;
                long hz = (long)Math.Round(s.FrequencyKhz * 1000);
                // Age is floored at 0, so a spot stamped slightly in the future does not go
                // negative.
                return new CwSpot(kv.Key, Math.Round(s.FrequencyKhz, 1), (int)Math.Max(0, (now - s.Utc).TotalMinutes),
                                  s.Snr, WpmOf(s.Comment), s.Source ?? "", s.Spotter ?? "", (s.Comment ?? "").Trim(),
                                  rfBand.Length > 0 && bands.NameOf(hz) == rfBand);
            })
            .OrderByDescending(s => s.SameBand)   // your band first
            .ThenBy(s => s.AgeMin)                // then freshest
            .ThenBy(s => s.Khz)
            .Take(Math.Max(1, max))
            .ToList();
    }

    // Stations spotted on (or within ~700 Hz of) the tuned frequency, closest first, then
    // freshest — the crowd around you.
    public static IReadOnlyList<string> OnFrequency(IReadOnlyList<CwSpot> spots, long rfHz, int withinHz = 700) =>
        spots.Where(s => Math.Abs(s.Khz * 1000 - rfHz) <= withinHz).OrderBy(s => Math.Abs(s.Khz * 1000 - rfHz)).ThenBy(s => s.AgeMin).Select(s => s.Call).ToList();

    // Caller disambiguation against the spot list (one spot per real station):
    //   - the running call is spotted on/near the tuned freq -> you really are in that pileup: PIN it;
    //   - it isn't -> hand over the spotted on-frequency call within distance 1, if there is
    //     exactly one.
    public static (CwSpot? Pinned, CwSpot? Handover) OnCaller(string call, long rfHz, IReadOnlyList<CwSpot> spots)
    {
        if (rfHz <= 0 || call.Length < 3) return (null, null);
        CwSpot? mine = null, nearest = null;
        double nearD = double.MaxValue;
        bool tie = false;
        foreach (var s in spots) // same-band only
        {
            if (!s.SameBand) continue;
            double dhz = Math.Abs(s.Khz * 1000 - rfHz);
            if (string.Equals(s.Call, call, StringComparison.OrdinalIgnoreCase))
            {
                // Among the running call's own spots within 2 kHz, the freshest one is pinned.
                if (dhz <= SameStationHz && (mine == null || s.AgeMin < mine.AgeMin)) mine = s;
            }
            else if (dhz <= NearStationHz)
            {
                double d = CwCalls.DistanceWithin(call, s.Call, 1);
                if (d > 1) continue;
                // The 1e-9 margins treat floating distances as equal, so two different calls at
                // the same best distance mark a tie.
                if (d < nearD - 1e-9) { nearD = d; nearest = s; tie = false; }
                else if (Math.Abs(d - nearD) <= 1e-9 && !string.Equals(s.Call, nearest?.Call, StringComparison.OrdinalIgnoreCase)) tie = true;
            }
        }
        // A handover happens only when nothing is pinned and a single call is nearest; a tie
        // returns no handover.
        return (mine, mine == null && !tie ? nearest : null);
    }

    [GeneratedRegex(@"(\d{1,2})\s*WPM", RegexOptions.IgnoreCase)] private static partial Regex WpmRx();
}

/// <summary>One station's most recent CW spot, as the desk shows it.</summary>
public sealed record CwSpot(string Call, double Khz, int AgeMin, int Snr, int Wpm, string Source, string Spotter,
                            string Comment, bool SameBand);
