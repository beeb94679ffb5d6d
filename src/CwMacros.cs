namespace Hcc.Module.Cw;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// A named set of eight macro slots, one per operating style:
/// "qso" the plain RST QSO, "dx" RST for DX pile-ups, "test" RST + serial contest, "cwt" exchange only,
/// "lzdx" RST + zone. <see cref="Cq"/>/<see cref="RunExch"/>/<see cref="Tu"/> are the
/// f-key numbers (1..8) that send the call / exchange / close in Run mode. <see cref="SpCall"/>/
/// <see cref="SpExch"/> are the S&amp;P call and exchange keys. <see cref="Serial"/> marks a
/// serial-number exchange.
/// </summary>
public sealed record CwMacroSet(
    string Id, string Name, CwMacro[] Keys,
    int[] Cq, int[] RunExch, int[] Tu, int[] SpCall, int[] SpExch, bool Serial);

/// <summary>
/// Free-text CW macros with placeholders {MYCALL} {CALL} {RST} {RSTN} {NAME} (and any token a key
/// bag supplies, such as {EXCH}), case-insensitive, expanded when the key fires. Five sets:
/// qso / dx / test / cwt / lzdx (<see cref="Sets"/>). The slot text is capped at 200 characters
/// so a macro can never become a megabyte transmission; Clean truncates anything longer.
/// </summary>
public static partial class CwMacros
{
    /// <summary>Slots per set — F1..F8.</summary>
    public const int Count = 8;
    /// <summary>Slot label width.</summary>
    public const int MaxLabel = 8;
    /// <summary>Slot text cap (chars); a macro is a macro, not a transmission.</summary>
    public const int MaxText = 200;

    /// <summary>The default slot text — what a fresh install and "restore defaults" give back. The
    /// CALL and RST defaults end their over with KN.</summary>
    public static IReadOnlyList<CwMacro> Defaults { get; } = new CwMacro[]
    {
        new("CQ",   "CQ CQ DE {MYCALL} {MYCALL} K"),
        new("CALL", "{CALL} DE {MYCALL} {MYCALL} KN"),
        new("RST",  "{CALL} DE {MYCALL} UR RST {RST} {RST} KN"),
        new("TU",   "{CALL} TU 73 DE {MYCALL} <SK>"),
        new("MY",   "{MYCALL}"),
        new("AGN",  "AGN?"),
        new("QRZ",  "QRZ? DE {MYCALL} K"),
        new("73",   "73 TU E E"),
    };

    /// <summary>The built-in five mode sets. No <BK> on the test/lzdx CQ lines — in those
    /// contests back-to-back is the norm.</summary>
    public static IReadOnlyList<CwMacroSet> Sets { get; } = new[]
    {
        new CwMacroSet("qso", "QSO", Defaults.ToArray(), new[] { 1 }, new[] { 3 }, new[] { 4 }, new[] { 2 }, new[] { 3 }, false),
        new CwMacroSet("dx", "DX", new[]
        {
            new CwMacro("CQ", "CQ DX DE {MYCALL} {MYCALL} K"),
            new CwMacro("5NN", "{RSTN}"),
            new CwMacro("TU", "TU {MYCALL}"),
            new CwMacro("MY", "{MYCALL}"),
            new CwMacro("HIS", "{CALL}"),
            new CwMacro("AGN", "AGN?"),
            new CwMacro("QRZ", "QRZ? {MYCALL}"),
            new CwMacro("UP", "UP"),
        }, Cq: new[] { 1 }, RunExch: new[] { 5, 2 }, Tu: new[] { 3 }, SpCall: new[] { 4 }, SpExch: new[] { 2, 3 }, Serial: false),
        new CwMacroSet("test", "TEST", new[]
        {
            new CwMacro("CQ", "CQ TEST {MYCALL} {MYCALL}"),
            new CwMacro("EXCH", "{RSTN} {EXCH}"),
            new CwMacro("TU", "TU {MYCALL}"),
            new CwMacro("MY", "{MYCALL}"),
            new CwMacro("HIS", "{CALL}"),
            new CwMacro("AGN", "AGN?"),
            new CwMacro("?", "?"),
            new CwMacro("NR?", "NR?"),
        }, Cq: new[] { 1 }, RunExch: new[] { 5, 2 }, Tu: new[] { 3 }, SpCall: new[] { 4 }, SpExch: new[] { 2 }, Serial: true),
        new CwMacroSet("cwt", "CWT", new[]
        {
            new CwMacro("CQ", "CQ CWT {MYCALL}"),
            new CwMacro("EXCH", "{EXCH}"),
            new CwMacro("TU", "TU {MYCALL}"),
            new CwMacro("MY", "{MYCALL}"),
            new CwMacro("HIS", "{CALL}"),
            new CwMacro("AGN", "AGN?"),
            new CwMacro("NAME?", "NAME?"),
            new CwMacro("NR?", "NR?"),
        }, Cq: new[] { 1 }, RunExch: new[] { 5, 2 }, Tu: new[] { 3 }, SpCall: new[] { 4 }, SpExch: new[] { 2 }, Serial: false),
        new CwMacroSet("lzdx", "LZ DX", new[]
        {
            new CwMacro("CQ", "CQ TEST {MYCALL} {MYCALL}"),
            new CwMacro("EXCH", "{RSTN} {EXCH}"),
            new CwMacro("TU", "TU {MYCALL}"),
            new CwMacro("MY", "{MYCALL}"),
            new CwMacro("HIS", "{CALL}"),
            new CwMacro("AGN", "AGN?"),
            new CwMacro("?", "?"),
            new CwMacro("ZONE?", "ZONE?"),
        }, Cq: new[] { 1 }, RunExch: new[] { 5, 2 }, Tu: new[] { 3 }, SpCall: new[] { 4 }, SpExch: new[] { 2 }, Serial: false),
    };

