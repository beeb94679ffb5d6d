/*
 * Two small immutable record structs hold CW keying measurements and compare by value, as record
 * structs do.
 */
namespace Hcc.Module.Cw;

internal readonly record struct CwTiming(double UnitMs, double DashUnits, double ElementGapUnits, double LetterGapUnits);

internal readonly record struct CwRun(bool Mark, double Ms, double Snr);
