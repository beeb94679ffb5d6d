namespace Hcc.Module.Cw;

// The rig-side tuning values for CW received in USB: the dial sits one pitch below the carrier
// so the carrier is heard as a tone at that pitch.
public static class CwTune
{
    public const int PitchHz = 700;       // USB-demod: the audible tone = dialHz + PitchHz
    public const int WidthHz = 500;
    public const int UsbWidthHz = 2400;
    public const int KeyerWidthHz = 500;

    // USB-demod dial that renders carrierHz at `pitchHz` — or 0 when it can't go that low (carrier
    // too close to DC). An out-of-range pitch falls back to the 700 default.
    public static long UsbDial(long carrierHz, int pitchHz)
    {
        // Pitches below 200 or above 1500 Hz are replaced by PitchHz.
        int p = pitchHz is >= 200 and <= 1500 ? pitchHz : PitchHz;
        // Example: a 7,030,000 Hz carrier at 700 Hz pitch gives a 7,029,300 Hz dial.
        long dial = carrierHz - p;
        return dial > 0 ? dial : 0;
    }
}
