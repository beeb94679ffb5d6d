using System.Text;

namespace Hcc.Module.Cw;

public sealed partial class CwPcmCapture
{
    /// <summary>Writes 16-bit mono PCM as a WAV file, the "fmt " chunk first, as ReadWav reads it.</summary>
    public static void WriteWav(string path, ReadOnlySpan<short> samples, int rate)
    {
        using var bw = new BinaryWriter(File.Create(path), Encoding.ASCII);
        int dataBytes = samples.Length * 2;
        // The RIFF size excludes the first 8 bytes: 44-byte header − 8 = 36, plus the data.
        bw.Write("RIFF"u8); bw.Write(36 + dataBytes);
        bw.Write("WAVEfmt "u8); bw.Write(16);
        // Format 1 is integer PCM, and the 1 that follows means a single channel.
        bw.Write((short)1); bw.Write((short)1);
        // The byte rate is rate × 2 because each mono 16-bit frame is 2 bytes.
        bw.Write(rate); bw.Write(rate * 2);
        bw.Write((short)2); bw.Write((short)16);
        bw.Write("data"u8); bw.Write(dataBytes);
        foreach (var s in samples) bw.Write(s);
    }
}
