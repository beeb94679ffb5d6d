/*
 * Audio received as 16-bit mono PCM is buffered by two types, each guarding its own state with a
 * lock. CwRecorder keeps samples up to a clamped length, along with each decoded word and the
 * audio second it arrived at. Its Save snapshots both lists and writes a WAV, a text copy and a
 * JSON summary that share one file stem. CwPcmCapture fills a fixed 60-second array at 48 kHz and
 * writes it once, as capture.wav, when the array is full. ReadWav loads such a file back, taking
 * the rate from the header and the samples from the first data chunk.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Hcc.Module.Cw;

internal readonly record struct CwNote(string Code, string Arg, string Text)
{
    public static readonly CwNote None = new("", "", "");
    /// <summary>
    /// Any is false for None and for any note whose Code is empty, whatever Arg and Text hold.
    /// </summary>
    public bool Any => Code.Length > 0;
}

/// <summary>Grabación del audio recibido, hasta un máximo de segundos, con las palabras leídas y su segundo en el audio.</summary>
internal sealed class CwRecorder
{
    public const int DefaultSeconds = 120;

    private readonly List<short> _pcm;
    private readonly int _max;
    private readonly List<(double At, string Text)> _words;

    public CwRecorder(int rate, int maxSeconds)
    {
        Rate = rate;
        // The initial capacity holds 30 seconds of samples, so early pushes do not keep regrowing
        // the list.
        _pcm = new List<short>(rate * 30);
        // The cap is counted in samples, with maxSeconds clamped to 5..600: at 48000 Hz, 120 gives
        // 5,760,000 samples and 1000 is cut to 600, giving 28,800,000.
        _max = rate * Math.Clamp(maxSeconds, 5, 600);
        StartedUtc = DateTime.UtcNow;
        Mode = "";
        Reading = "";
        _words = new List<(double, string)>();
    }

    public int Rate { get; }
    public DateTime StartedUtc { get; init; }
    public long DialHz { get; init; }
    public string Mode { get; init; }
    public int PitchHz { get; init; }
    public int Wpm { get; init; }
    public string Reading { get; init; }

    public void AddWord(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return;
        // The lock on _pcm also guards _words. A word's time is the samples held so far divided by
        // Rate, so 96,000 samples at 48000 Hz stamp it at 2.0 s. Words arriving after the cap is
        // reached are dropped.
        lock (_pcm)
            if (_pcm.Count < _max)
                _words.Add(((double)_pcm.Count / Rate, word.Trim()));
    }

    public double Seconds { get { lock (_pcm) return (double)_pcm.Count / Rate; } }
    public bool Full { get { lock (_pcm) return _pcm.Count >= _max; } }

    public void Push(ReadOnlySpan<short> pcm)
    {
        lock (_pcm)
        {
            // Audio beyond the remaining room is silently discarded, so the list never grows past
            // _max.
            var room = _max - _pcm.Count;
            if (room <= 0) return;
            var take = pcm[..Math.Min(room, pcm.Length)];
            foreach (var s in take) _pcm.Add(s);
        }
    }

    /// <summary>Guarda el WAV, la copia .txt y el .json. <c>pending</c> lo que aún no se había cerrado.</summary>
    public string Save(string folder, string pending, int decodeHz, int wpmNow)
    {
        short[] pcm;
        (double At, string Text)[] words;
        // Both lists are copied under the lock, so the file writing below runs without blocking
        // Push or AddWord.
        lock (_pcm) { pcm = _pcm.ToArray(); words = _words.ToArray(); }
        // Under one second of audio, nothing is written and an empty string is returned.
        if (pcm.Length < Rate) return "";
        Directory.CreateDirectory(folder);
        // A DialHz of 7030000 gives a stem ending in "-7030_00"; the dot is replaced so the name
        // carries no extra extension dot.
        var stem = StartedUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + (DialHz / 1000.0).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', '_');
        var path = Path.Combine(folder, stem + ".wav");
        using (var fs = File.Create(path))
        using (var bw = new BinaryWriter(fs, Encoding.ASCII))
        {
            // This is the standard 44-byte header: PCM format 1, one channel, byte rate Rate*2,
            // block align 2, 16 bits. The RIFF size is 36 plus the data bytes. BinaryWriter writes
            // these values little-endian, as WAV requires.
            int dataBytes = pcm.Length * 2;
            bw.Write("RIFF"u8); bw.Write(36 + dataBytes);
            bw.Write("WAVEfmt "u8); bw.Write(16);
            bw.Write((short)1); bw.Write((short)1);
            bw.Write(Rate); bw.Write(Rate * 2);
            bw.Write((short)2); bw.Write((short)16);
            bw.Write("data"u8); bw.Write(dataBytes);
            foreach (var s in pcm) bw.Write(s);
        }

        pending = (pending ?? "").Trim();
        var joined = string.Join(" ", words.Select(w => w.Text));
        // Text not yet closed into a word is appended after the closed words, and Trim avoids a
        // leading space when there are no words.
        if (pending.Length > 0) joined = (joined + " " + pending).Trim();
        var sb = new StringBuilder();
        sb.AppendLine("# " + StartedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC  "
                      + (DialHz / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " kHz "
                      + Mode + "  lectura " + Reading + "  tono " + decodeHz + " Hz  " + wpmNow + " WPM");
        sb.AppendLine(joined);
        sb.AppendLine();
        sb.AppendLine("# palabra por palabra (segundo del audio)");
        foreach (var (at, text) in words)
            sb.AppendLine(at.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(6) + "  " + text);
        if (pending.Length > 0)
            sb.AppendLine("   fin  " + pending + "   (sin asentar al parar)");
        File.WriteAllText(Path.Combine(folder, stem + ".copia.txt"), sb.ToString(), new UTF8Encoding(false));
        var meta = new
        {
            startedUtc = StartedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            seconds = Math.Round((double)pcm.Length / Rate, 1),
            dialHz = DialHz, mode = Mode, pitchHz = PitchHz, guessHz = decodeHz,
            wpm = Wpm, wpmDecoded = wpmNow, reading = Reading, text = joined,
        };
        File.WriteAllText(Path.Combine(folder, stem + ".json"),
            System.Text.Json.JsonSerializer.Serialize(meta, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        return path;
    }
}

/// <summary>Captura un minuto del audio que recibe el módulo y lo escribe como WAV en la carpeta del laboratorio al llenarse.</summary>
public sealed partial class CwPcmCapture
{
    public const int Rate = 48000, Seconds = 60;
    /// <summary>
    /// 48000 × 60 gives 2,880,000 samples, allocated once in the constructor.
    /// </summary>
    private const int CapSamples = Rate * Seconds;

    private readonly object _gate = new();
    private readonly short[] _buf;
    private int _n;
    private bool _done;
    private string? _path;
    private readonly string labDir;

    public CwPcmCapture(string labDir) { this.labDir = labDir; _buf = new short[CapSamples]; }

    public bool Done { get { lock (_gate) return _done; } }
    public string? Path { get { lock (_gate) return _path; } }
    public int Samples { get { lock (_gate) return _n; } }

    public static string LabDir(string dataRoot)
    {
        var d = System.IO.Path.Combine(dataRoot, "cw", "lab");
        System.IO.Directory.CreateDirectory(d);
        return d;
    }

    public void Push(ReadOnlySpan<short> pcm)
    {
        if (pcm.Length == 0) return;
        string? write = null;
        lock (_gate)
        {
            if (_done) return;
            var room = CapSamples - _n;
            var n = Math.Min(pcm.Length, room);
            if (n <= 0) return;
            pcm[..n].CopyTo(_buf.AsSpan(_n));
            _n += n;
            // Setting _done under the lock makes every later Push return early. The buffer
            // therefore stops changing once full, and it can be written outside the lock.
            if (_n >= CapSamples)
            {
                _done = true;
                Directory.CreateDirectory(labDir);
                write = System.IO.Path.Combine(labDir, "capture.wav");
                _path = write;
            }
        }

        // Only the Push call that filled the buffer has a non-null write, so the file is written
        // once.
        if (write != null) WriteWav(write, _buf.AsSpan(0, CapSamples), Rate);
    }

    public static short[] ReadWav(string path, out int rate)
    {
        var bytes = System.IO.File.ReadAllBytes(path);
        if (bytes.Length < 44 || bytes[0] != (byte)'R') throw new System.IO.InvalidDataException("not wav");
        // The rate is read at the fixed offset 24, where it sits when fmt is the first chunk.
        rate = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(24));
        var pos = 12; int dataStart = -1, dataLen = 0;
        while (pos + 8 <= bytes.Length)
        {
            var chunkId = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
            var sz = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos + 4));
            if (chunkId == "data") { dataStart = pos + 8; dataLen = sz; break; }
            // Chunks are walked from offset 12, skipping an odd-sized chunk's pad byte until data
            // is found.
            pos += 8 + sz + (sz & 1);
        }

        if (dataStart < 0) throw new System.IO.InvalidDataException("no data chunk");
        // The count is limited by both the declared size and the bytes actually present, so a
        // cut-off file yields fewer samples. Each sample is read as 16-bit little-endian.
        int n = Math.Min(dataLen / 2, (bytes.Length - dataStart) / 2);
        var outArr = new short[n];
        for (int i = 0; i < n; i++) outArr[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(dataStart + i * 2));
        return outArr;
    }
}