    /// <summary>The named set, or the first (QSO) set for an unknown id.</summary>
    public static CwMacroSet Set(string id) =>
        Sets.FirstOrDefault(s => s.Id.Equals((id ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? Sets[0];

    /// <summary>
    /// Slots from a saved JSON array [{"label":"CQ","text":"..."},...], falling back to the per-row
    /// defaults for any row missing or mistyped (and to the defaults for everything on absent,
    /// malformed, or non-array input). Up to eight rows; each cleaned by <see cref="Clean"/>.
    /// </summary>
    public static CwMacro[] Load(string? json) => Load(json, Defaults);

    /// <summary>Load with an explicit fallback row set — one per mode set.</summary>
    public static CwMacro[] Load(string? json, IReadOnlyList<CwMacro> defaults)
    {
        // The copy lets Load fill rows without touching the caller's defaults, and it is the
        // fallback for every row that is not replaced.
        CwMacro[] result = defaults.ToArray();
        if (string.IsNullOrWhiteSpace(json))
            return result;
        try
        {
            // The document is disposed when the method returns, so only strings copied out of it
            // survive.
            using var doc = JsonDocument.Parse(json);
            // A valid JSON object, number or string at the root yields the defaults, the same as
            // malformed input.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return result;
            int row = 0;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Array entries after the eighth are ignored, not rejected, so a longer saved
                // array still loads.
                if (row >= Count)
                    break;
                if (el.ValueKind == JsonValueKind.Object
                    && el.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String
                    && el.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                {
                    string text = t.GetString() ?? "";
                    // A saved slot still holding a superseded built-in default rides forward to
                    // the current default — only when this IS the built-in default (an operator
                    // keeping the old text on their own key is left alone).
                    if (Superseded.TryGetValue(text.Trim().ToUpperInvariant(), out var newer)
                        && row < defaults.Count && defaults[row].Text == newer)
                        text = newer;
                    // Passing result[row] as the fallback means a blank saved label keeps that
                    // row's default label. Clean then uppercases and caps the text, including any
                    // superseded text swapped in above.
                    result[row] = Clean(l.GetString() ?? "", text, result[row]);
                }
                // A skipped row (not an object, or label/text missing or not a string) still
                // counts as a slot, so the rows after it stay in their own slots and do not shift
                // up.
                row++;
            }
        }
        catch (JsonException)
        {
            // malformed → defaults
        }
        // Rows the array does not reach keep their defaults. An empty array gives the defaults
        // unchanged.
        return result;
    }

    /// <summary>Old built-in default texts and the current default each one became — a saved slot
    /// still holding one moves on when the default changes (see Load).</summary>
    private static readonly Dictionary<string, string> Superseded = new(StringComparer.Ordinal)
    {
        ["{CALL} DE {MYCALL} {MYCALL} K"] = "{CALL} DE {MYCALL} {MYCALL} KN",
        ["{CALL} DE {MYCALL} UR RST {RST} {RST} <BK>"] = "{CALL} DE {MYCALL} UR RST {RST} {RST} KN",
    };

    /// <summary>JSON array of the first eight slots, compact (the settings blob flavour).</summary>
    public static string Save(System.Collections.Generic.IReadOnlyList<CwMacro> keys)
        => JsonSerializer.Serialize(keys.Take(Count).Select(k => new { label = k.Label, text = k.Text }));

    /// <summary>Normalize typed slot text: label ≤8 chars (uppercased), text ≤200 chars (uppercased,
    /// truncated), whitespace collapsed; a blank label falls back to the slot's previous label.</summary>
    public static CwMacro Clean(string? label, string? text, CwMacro fallback)
    {
        // Trimming and then collapsing runs of whitespace to one space turns "  cq   de\tw4abc "
        // into "CQ DE W4ABC".
        label = Spaces().Replace((label ?? "").Trim(), " ").ToUpperInvariant();
        text = Spaces().Replace((text ?? "").Trim(), " ").ToUpperInvariant();
        if (label.Length > MaxLabel)
            label = label.Substring(0, MaxLabel);
        // Truncation happens after collapsing, so the 200-character cap applies to the normalized
        // text.
        if (text.Length > MaxText)
            text = text.Substring(0, MaxText);
        // Empty text is kept as is. Only an empty label falls back.
        return new CwMacro(label.Length > 0 ? label : fallback.Label, text);
    }

    /// <summary>
    /// Expand placeholders; {RSTN} = contest cut (9→N, 0→T). An empty value or unknown token
    /// is surfaced via <paramref name="missing"/>, so a macro never keys with gaps.
    /// Whitespace collapsed.
    /// Returns "" when a token is missing.
    /// </summary>
    public static string Expand(string? text, string? myCall, string? call, string? rst, string? name, out string missing)
        => Expand(text, new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["MYCALL"] = myCall, ["CALL"] = call, ["RST"] = rst,
            ["RSTN"] = Cut(rst),
            ["NAME"] = name,
        }, out missing);

    /// <summary>
    /// Contest 9&rarr;N, 0&rarr;T cut — RST 599 goes out as 5NN.
    /// </summary>
    public static string Cut(string? rst) => (rst ?? "").Replace('9', 'N').Replace('0', 'T');

    /// <summary>A call-shaped word: letters/digits with up to two "/" parts,
    /// 3..12 chars, at least one digit AND one letter. "W4ABC" yes; "AGN?" (punctuation),
    /// "TEST" (no digit) no.</summary>
    public static bool LooksLikeCall(string? word)
    {
        // Uppercasing before the match lets "w4abc" count as a call.
        word = (word ?? "").Trim().ToUpperInvariant();
        int len = word.Length;
        // Length counts slashes too. "W4ABC/QRP" is 9 characters and passes. "K1" is too short,
        // even though it has a digit and a letter.
        return len >= 3 && len <= 12
            && Call().IsMatch(word)
            && word.Any(char.IsDigit)
            && word.Any(char.IsLetter);
    }

    /// <summary>
    /// Expand placeholders from a key bag. Each token is looked up by its uppercased name;
    /// the first empty or unknown token is surfaced via <paramref name="missing"/> and the
    /// result is then "". Whitespace collapsed.
    /// </summary>
    public static string Expand(string? text, IReadOnlyDictionary<string, string?> values, out string missing)
    {
        string miss = "";
        string built = Token().Replace(text ?? "", m =>
        {
            // Tokens are matched case-insensitively by uppercasing, so the keys in the bag must be
            // uppercase: the lookup itself is ordinal.
            string key = m.Groups[1].Value.ToUpperInvariant();
            values.TryGetValue(key, out var v);
            // A value that is only whitespace counts as missing, the same as null or an absent
            // key.
            v = (v ?? "").Trim().ToUpperInvariant();
            // Only the first empty or unknown token is recorded. Later ones still expand to "" but
            // do not replace the name reported.
            if (v.Length == 0 && miss.Length == 0)
                miss = key;
            return v;
        });
        missing = miss;
        // Any missing token blanks the whole expansion, so a caller must check missing or an empty
        // string, never a partly filled macro. Example: "{call}  TU" with CALL "w4abc" gives
        // "W4ABC TU".
        return miss.Length == 0 ? Spaces().Replace(built, " ").Trim() : "";
    }

    /// <summary>
    /// Only 1 to 10 letters inside braces form a token. "{MY CALL}" or "{RST1}" stay in the text as
    /// literal characters and are never reported missing.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z]{1,10})\}")]
    private static partial Regex Token();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// The pattern allows only uppercase letters, so callers must uppercase first, as LooksLikeCall
    /// does. "DL/W4ABC/P" passes with two slash parts; "A//B" fails.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]+(/[A-Z0-9]+){0,2}$")]
    private static partial Regex Call();
}
