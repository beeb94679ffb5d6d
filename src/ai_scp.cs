using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HamCommandCenter.Modules;

namespace Hcc.Module.Cw;

/// <summary>
/// The MASTER.SCP super check partial list: known callsigns, one per line, '#' starting a comment. A decoded
/// call that is not in the list may be reported as its single close neighbour in it.
/// </summary>
internal sealed partial class CwScp
{
    readonly HashSet<string> _calls;
    readonly Dictionary<int, string[]> _byLength;
    // What each decoded call nearly is, by exact string: decided once.
    readonly ConcurrentDictionary<string, string?> _near = new(StringComparer.Ordinal);

    CwScp(HashSet<string> calls)
    {
        _calls = calls;
        _byLength = calls.GroupBy(c => c.Length).ToDictionary(g => g.Key, g => g.ToArray());
    }

    public int Count => _calls.Count;

    /// <summary>Parses the raw partial list: one token per line, '#'-comments and lines with other characters skipped.</summary>
    public static CwScp Parse(IEnumerable<string> lines)
    {
        var calls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in lines)
        {
            var t = (raw ?? "").Trim().ToUpperInvariant();
            // Lengths 3 to 12 only; a '#' line is a comment.
            if (t.Length is < 3 or > 12 || t[0] == '#') continue;
            if (t.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '/')) continue;
            calls.Add(t);
        }
        return new CwScp(calls);
    }

    public bool Known(string call)
    {
        var t = (call ?? "").Trim().ToUpperInvariant();
        // A call counts as known by its text or its canonical form.
        return t.Length > 0 && (_calls.Contains(t) || _calls.Contains(Callsign.Canonical(t)));
    }

    /// <summary>
    /// The list member a decoded call is reported as, when exactly one is clearly the closest within one edit;
    /// null for a call that is known, too short, or has no such neighbour.
    /// </summary>
    public string? Near(string call)
    {
        var t = (call ?? "").Trim().ToUpperInvariant();
        // Each decoded string is searched once and its result, null included, is kept for reuse.
        return t.Length >= 3 && !Known(t) ? _near.GetOrAdd(t, Find) : null;
    }

    string? Find(string t)
    {
        string? best = null;
        double bestCost = double.MaxValue, secondCost = double.MaxValue;
        // One edit can only change the length by one, so only those three lengths are searched.
        for (int n = t.Length - 1; n <= t.Length + 1; n++)
            if (_byLength.TryGetValue(n, out var same))
                foreach (var c in same)
                {
                    // Candidates whose digits differ from the decoded call's are skipped.
                    if (!SameDigits(t, c)) continue;
                    var d = CwCalls.DistanceWithin(t, c, NearWithin);
                    if (d > NearWithin) continue;
                    if (d < bestCost) { (secondCost, bestCost, best) = (bestCost, d, c); continue; }
                    if (d < secondCost) secondCost = d;
                }
        // A second candidate costing no more than 0.2 above the best makes the match ambiguous,
        // and then none is given.
        return best != null && secondCost > bestCost + 0.2 ? best : null;
    }

    public static string PathIn(string dataRoot) => System.IO.Path.Combine(dataRoot, "cw", "MASTER.SCP");
    public static IEnumerable<string> Places(string dataRoot)
    {
        yield return PathIn(dataRoot);
        // N1MM Logger+'s own copy, as a fallback.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // An empty folder path means no documents folder, so no fallback is offered.
        if (docs.Length > 0) yield return System.IO.Path.Combine(docs, "N1MM Logger+", "SupportFiles", "MASTER.SCP");
    }

    public const int MinCalls = 1000;
    /// <summary>Loads the file if it exists and holds at least <see cref="MinCalls"/> calls; null otherwise.</summary>
    public static CwScp? Load(string path)
    {
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            var scp = Parse(System.IO.File.ReadLines(path));
            // A file of fewer than 1000 calls is treated as unusable.
            return scp.Count >= MinCalls ? scp : null;
        }
        catch { return null; }
    }

    public const double NearWithin = 1;
}

/// <summary>
/// The list on disk, watched: looked at again at most once a minute and re-read when its path or write time
/// changes. <see cref="CwScp"/> is immutable, so callers can tell a new list by reference.
/// </summary>
internal sealed class CwScpFile(Func<string> dataRoot)
{
    // The folder is asked for on each look, as it can be chosen after this was built.
    readonly object _gate = new();
    CwScp? _scp;
    string _path = "";
    DateTime _stamp;
    long _lookedAt = long.MinValue;
    public const int LookMs = 60000;

    public string FilePath => _path;

    public CwScp? Current
    {
        get
        {
            var now = Environment.TickCount64;
            lock (_gate)
            {
                // Between looks the last list is returned with no disk access; the first call
                // always looks.
                if (_lookedAt != long.MinValue && now - _lookedAt < LookMs) return _scp;
                _lookedAt = now;
                try
                {
                    // The first place that exists wins; with none, path is empty.
                    var path = CwScp.Places(dataRoot()).FirstOrDefault(System.IO.File.Exists) ?? "";
                    var stamp = path.Length > 0 ? System.IO.File.GetLastWriteTimeUtc(path) : default;
                    // Only a new path or write time reloads the list, and the look time moves on
                    // even when the list is unchanged.
                    if (path != _path || stamp != _stamp)
                    {
                        var loaded = path.Length > 0 ? CwScp.Load(path) : null;
                        // A file that cannot be used keeps the last list; no file at all drops it.
                        if (loaded != null || path.Length == 0) _scp = loaded;
                        (_path, _stamp) = (path, stamp);
                    }
                }
                catch
                {
                    // Unchanged stays unchanged.
                }
                return _scp;
            }
        }
    }
}
