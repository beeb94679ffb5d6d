namespace Hcc.Module.Cw;

// Keying settings for the Morse tone generator.
public sealed record MorseKeying
{
    public int PitchHz { get; init; } = 700;
    public int Wpm { get; init; } = 22;
    /// <summary>
    /// When this is set, characters are sent at Wpm, and only the spacing is slowed toward this
    /// speed.
    /// </summary>
    public int FarnsworthWpm { get; init; }            // 0 = off
    public double RiseMs { get; init; } = 5;
    public MorseEdge Edge { get; init; }
    /// <summary>
    /// Weight shifts on-time between the dit and the following gap, so element timing stays the
    /// same overall.
    /// </summary>
    public int WeightPct { get; init; } = 50;          // 50 = balanced keying; ≠50 trades dit vs gap
    public double DashRatio { get; init; } = 3;        // dash on-time vs a balanced dit
    public int WordUnits { get; init; } = 7;           // standard 7
    public int Amp { get; init; } = 12000;
    // Tx tails (ms): lead-in before the first element, dwell after the last one.
    public int LeadMs { get; init; } = 30;
    /// <summary>
    /// Any negative value selects the generator's default tail, not a zero-length tail.
    /// </summary>
    public int TailMs { get; init; } = -1;             // <0 = default
    public int SampleRate { get; init; } = 12000;
}

/// <summary>The shape of each element's rise and fall.</summary>
public enum MorseEdge { Hann, Blackman }
