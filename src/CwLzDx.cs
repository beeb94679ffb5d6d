namespace Hcc.Module.Cw;

/// <summary>LZ DX Contest: RST plus zone in the last real QSO.</summary>
public static class CwLzDx
{
    /// <summary>Bulgarian district abbreviations, which count as a zone.</summary>
    public static readonly IReadOnlySet<string> Districts = new HashSet<string>(StringComparer.Ordinal)
    {
        "BU", "BL", "DO", "GA", "HA", "KA", "KD", "LV", "MN", "PA", "PD", "PK", "PL", "RS", "RZ", "SF",
        "SL", "SM", "SN", "SO", "SS", "SZ", "TA", "VD", "VN", "VT", "VR", "YA",
    };

    /// <summary>Set id of this contest in the copy options.</summary>
    public const string SetId = "lzdx";

    /// <summary>RST and zone off a call's closing words, exchange then zone. Empty if neither completes.</summary>
    public static (string Rst, string Zone) Find(IReadOnlyList<string> words)
    {
        // Starts at Count-2 so words[i+1] always exists. With fewer than two words the loop never
        // runs. Scanning backward makes the latest report/zone pair win.
        for (var i = words.Count - 2; i >= 0; i--)
        {
            if (CwFields.Report(Clean(words[i])) is not { } rst)
            {
                continue;
            }

            var zone = Zone(Clean(words[i + 1]));
            if (zone.Length > 0)
            {
                return (rst, zone);
            }
        }

        return ("", "");
    }

    static string Clean(string? w) => (w ?? "").Trim().ToUpperInvariant().Trim('?', '.', ',');

    /// <summary>"" unless <paramref name="w"/> is a district or a zone number 1–90.</summary>
    public static string Zone(string? w)
    {
        w = Clean(w);
        if (Districts.Contains(w))
        {
            return w;
        }

        // A zone must be 1–3 characters with at least one real digit. This keeps letter-only
        // groups such as "NN" from being read as numbers.
        if (w.Length is > 3 or 0 || !w.Any(char.IsDigit))
        {
            return "";
        }

        // Letters are cut-number digits: A=1, N=9, O and T=0.
        if (!w.All(c => char.IsDigit(c) || c is 'A' or 'N' or 'O' or 'T'))
        {
            return "";
        }

        // Example: "1T" becomes "10" and "A4" becomes "14". The result is always the plain decimal
        // form, without leading zeros.
        return int.TryParse(new string(w.Select(c => c switch { 'O' or 'T' => '0', 'N' => '9', 'A' => '1', var x => x }).ToArray()), out var z) && z is >= 1 and <= 90
            ? z.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>The live run window containing <paramref name="utc"/>, or null outside it.</summary>
    public static (DateTimeOffset From, DateTimeOffset To)? Window(DateTimeOffset utc)
    {
        utc = utc.ToUniversalTime();
        var start = Start(utc.Year);
        // The window is half-open: it runs from start inclusive to start plus 24 h exclusive.
        return utc >= start && utc < start.AddHours(24) ? (start, start.AddHours(24)) : null;
    }

    /// <summary>12:00 UTC eight days before the last Sunday of November.</summary>
    public static DateTimeOffset Start(int year)
    {
        // Walk back from 30 November to the last Sunday, then step back 8 days, which always lands
        // on a Saturday.
        var d = new DateTime(year, 11, 30);
        while (d.DayOfWeek != DayOfWeek.Sunday)
        {
            d = d.AddDays(-1);
        }

        var s = d.AddDays(-8);
        return new DateTimeOffset(s.Year, s.Month, s.Day, 12, 0, 0, TimeSpan.Zero);
    }
}
