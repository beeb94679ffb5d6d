namespace Hcc.Module.Cw;

internal sealed partial class CwScp
{
    /// <summary>Whether two calls hold the same digits in the same order: a misread letter is near, another number
    /// is another station.</summary>
    static bool SameDigits(string a, string b) => a.Where(char.IsAsciiDigit).SequenceEqual(b.Where(char.IsAsciiDigit));
}
