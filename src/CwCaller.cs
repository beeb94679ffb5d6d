namespace Hcc.Module.Cw;

/// <summary>One slot of one caller, as the decoder left it.</summary>
public sealed record CwCaller(int Hz, string Call, int Seen, bool Sure, bool ToMe, int Wpm, int Snr,
                              string Text, long At, int Passes = 1, bool? Known = null, string? Like = null,
                              bool Cq = false);
