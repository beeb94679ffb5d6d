/*
 * Runs a CW operating desk as one partial module class. Received 48 kHz audio arrives through
 * OnRx, is queued on a bounded channel and processed on a worker task. There it feeds a tone copy,
 * an auto-tune follower, a recorder and a trained decoder, whose settled words drive the band
 * board, the QSO fields, spot reports and split hints. Transmission is serialised under _txGate:
 * TrySend either starts SendLoopAsync or queues behind it, and the loop keys each message through
 * the radio's keyer over CAT or as rendered 12 kHz tone audio under PTT. Run, RIT and split state
 * decide the transmit frequency, and Snapshot and Live copy shared state under its locks into
 * anonymous objects for the panel.
 */
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using HamCommandCenter.Modules;

namespace Hcc.Module.Cw;

/// <summary>
/// The CW desk: copies Morse from the radio's audio with the trained decoder, keys it either through the radio's own
/// keyer over CAT or as a tone into USB, and keeps the exchange, the contest keys and the log for the QSO in front of
/// the operator.
/// </summary>
public sealed partial class CwModule : DeskModuleBase, IRxSink
{
    // --- the band board -------------------------------------------------------------------------------------------
    // The CW desk's own recollection of the band: what was copied and sent, QSO by QSO, and at what frequency. Kept in
    // memory only: after a restart the desk starts empty.

    /// <summary>One QSO: the words copied on it and what was sent back.</summary>
    private sealed class BoardQso(int id, DateTimeOffset at, long hz)
    {
        public readonly int Id = id;
        public readonly DateTimeOffset At = at;
        /// <summary>
        /// BoardHere rewrites this while the QSO stays current, so it follows the frequency in
        /// steps of up to BoardBreakHz without starting a new entry.
        /// </summary>
        public long Hz = hz;
        public string Dx = "";
        public string Logged = "";
        public bool Closed;
        /// <summary>
        /// The tick at which the QSO was last chosen as current; BoardHere compares it with
        /// BoardQuietMs to decide that the QSO went quiet.
        /// </summary>
        public long Tick = Environment.TickCount64;
        /// <summary>Counts every change of this QSO.</summary>
        public int Ver;
        public readonly List<BoardLine> Lines = [];
        /// <summary>
        /// Recomputed on every read by summing all lines, so BoardTrim's loop pays one full pass
        /// for each line it removes.
        /// </summary>
        public int Length { get { return Lines.Sum(l => l.Text.Length); } }
    }

    /// <summary>
    /// One run of text on a QSO, copied (Tx false) or sent. Pos is a decoder sample position:
    /// BoardRx uses it to put copied words before any sent line that came after them.
    /// </summary>
    private sealed class BoardLine(bool tx, long pos)
    {
        public readonly bool Tx = tx;
        public long Pos = pos;
        public readonly StringBuilder Text = new();
    }

    /// <summary>A message waiting its turn on the key.</summary>
    private sealed class Waiting(string text)
    {
        public string Text = text;
    }

    private readonly object _boardGate = new();
    private readonly List<BoardQso> _board = [];
    private int _boardSeq;
    private int _boardGen;
    /// <summary>
    /// A frequency more than this many Hz away from the current QSO's starts a new QSO on the
    /// board.
    /// </summary>
    internal const int BoardBreakHz = 150;
    /// <summary>
    /// A QSO with no new words for 90 s is treated as over, and the next words open a new one.
    /// </summary>
    internal const int BoardQuietMs = 90000;
    /// <summary>
    /// At most 40 QSOs are kept; BoardNew drops the oldest ones past that.
    /// </summary>
    private const int BoardMax = 40;
    /// <summary>
    /// Character budget per QSO. BoardTrim drops the oldest lines until the QSO is under it, but
    /// keeps the last line even if that one alone is longer.
    /// </summary>
    private const int BoardMaxChars = 2400;
    /// <summary>
    /// The sample amplitude that a 100 % TX drive level maps to.
    /// </summary>
    internal const int FullScale = 30000;

    /// <summary>The file the last recording was saved to.</summary>
    private string _recFile = "";
    private HamCommandCenter.Modules.IStation? _st;
    /// <summary>
    /// Set by a user activation or by any op that tunes. While it is set, Snapshot keeps calling
    /// ArmUsb, so the radio is put on the desk's mode.
    /// </summary>
    private bool _mayRetune;
    private bool _attached;
    private volatile bool _active;       // module is activated
    private CwCopy? _ear;
    private CwAutoTune? _auto;
    private CwPcmCapture? _cap;
    private CwRecorder? _rec;
    private bool _lab;
    private bool _autoOn = true;         // the follower; the op can switch it off
    private int _width = 500;            // read filter: 500 Hz, or 250 to dig a word out of heavier QRM
    private int _txWpm = 22;             // the speed SEND keys
    internal int QrlListenMs = 3000;      // how long to listen after sending "QRL?"
    private CwMacro[] _macros = [.. CwMacros.Defaults];
    /// <summary>The other station's callsign, for {CALL}.</summary>
    private string _dxCall = "";
    private readonly List<string> _words = [];
    private long _wordsDial;             // dial the copy above was made on; a jump past the filter empties it
    private string _dxRst = "599";
    private string _dxRcvd = "599";      // the report he gave back
    private string _lastLogged = "";     // the call just logged
    /// <summary>
    /// Log lookups per call, with the tick each was made. Worked reuses an entry for 30 s and
    /// empties the whole cache once it holds more than 400 entries.
    /// </summary>
    private readonly Dictionary<string, (bool Worked, long At)> _workedCache = new(StringComparer.Ordinal);
    private string _dxName = "";
    private string _dxQth = "";
    private DateTimeOffset _qsoStart;

    /// <summary>What the desk last refused or reported, for the panel.</summary>
    private CwNote _note = CwNote.None;
    /// <summary>
    /// The pitch the radio's own keyer uses, as read over CAT (cat-level CWPITCH) or set by
    /// PushRadioPitch. DialFor, RfOfTone and ZeroBeatAsync offset the dial by its difference from
    /// the desk's pitch.
    /// </summary>
    private int _radioPitch = 700;
    private string _copyErr = "";
    /// <summary>
    /// The tick at which Snapshot retries StartCopy, and the current backoff, which grows from 1 s
    /// to CopyRetryMaxMs.
    /// </summary>
    private long _copyRetryAt;
    private int _copyRetryMs;
    internal const int CopyRetryMaxMs = 10000;
    /// <summary>
    /// In lab mode: the tick of the last live.log line, and the samples fed since that line.
    /// </summary>
    private long _logAt;
    private long _logSamples;

    private string _liveText = "";       // what the op has typed in live mode
    /// <summary>
    /// How many characters of _liveText have been handed to TrySend. Both fields are guarded by
    /// _txGate.
    /// </summary>
    private int _liveSent;
    private volatile bool _liveOn;
    /// <summary>
    /// How long SendLoopAsync holds the key (and PTT on USB) after a message when live mode is on,
    /// waiting for the next typed word.
    /// </summary>
    internal const int LiveHangMs = 900;

    private string _needCall = "";
    private object? _need;                        // what NeedBlock made of it, and for which call
    private long _needAt;
    /// <summary>
    /// Keys of the form call@kHz, with the tick each was last reported. ReportHeard skips a key
    /// reported within ten minutes and empties the map once it holds more than 500 entries.
    /// </summary>
    private readonly Dictionary<string, long> _reported = new(StringComparer.Ordinal);

    private CwRed? _red;                                  // the trained decoder, once loaded
    private readonly List<short> _redEarly = [];          // audio heard while the decoder is still loading
    private readonly object _redGate = new();
    /// <summary>
    /// Non-null while a model load runs; EnsureRed starts at most one at a time, under _redGate.
    /// </summary>
    private Task? _redLoading;
    private string _redErr = "";
    /// <summary>The live decoder, once the model is loaded.</summary>
    private CwRedLive? _redLive;

    /// <summary>The callers heard in the passband, by offset.</summary>
    private CwCallers? _callers;

    /// <summary>The stations heard across the band, from IQ.</summary>
    private CwBand? _band;

    /// <summary>The op's SCP call list, behind the chips. Null until the data folder is known.</summary>
    private CwScpFile? _scp;
    /// <summary>
    /// Created on first read once _st is set. The data root is passed as a delegate, not as a path
    /// fixed at creation; the property is null before the desk has started.
    /// </summary>
    private CwScpFile? Scp => _scp ??= _st is null ? null : new CwScpFile(() => _st.Info.DataRoot);

    // --- one transmission at a time -------------------------------------------------------------------------
    // Keying runs on its own task. Pressing SEND while a message is out queues the new one behind it; in live mode
    // the words typed on top of the last queued live message are appended to it.

    private readonly object _txGate = new();
    private readonly Queue<Waiting> _txQueue = new();
    /// <summary>
    /// The last message queued, kept so live typing can append to it while _tailLive says it came
    /// from the live box.
    /// </summary>
    private Waiting? _txTail;
    private bool _tailLive;
    private string _txText = "";
    /// <summary>
    /// Pairs of character index and the second at which that character starts, from
    /// MorseUsb.Progress; TxBlock walks them to place the mark.
    /// </summary>
    private List<(int, double)> _txProgress = [];
    private long _txStartTick;
    /// <summary>
    /// Starts at half of long.MinValue, so the first subtraction from the current tick counts as
    /// long ago without overflowing.
    /// </summary>
    private long _txEndedAt = long.MinValue / 2;
    private CancellationTokenSource? _sendCts;
    /// <summary>
    /// 1 while a send loop owns the key, 0 otherwise. It is written with Interlocked and read with
    /// Volatile, because the audio worker, the tune tasks and the send task all test it.
    /// </summary>
    private int _sending;
    /// <summary>
    /// A message is refused when this many are already waiting.
    /// </summary>
    internal const int MaxQueued = 8;
    /// <summary>
    /// The longest message audio accepted, 120 s, checked by SendProblem before keying.
    /// </summary>
    internal const int MaxSendMs = 120000;
    /// <summary>
    /// How far ahead of real time ToneSendAsync may write tone audio before it pauses.
    /// </summary>
    internal const int TxLeadMs = 500;
    /// <summary>
    /// Extra time added to every PTT request beyond the audio it must cover.
    /// </summary>
    internal static readonly TimeSpan SendSlack = TimeSpan.FromSeconds(5);

    /// <summary>The block SEND shows while a transmission is out.</summary>
    private object TxBlock()
    {
        // Read under _txGate because the send loop replaces _txText and _txProgress while it runs.
        lock (_txGate)
        {
            int mark = 0;
            if (_txText.Length > 0)
            {
                // Seconds since the first character left. For example, 1.2 s in with marks (0,
                // 0.0), (1, 0.36), (2, 1.4): the loop stops at 1.4 and the mark is 1.
                double at = (Environment.TickCount64 - _txStartTick) / 1000.0;
                // The marks are in order: the position of the character on the key right now.
                foreach (var (idx, sent) in _txProgress)
                {
                    if (sent > at) break;
                    mark = idx;
                }
            }
            // The queued texts are copied out under the lock, so the panel shows the live box's
            // appended words as they stand at this moment.
            return new { sending = _txText, sent = mark, waiting = _txQueue.Count, queued = _txQueue.Select(q => q.Text).ToArray() };
        }
    }

    /// <summary>
    /// The manifest is read from the embedded module.json resource; construction throws if it is
    /// missing.
    /// </summary>
    public CwModule() : base(LoadManifest()) { }

    private static ModuleManifest LoadManifest()
    {
        using var s = typeof(CwModule).Assembly.GetManifestResourceStream("module.json")
            ?? throw new InvalidOperationException("module.json is not embedded");
        using var r = new StreamReader(s);
        return ModuleManifest.Parse(r.ReadToEnd());
    }

    // --- the board ------------------------------------------------------------------------------------------------

    private long BoardHz() => Anchored ? _runHz : RxRfHz();

    /// <summary>The QSO the words arriving now belong to: the last one, unless it is closed, another frequency or
    /// gone quiet.</summary>
    private BoardQso BoardHere()
    {
        // BoardHz gives the anchored CQ frequency during a run and the heard RF, RIT included,
        // otherwise. Because of that, RIT moves to callers in a run don't break the run into many
        // QSOs. Runs under _boardGate, like both of its callers.
        long hz = BoardHz();
        long now = Environment.TickCount64;
        var q = _board.Count > 0 ? _board[^1] : null;
        // An open QSO with nothing on it yet is reused and moved to the current frequency, so
        // hopping around before anything is copied leaves no empty entries.
        if (q != null && q.Lines.Count == 0 && !q.Closed)
        {
            q.Hz = hz;
            q.Tick = now;
            return q;
        }
        // For example, with the last QSO on 7 025 000 Hz: at 7 025 200 (200 > 150) a new QSO
        // starts, while at 7 025 100 the old one continues and takes the new Hz.
        if (q == null || q.Closed || Math.Abs(hz - q.Hz) > BoardBreakHz || now - q.Tick > BoardQuietMs)
            q = BoardNew(hz);
        else
            q.Hz = hz;
        q.Tick = now;
        return q;
    }

    /// <summary>
    /// Must be called under _boardGate. A partly copied call (one containing '?') is not stored as
    /// the station. Ids come from _boardSeq and keep growing even as old QSOs are dropped.
    /// </summary>
    private BoardQso BoardNew(long hz, string? dx = null)
    {
        dx ??= _dxCall;
        var q = new BoardQso(++_boardSeq, St.Radio.Clock.UtcNow, hz) { Dx = dx.Contains('?') ? "" : dx };
        _board.Add(q);
        if (_board.Count > BoardMax) _board.RemoveRange(0, _board.Count - BoardMax);
        return q;
    }

    /// <summary>
    /// Called with each settled chunk from the decoder; the words go into the current QSO.
    /// </summary>
    internal void BoardRx(string words, long pos)
    {
        words = words.Trim();
        if (words.Length == 0) return;
        lock (_boardGate)
        {
            var q = BoardHere();
            // Copied words go before what was sent after them.
            int at = q.Lines.Count;
            while (at > 0 && q.Lines[at - 1].Tx && pos <= q.Lines[at - 1].Pos) at--;
            BoardLine line;
            // A neighbouring copied line is extended rather than a new one started, so consecutive
            // settled chunks read as one line.
            if (at > 0 && !q.Lines[at - 1].Tx) line = q.Lines[at - 1];
            else
            {
                line = new BoardLine(false, pos);
                q.Lines.Insert(at, line);
            }
            if (line.Text.Length > 0) line.Text.Append(' ');
            line.Text.Append(words);
            // A copied line's position only moves forward, so lines sent later still sort after
            // it.
            line.Pos = Math.Max(line.Pos, pos);
            BoardTrim(q);
            q.Ver++;
        }
    }

    /// <summary>
    /// A sent line is stamped with how much audio the live decoder has heard so far (0 before it
    /// loads) and is added at the end of the current QSO.
    /// </summary>
    internal void BoardTx(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        long pos = _redLive?.Heard ?? 0;
        lock (_boardGate)
        {
            var q = BoardHere();
            var line = new BoardLine(true, pos);
            line.Text.Append(text);
            q.Lines.Add(line);
            BoardTrim(q);
            q.Ver++;
        }
    }

    /// <summary>
    /// Removes whole lines from the front; a single line longer than BoardMaxChars stays.
    /// </summary>
    private static void BoardTrim(BoardQso q)
    {
        while (q.Length > BoardMaxChars && q.Lines.Count > 1) q.Lines.RemoveAt(0);
    }

    /// <summary>
    /// Closes the newest QSO, so the next words open a new one, and fills in its station from the
    /// logged call when none was set.
    /// </summary>
    internal void BoardLogged(string call)
    {
        lock (_boardGate)
        {
            if (_board.Count == 0) return;
            var q = _board[^1];
            q.Logged = call;
            if (q.Dx.Length == 0) q.Dx = call;
            q.Closed = true;
            q.Ver++;
        }
    }

    /// <summary>
    /// A partly copied call changes nothing. A different call on a QSO that already has a station
    /// and lines closes that QSO and opens a new one under the new call. Otherwise the call is
    /// simply written, so an empty call clears the station.
    /// </summary>
    private void BoardDx(string call)
    {
        if (call.Contains('?')) return;
        lock (_boardGate)
        {
            if (_board.Count == 0) return;
            var q = _board[^1];
            if (q.Closed || q.Dx == call) return;
            if (q.Dx.Length > 0 && call.Length > 0 && q.Lines.Count > 0)
            {
                // Another station: the QSO so far is closed and a new one starts.
                q.Closed = true;
                q.Ver++;
                BoardNew(BoardHz(), call);
                return;
            }
            q.Dx = call;
            q.Ver++;
        }
    }

    /// <summary>
    /// Bumping _boardGen, which BoardBlock reports, lets a reader tell a cleared board from one
    /// that only changed.
    /// </summary>
    private void BoardClear()
    {
        lock (_boardGate)
        {
            _board.Clear();
            _boardGen++;
        }
    }

    /// <summary>The calls copied on a QSO, other than the one it logged, that are already in the log.</summary>
    private string[] DuplicateMarks((bool Tx, string Text)[] lines, string logged)
        => [.. lines.Where(l => !l.Tx).SelectMany(l => l.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Distinct(StringComparer.Ordinal)
            .Where(w => w != logged && CwCalls.IsCall(w) && Worked(w))];

    /// <summary>
    /// last limits the result to the newest QSOs: Live asks for 2, Block for all 40, and 'full'
    /// says which of the two this is.
    /// </summary>
    private object BoardBlock(int last = BoardMax)
    {
        // Everything shown is copied out under the lock: the words keep arriving while the snapshot is built.
        int gen;
        (int Id, int Ver, DateTimeOffset At, long Hz, string Dx, string Logged, bool Closed, (bool Tx, string Text)[] Lines)[] qsos;
        lock (_boardGate)
        {
            gen = _boardGen;
            qsos = [.. _board.Skip(Math.Max(0, _board.Count - last))
                .Select(q => (q.Id, q.Ver, q.At, q.Hz, q.Dx, q.Logged, q.Closed, Lines: q.Lines.Select(l => (l.Tx, l.Text.ToString())).ToArray()))];
        }
        // Formatting and the duplicate marks, whose log lookups may be slow, run on the copied
        // tuples after the lock is released.
        return new
        {
            gen, full = last >= BoardMax, mine = St.Info.MyCall ?? "",
            qsos = qsos.Select(q => new
            {
                q.Id, q.Ver,
                at = q.At.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), hz = Math.Round(q.Hz / 1000.0, 2),
                q.Dx, q.Logged, q.Closed,
                dup = DuplicateMarks(q.Lines, q.Logged),
                lines = q.Lines.Select(l => new { tx = l.Tx, text = l.Text }).ToArray(),
            }).ToArray(),
        };
    }

    // --- the radio ------------------------------------------------------------------------------------------------

    private IRig Rig => St.Radio.Cat;

    /// <summary>
    /// The copy's configured pitch, or 700 Hz before the copy exists.
    /// </summary>
    public int Pitch => _ear?.Pitch ?? 700;

    /// <summary>The radio keys CW itself over CAT; otherwise the desk sends tones on USB.</summary>
    private bool Native => Rig.CwKeyer;

    /// <summary>
    /// CW on a radio whose keyer is driven over CAT, USB for tone keying.
    /// </summary>
    private string DeskMode => Native ? "CW" : "USB";

    /// <summary>
    /// The radio's mode, trimmed and compared without case, against the desk's mode. An unread
    /// (null) mode counts as off the desk's mode.
    /// </summary>
    private bool OnDeskMode => string.Equals((Rig.Mode ?? "").Trim(), DeskMode, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The filter width asked for when tuning: 500 Hz in the radio's CW mode, 2400 Hz on USB so
    /// that the tones across the passband are heard.
    /// </summary>
    private int DeskWidthHz => Native ? 500 : 2400;

    /// <summary>The dial that puts a carrier under the desk's pitch.</summary>
    private long DialFor(long carrierHz)
    {
        // In CW on a keyer radio, a carrier sounds at carrier − dial + _radioPitch, so the dial
        // goes to carrier − (Pitch − _radioPitch). For example, carrier 7 030 000, Pitch 700 and
        // radio pitch 600 give a dial of 7 029 900. A result at or below zero is clamped to 0.
        if (!Native) return CwTune.UsbDial(carrierHz, Pitch);
        long dial = carrierHz - (Pitch - _radioPitch);
        return dial <= 0 ? 0 : dial;
    }

    /// <summary>The RF frequency of an audio tone at the current dial and mode.</summary>
    private long RfOfTone(int toneHz)
    {
        // Inverse of DialFor for the current mode; the panel, TxGate and SendProblem use it to
        // turn audio tones into RF.
        long dial = Rig.FreqHz;
        string mode = (Rig.Mode ?? "").Trim().ToUpperInvariant();
        // On USB a tone sits toneHz above the dial: for example, 14 030 000 + 700 = 14 030 700.
        if (mode == "USB") return dial + toneHz;
        if (mode == "CW" && Native) return dial + toneHz - _radioPitch;
        // Any other mode, or CW on a radio without the keyer, reports the dial itself.
        return dial;
    }

    /// <summary>
    /// Tone keying needs the USB audio path set up, while the keyer path tunes the radio's CW mode.
    /// An empty result means success.
    /// </summary>
    private Task<string> TuneDeskAsync(long dial, int widthHz)
        => Native ? Rig.TuneWorkAsync(dial, "CW", widthHz) : Rig.TuneUsbAudioAsync(dial, widthHz);

    /// <summary>
    /// Only the USB path has a clean-up step; its text is appended to the flashed message when it
    /// is not empty.
    /// </summary>
    private Task<string> CleanAsync() => Native ? Task.FromResult("") : Rig.EnsureCwCleanAsync();

    // --- life cycle -----------------------------------------------------------------------------------------------

    protected override Task OnStartAsync(CancellationToken ct)
    {
        // Runs once at start-up, before activation: it restores the stored settings. The order
        // matters, because OfferZone reads the set and exchange that LoadSets loads, and
        // LoadPractice copies _txWpm into _opWpm.
        var st = St;
        _st = st;
        // The stored speed is parsed leniently and clamped to 5–60 WPM, with 22 as the fallback.
        _txWpm = Math.Clamp(Int(st.Store.Get("txWpm", "22"), 22), 5, 60);
        LoadSets();
        OfferZone();
        LoadPractice();
        _liveOn = st.Store.Get("live", "0") == "1";
        return Task.CompletedTask;
    }

    public override Task ActivateAsync(ActivationReason reason, CancellationToken ct)
    {
        _active = true;
        // Only a user activation may retune straight away; any other activation waits until an op
        // sets _mayRetune.
        _mayRetune = reason == ActivationReason.User;
        // The worker must exist before StartCopy attaches the audio, because OnRx drops blocks
        // while _rx is null.
        StartRxWorker();
        StartCopy();
        St.Spots.Changed += OnStationChanged;
        St.Radio.TxDrive.LevelChanged += OnLevelChanged;
        if (_mayRetune) ArmUsb();
        if (_dxCall.Length > 0) FocusDx();
        PushRadioPitch(Pitch);
        return Task.CompletedTask;
    }

    protected override async Task OnDeactivateAsync(CancellationToken ct)
    {
        StopAutoCq();
        // Bumping _qrlGen makes a running QRL? task stop at its next check.
        Interlocked.Increment(ref _qrlGen);
        // RIT and split are undone while the desk is still marked active, then _active is cleared
        // so the loops and tasks that test it stop.
        if (_ritHz != 0)
        {
            try { await Rig.SetRitAsync(0).ConfigureAwait(false); } catch { }
            _ritHz = 0;
            _splitHz = 0;
        }
        if (_splitByRadio)
        {
            _splitByRadio = false;
            _splitHz = 0;
            try { await Rig.SetSplitAsync(0).ConfigureAwait(false); } catch { }
        }
        _active = false;
        St.Spots.Changed -= OnStationChanged;
        St.Radio.TxDrive.LevelChanged -= OnLevelChanged;
        _wf = false;
        ReleaseAf();
        StopCopy();
        // The worker is stopped after the audio is detached; the wait for it to finish is capped
        // at two seconds.
        await StopRxWorkerAsync().ConfigureAwait(false);
        St.Map.Clear();
    }

    /// <summary>
    /// When PTT is dropped from outside, the send and its queue are cancelled, the live box is
    /// reset, and the reason becomes the desk's note.
    /// </summary>
    protected override Task OnPttDroppedAsync(string reason)
    {
        CancelSend();
        ResetLive();
        _note = new CwNote("dropped", reason, "CW: " + reason);
        St.Changed();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called from events and decoder callbacks, so any failure of the change notification is
    /// swallowed.
    /// </summary>
    private void OnStationChanged()
    {
        try { _st?.Changed(); } catch { }
    }

    private void OnLevelChanged(int level) => OnStationChanged();

    /// <summary>
    /// Returns null while inactive.
    /// </summary>
    public override object? Snapshot()
    {
        if (!_active) return null;
        // Snapshot also does the desk's periodic housekeeping before building the block: it keeps
        // the radio's split TX in step with the dial, retries the audio on its backoff, re-arms
        // the desk's mode and ends the run if the dial wandered too far.
        SplitFollow();
        if ((!_attached || !St.Radio.Audio.IsOpen) && Environment.TickCount64 >= _copyRetryAt) StartCopy();
        if (_mayRetune) ArmUsb();
        CheckRunDistance();
        return Block();
    }

    private void StartCopy()
    {
        var st = St;
        // The copy is created once, at 48 kHz, 700 Hz and the current TX speed, and kept across
        // activations.
        _ear ??= new CwCopy(48000, 700, _txWpm);
        _autoOn = st.Store.Get("autoTune", "1") != "0";
        _ear.Soft = false;
        _ear.SecondReading = false;
        // Starts the decoder load, or the live decoder if the model is already loaded.
        StartRed();
        _ear.ReadHalfHz = _width / 2;
        _lab = st.Store.Get("lab", "0") == "1";
        // In lab mode a capture is started only when the lab folder holds no capture.wav of at
        // least 1000 bytes, so a good earlier capture is not overwritten.
        if (_lab && (_cap is null || _cap.Done))
        {
            string dir = CwPcmCapture.LabDir(st.Info.DataRoot);
            string wav = Path.Combine(dir, "capture.wav");
            if (!File.Exists(wav) || new FileInfo(wav).Length < 1000) _cap = new CwPcmCapture(dir);
        }
        // The auto-tune is subscribed to the copy's hop observations only once; later calls just
        // reconfigure it.
        if (_auto is null)
        {
            _auto = new CwAutoTune(48000);
            _ear.HopObserved += OnAutoHop;
        }
        _auto.Configure(_ear.Pitch, 400);
        // Attach reports an error as text; empty means the desk now receives audio through OnRx.
        string err = st.Radio.Audio.Attach(Id, this, true);
        _attached = err.Length == 0;
        if (_attached && st.Radio.Audio.IsOpen)
        {
            _copyRetryMs = 0;
            _copyRetryAt = 0;
            _copyErr = "";
        }
        else
        {
            // No audio yet: try again later, backing off up to ten seconds.
            _copyRetryMs = Math.Min(CopyRetryMaxMs, _copyRetryMs == 0 ? 1000 : _copyRetryMs * 2);
            // The backoff runs 1 s, 2 s, 4 s, 8 s, then stays at 10 s until an attach succeeds.
            _copyRetryAt = Environment.TickCount64 + _copyRetryMs;
            // A failure is shown only when its text differs from the last one, so the retries
            // don't repeat it.
            if (!_attached && err != _copyErr) st.Status(err);
            _copyErr = _attached ? "" : err;
        }
        Rig.NoteCwPitch(_ear.Pitch);
    }

    /// <summary>
    /// Cancels any send, saves an open recording, stops the decoders and clears the desk-mode arm,
    /// so the next activation sets the radio up again.
    /// </summary>
    private void StopCopy()
    {
        CancelSend();
        StopRec(true);
        StopRed();
        Interlocked.Exchange(ref _usbArm, 0);
        _auto?.Reset();
        _attached = false;
        _copyRetryAt = 0;
        _copyRetryMs = 0;
        _copyErr = "";
        _st?.Radio.Audio.Detach(Id);
    }

    public void OnRx(ReadOnlySpan<short> pcm48, RxSource source)
    {
        // Read once, so that StopRxWorkerAsync clearing _rx concurrently cannot slip in between
        // the check and the write.
        var pump = _rx;
        if (!_active || pump is null || pcm48.Length == 0) return;
        // Counted on the way in; a block the pump refuses is counted as done and dropped at once.
        Interlocked.Increment(ref _rxIn);
        // The span is copied into an array because it is only valid during this call. With
        // DropOldest, TryWrite fails only once the channel is completed; when it is full, the
        // oldest block is dropped through the callback instead.
        if (!pump.Writer.TryWrite((pcm48.ToArray(), source)))
        {
            Interlocked.Increment(ref _rxDone);
            Interlocked.Increment(ref _rxDropped);
        }
    }

    // --- the copy's own thread ----------------------------------------------------------------------------------
    // The decode must not run on the audio's thread: the audio is queued here and copied on a worker of its own.

    /// <summary>How many blocks may wait for the copy; past that the oldest are dropped and counted.</summary>
    internal const int RxQueueBlocks = 3000;
    private Channel<(short[] Pcm, RxSource Source)>? _rx;
    private Task? _rxTask;
    private long _rxIn;         // accepted by OnRx
    private long _rxDone;       // taken off the queue, dropped ones included
    private long _rxDropped;    // refused, and walked off it by the bound
    internal long RxDropped => Interlocked.Read(ref _rxDropped);

    private void StartRxWorker()
    {
        if (_rx != null) return;
        // Bounded to RxQueueBlocks with DropOldest. When it is full, the callback counts the
        // dropped block as both done and dropped, so _rxDone can still catch up with _rxIn for
        // DrainCopyAsync.
        var rx = Channel.CreateBounded<(short[] Pcm, RxSource Source)>(
            new BoundedChannelOptions(RxQueueBlocks) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true },
            _ =>
            {
                Interlocked.Increment(ref _rxDone);
                Interlocked.Increment(ref _rxDropped);
            });
        _rx = rx;
        // A single reader processes the blocks in order. A block that throws is logged and the
        // loop goes on, and every block taken off is counted as done in the finally.
        _rxTask = Task.Run(async () =>
        {
            await foreach (var (pcm, source) in rx.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try { ProcessRx(pcm, source); }
                catch (Exception e) { _st?.Log.Warn("rx: " + e.Message); }
                finally { Interlocked.Increment(ref _rxDone); }
            }
        });
    }

    private async Task StopRxWorkerAsync()
    {
        // Taking the channel atomically means only one caller completes it. The reader ends after
        // the blocks already queued are processed, and a wait longer than two seconds is abandoned
        // without an error.
        var rx = Interlocked.Exchange(ref _rx, null);
        if (rx is null) return;
        rx.Writer.TryComplete();
        var task = _rxTask;
        _rxTask = null;
        if (task is not null)
        {
            try { await task.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// The copy is drained with the full timeout, then the decoder with whatever is left of the
    /// same deadline.
    /// </summary>
    internal async Task DrainRxAsync(int timeoutMs = 180000)
    {
        long until = Environment.TickCount64 + timeoutMs;
        await DrainCopyAsync(timeoutMs).ConfigureAwait(false);
        await DrainRedAsync(until).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls every 5 ms until every accepted block is processed or dropped, and throws
    /// TimeoutException with the count still outstanding.
    /// </summary>
    internal async Task DrainCopyAsync(int timeoutMs = 180000)
    {
        long until = Environment.TickCount64 + timeoutMs;
        while (Interlocked.Read(ref _rxDone) < Interlocked.Read(ref _rxIn))
        {
            if (Environment.TickCount64 >= until)
                throw new TimeoutException($"cw: the copy did not catch up in {timeoutMs} ms ({Interlocked.Read(ref _rxIn) - Interlocked.Read(ref _rxDone)} blocks left)");
            await Task.Delay(5).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The speed the follower is waiting on, and whether it has started waiting.
    /// </summary>
    private int _speedSeen;
    private long _speedSince;
    private long _heardSamples;
    /// <summary>
    /// Hop counts of narrow mark tone near the decode pitch, summed from the copy's observations;
    /// _decodeTone is the last such tone.
    /// </summary>
    private long _decodeHeard;
    private double _decodeTone;
    /// <summary>
    /// _decodeHeard and the tone at the moment the follower started waiting on _speedSeen.
    /// </summary>
    private long _speedKeyed;
    private double _speedTone;

    /// <summary>How close a tone must be to the pitch to count as on it.</summary>
    internal const int TunedHz = 25;
    /// <summary>How long a tone is held after it has gone: a station missed for a second in the middle of a letter
    /// is not a station gone.</summary>
    internal const int TunedHoldMs = 1500;
    /// <summary>The decoder's confidence from which its speed is trusted.</summary>
    internal const double SpeedConf = 0.7;
    /// <summary>
    /// The window around the decode pitch within which a mark counts for the speed follower, and
    /// within which TxPitch trusts the auto-tune's lock.
    /// </summary>
    internal const int DecodeHz = 30;

    /// <summary>
    /// Runs on the worker for each block, in arrival order.
    /// </summary>
    private void ProcessRx(short[] pcm, RxSource source)
    {
        if (!_active) return;
        ReadOnlySpan<short> span = pcm;
        // The auto-tune state before this block, so TryAutoFollow can tell whether the state
        // changed.
        var was = _auto?.State ?? CwAutoState.Idle;
        _heardSamples += pcm.Length;
        // Only radio and replay audio is copied; other sources still run the follow steps.
        if (source is RxSource.Radio or RxSource.Replay)
        {
            NoteLabPcm(span);
            if (source == RxSource.Radio) NoteLiveLog(span.Length);
            NoteRec(span);
            // The decoder is fed before the transmitting check, because it handles our own signal
            // itself by skipping the block.
            NoteRed(span, Transmitting());
            if (Transmitting()) return;     // our own signal is not copied
            _ear?.Push(span);
            NoteHeard();
        }
        TryAutoFollow(was);
        // A speed change is pushed to the panel at once.
        if (FollowSpeed()) St.Changed();
    }

    /// <summary>
    /// Stays true for 300 ms after the last key-up, so the audio right after our own transmission
    /// is not copied either.
    /// </summary>
    private bool Transmitting()
        => Volatile.Read(ref _sending) != 0 || Environment.TickCount64 - Interlocked.Read(ref _txEndedAt) < 300;

    /// <summary>
    /// Includes the radio's own transmit flag, so keying from the radio's panel also blocks
    /// retuning and RIT changes.
    /// </summary>
    private bool OnAir => Rig.Transmitting || Volatile.Read(ref _sending) != 0;

    internal string RecFolder => Path.Combine(St.Info.DataRoot, "cw", "rec");

    /// <summary>
    /// A recorder that fills up is saved and closed from the worker.
    /// </summary>
    private void NoteRec(ReadOnlySpan<short> pcm)
    {
        var rec = _rec;
        if (rec is null) return;
        rec.Push(pcm);
        if (rec.Full) StopRec(true);
    }

    /// <summary>
    /// With no 'on' field the request toggles; the length defaults to 120 s.
    /// </summary>
    private ModuleReply SetRec(JsonElement msg)
    {   // The op's record switch: records up to 'seconds' of audio and saves it when switched off or full.
        bool on = _rec is null;
        if (msg.TryGetProperty("on", out var p)) on = p.ValueKind == JsonValueKind.True;
        if (!on) { StopRec(true); return ModuleReply.Ok; }
        if (_rec is not null || !_active) return ModuleReply.Ok;
        int seconds = (int)Math.Round(Dbl(msg, "seconds") ?? 120);
        _recFile = "";
        _rec = new CwRecorder(48000, seconds)
        {
            StartedUtc = St.Radio.Clock.UtcNow.UtcDateTime,
            DialHz = Rig.FreqHz, Mode = Rig.Mode ?? "",
            PitchHz = Pitch, Wpm = _txWpm,
            Reading = "red " + _red?.Source,
        };
        St.Changed();
        return ModuleReply.Ok;
    }

    /// <summary>
    /// Taking the recorder atomically means the worker and the op's switch save it at most once.
    /// The file is stamped with the copy's decode pitch and speed at the moment of stopping.
    /// </summary>
    private void StopRec(bool save)
    {
        var r = Interlocked.Exchange(ref _rec, null);
        if (r is null) return;
        if (save) try
        {
            int copyPitch = _ear?.DecodePitch ?? Pitch;
            int copyWpm = _ear?.Wpm ?? _txWpm;
            string path = r.Save(RecFolder, "", copyPitch, copyWpm);
            _recFile = path.Length > 0 ? Path.GetFileName(path) : "";
            if (path.Length > 0) _st?.Log.Info("recorded " + path);
        }
        catch (Exception e) { _recFile = ""; _st?.Status(e.Message); }    // a full disk must not take the radio out
        _st?.Changed();
    }

    /// <summary>
    /// Capture errors are ignored. The status line is set on the block that completes a capture
    /// with a path, because the capture is done from then on and this is not reached again.
    /// </summary>
    private void NoteLabPcm(ReadOnlySpan<short> pcm)
    {
        var cap = _cap;
        if (cap is null || cap.Done) return;
        try { cap.Push(pcm); } catch { }
        if (cap.Done && cap.Path != null) St.Status(St.T("cw.labCap", "CW lab: 60 s captured."));
    }

    /// <summary>In lab mode, a line of diagnostics every two seconds into the lab folder's live.log.</summary>
    private void NoteLiveLog(int samples)
    {
        // Writes one line of diagnostics at most every 2 s.
        if (!_lab) return;
        _logSamples += samples;
        long now = Environment.TickCount64;
        if (now - _logAt < 2000) return;
        string line = $"{St.Radio.Clock.UtcNow:HH:mm:ss} fed={_logSamples} dial={Rig.FreqHz} auto={_auto?.StateName}/{_auto?.OffsetHz}/{_auto?.ToneHz} "
            + (_ear?.DiagLine() ?? "no-ear") + " | " + St.Radio.Audio.Diag();
        _logAt = now;
        _logSamples = 0;
        try
        {
            string path = Path.Combine(CwPcmCapture.LabDir(St.Info.DataRoot), "live.log");
            // The log is deleted and restarted once it passes 400 000 bytes, so it cannot grow
            // without limit.
            if (File.Exists(path) && new FileInfo(path).Length > 400000) File.Delete(path);
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Runs for each hop the copy observes. A narrow mark within TunedHz of the pitch refreshes
    /// _onMarkAt, which Tuned holds for TunedHoldMs.
    /// </summary>
    private void OnAutoHop(CwToneObs obs, int hop)
    {
        if (obs.Mark && obs.Narrow >= .5 && Math.Abs(obs.FineHz - Pitch) <= TunedHz)
            Interlocked.Exchange(ref _onMarkAt, Environment.TickCount64);
        // What the speed follower counts, from the tone the ear actually decodes off.
        if (obs.Mark && obs.Narrow >= .5 && _ear is { } e && Math.Abs(obs.FineHz - e.DecodePitch) <= DecodeHz)
        {
            _decodeHeard += hop;
            _decodeTone = obs.FineHz;
        }
        // The tuned mark and speed counts are kept even with the follower off; only the auto-tune
        // stops being fed.
        if (!_autoOn) return;
        _auto?.Push(obs, hop);
    }

    /// <summary>
    /// Follow what the auto-tune has decided, when that decision is a move rather than a confirmation.
    /// </summary>
    private void TryAutoFollow(CwAutoState was)
    {
        // Every gate below leaves the dial alone: the follower off, another mode, keying, no
        // audio, or a jump of our own still pending.
        var a = _auto; if (a is null || !_autoOn || !_active) return;
        if (!OnDeskMode) return;                        // only on the desk's own mode
        if (OnAir) return;
        if (!St.Radio.Audio.IsOpen) return;              // no sound in and no sound out
        if (Volatile.Read(ref _tunePend) != 0) return;   // a jump of our own is already on its way to the radio
        bool changed = a.State != was;
        // The dial is held while a run is anchored: the op set it.
        if (!HoldDial && a.TryTakeCorrection(out int hz) && hz != 0)
        {
            long dial = Rig.FreqHz + hz;
            if (dial > 1000 && Rig.IsAmateurHz(dial))
            {
                Rig.ShowDial(dial, DeskMode);
                QueueFreq(dial);
                a.NoteDialMoved();
                // The copy is told how far the dial moved, and the auto-tune that it moved, both
                // before the radio confirms.
                _ear?.NoteRetune(hz);
                changed = true;
            }
        }
        else if (a.State is CwAutoState.Verifying or CwAutoState.Locked)
        {
            // Confirmations move no dial: at most a few repaints a second.
            long now = Environment.TickCount64;
            // Repaints for a settled lock are limited to one per 400 ms; _snapAt is shared with
            // QueueFreq.
            if (now - _snapAt >= 400) { _snapAt = now; changed = true; }
        }
        if (!changed) return;
        St.Changed();
    }

    /// <summary>
    /// True while a narrow mark near the pitch was seen within the last TunedHoldMs.
    /// </summary>
    private bool Tuned => _active && Environment.TickCount64 - Interlocked.Read(ref _onMarkAt) < TunedHoldMs;

    /// <summary>
    /// Starts far in the past, so Tuned is false at first and the subtraction cannot overflow.
    /// </summary>
    private long _onMarkAt = long.MinValue / 2;

    /// <summary>Follow the other station's sending speed when the models are sure of it.</summary>
    private bool FollowSpeed()
    {
        // Runs on the worker after each block. _txWpm changes only after the same heard speed
        // (within 2 WPM) and tone (within 50 Hz) have held while _decodeHeard grew by at least 48
        // 000.
        var e = _ear; if (e is null || !_autoOn || !_active || Volatile.Read(ref _sending) != 0) return false;
        long keyed = _decodeHeard;       // counted by the ear's own decode, not by one tone's ears
        int heard = e.Wpm;
        // The trained decoder's speed, when it is sure, has to agree with the ear's.
        var red = _redLive;
        bool sure = red is not null && red.Conf >= SpeedConf && red.Wpm > 0;
        // The decoder's speed agrees when it is within 30 %: for example, the decoder's 25 WPM
        // accepts the ear's 18 to 32.
        bool matches = sure && Math.Abs(heard - red!.Wpm) <= red.Wpm * 0.3;
        if (sure && !matches) return false;
        if (heard < 10 && !matches) return false;     // a filter residual between words, not a station
        // The first reading, a jump of more than 2 WPM or a tone moved by more than 50 Hz restarts
        // the wait from this point.
        if (_speedSince == 0 || Math.Abs(heard - _speedSeen) > 2 || Math.Abs(_decodeTone - _speedTone) > 50)
        {
            _speedSeen = heard; _speedSince = 1; _speedKeyed = keyed; _speedTone = _decodeTone;
            return false;
        }
        int wpm = FollowWpm(heard);
        if (keyed - _speedKeyed < 48000 || wpm == _txWpm) return false;
        _txWpm = Math.Clamp(wpm, 5, 60);
        _st?.Log.Info("cw auto: TX speed " + wpm + " WPM, the station's");
        return true;
    }

    /// <summary>
    /// The newest frequency asked of QueueFreq; the tune task always sends whatever is here at that
    /// moment.
    /// </summary>
    private long _tuneHz;
    private long _stepAt;
    internal const int StepFollowMs = 500;
    /// <summary>
    /// 1 while a tune task is running. Each new request sets it again, so the running loop goes
    /// round once more instead of a second task starting.
    /// </summary>
    private int _tunePend;
    private long _snapAt;

    private void QueueFreq(long hz)
    {
        Interlocked.Exchange(ref _tuneHz, hz);
        // If a task is already running it will pick up the new _tuneHz; otherwise one is started
        // here.
        if (Interlocked.Exchange(ref _tunePend, 1) != 0) return;
        Task.Run(async () =>
        {
            while (_active)
            {
                long target = Interlocked.Read(ref _tuneHz);
                // The radio is not asked while it is keying.
                if (!OnAir && !Rig.TryFastFreq(target)) await TuneDeskAsync(target, 0).ConfigureAwait(false);
                long now = Environment.TickCount64;
                if (now - _snapAt >= 400) { _snapAt = now; St.Changed(); }
                // The loop ends only when the flag was already 0, meaning no request set it since
                // the previous exchange; otherwise it sends the newest _tuneHz again.
                if (Interlocked.Exchange(ref _tunePend, 0) == 0) return;
            }
            Interlocked.Exchange(ref _tunePend, 0);   // closed while the last round trip was out
        });
    }
    /// <summary>
    /// The arm flag read and claimed by ArmUsb; 0 means the desk's mode should be set again.
    /// </summary>
    private int _usbArm;
    /// <summary>Put the radio on the desk's mode at the current dial, keeping the heard signal where it was.</summary>
    private void ArmUsb()
    {
        if (!_active) return;
        // _usbArm stays 1 once the radio is set. Snapshot calls this often, and it only runs again
        // after the flag is reset by the op's "usb" or a CW mode request, by a send refused with
        // needUsb or needCw, by a failure, or by StopCopy.
        if (Volatile.Read(ref _usbArm) != 0) return;
        if (OnAir) return;                                // never switch a radio that is on the air
        string now = (Rig.Mode ?? "").Trim().ToUpperInvariant();
        if (now.Length == 0) return;                      // CAT not read yet: the first settled read calls again
        // Claimed atomically, so two snapshots running together start only one retune.
        if (Interlocked.Exchange(ref _usbArm, 1) != 0) return;
        long dial = Rig.FreqHz;
        long seen = dial;
        if (dial < 1000) { Interlocked.Exchange(ref _usbArm, 0); return; }
        // The carrier that puts the audio straight back where it was heard.
        bool native = Native;
        // A keyer radio on a USB-style mode heard the carrier at dial + Pitch, and DialFor keeps
        // it under the desk's pitch in CW. For example, USB 7 029 300 with Pitch 700 is the
        // carrier 7 030 000.
        if (native && (now is "USB" or "PKTUSB" or "DATA-U" or "USB-D")) dial = DialFor(dial + Pitch);
        else if (!native && now is "CW" or "CWR" or "CW-R") dial = CwTune.UsbDial(dial, Pitch);
        // Copied before the task starts, so the tune uses the mode and width decided now.
        long tdial = dial;
        string tdesk = DeskMode;
        int tw = DeskWidthHz;
        Task.Run(async () =>
        {
            await Rig.HaltIfRadiatingAsync().ConfigureAwait(false);
            if (!_active) return;                    // left the desk while we waited
            // The radio keyed or was retuned while the task waited, so it gives up and clears the
            // arm; a later snapshot starts over from the new dial.
            if (OnAir || Rig.FreqHz != seen) { Interlocked.Exchange(ref _usbArm, 0); return; }
            string err = await TuneDeskAsync(tdial, tw).ConfigureAwait(false);
            if (string.IsNullOrEmpty(err))
            {
                Rig.ShowDial(tdial, tdesk);
                string tag = await CleanAsync().ConfigureAwait(false);
                St.Flash(tdesk + " " + tw.ToString(CultureInfo.InvariantCulture) + " Hz" + (tag.Length > 0 ? " · " + tag : ""));
            }
            else { Interlocked.Exchange(ref _usbArm, 0); St.Flash(err); }
        });
    }

    /// <summary>Tune so that a carrier lands under the desk's pitch.</summary>
    private void TuneAsUsb(long carrierHz, bool freqOnly)
    {
        // Any split is dropped without restoring the old dial, since the dial is about to move
        // anyway.
        if (_splitHz != 0) SplitOff(false);
        long dial = DialFor(carrierHz);
        if (dial < 1000) return;
        string tdesk = DeskMode;
        int tw = DeskWidthHz;
        // A frequency-only change on the desk's mode goes through the coalescing QueueFreq;
        // anything else is a full tune that sets the mode and width too.
        if (freqOnly && OnDeskMode)
        {
            Rig.ShowDial(dial, tdesk);
            QueueFreq(dial);
            return;
        }
        Task.Run(async () =>
        {
            await Rig.HaltIfRadiatingAsync().ConfigureAwait(false);
            if (!_active) return;
            string err = await TuneDeskAsync(dial, tw).ConfigureAwait(false);
            if (string.IsNullOrEmpty(err))
            {
                Rig.ShowDial(dial, tdesk);
                string tag = await CleanAsync().ConfigureAwait(false);
                St.Flash(tdesk + " " + (dial / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) + (tag.Length > 0 ? " · " + tag : ""));
            }
            else St.Flash(err);
        });
    }

    /// <summary>
    /// A band change first clears RIT or split, then waits until the radio stops radiating before
    /// tuning.
    /// </summary>
    private async Task<ModuleReply> QsyBandAsync(long carrierHz, string band)
    {
        ClearRit(false);
        await Rig.HaltIfRadiatingAsync().ConfigureAwait(false);
        if (!_active) return ModuleReply.Ok;
        long dial = DialFor(carrierHz);
        string err = await TuneDeskAsync(dial, DeskWidthHz).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(err)) return ModuleReply.Fail(err);
        // A carrier that DialFor clamps to nothing is still reported as success, but no dial is
        // shown.
        if (dial <= 1000) return ModuleReply.Ok;
        Rig.ShowDial(dial, DeskMode);
        string tag = await CleanAsync().ConfigureAwait(false);
        return ModuleReply.Done(DeskMode + " " + (dial / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) + " · " + band + (tag.Length > 0 ? " · " + tag : ""));
    }

    /// <summary>
    /// A frequency of 0 means the current dial, and an empty mode means the radio's current mode.
    /// </summary>
    private ModuleReply Tune(long hz, string mode, int width)
    {
        _auto?.Suspend(3000);                        // the figures it holds belong to the old signal
        if (hz <= 0) hz = Rig.FreqHz;
        if (mode.Length == 0) mode = (Rig.Mode ?? "").Trim().ToUpperInvariant();
        // For CW the frequency is a carrier: in an anchored run it is reached with RIT within
        // LeaveRunHz, otherwise the dial is set so the carrier sounds at the pitch. A width of 0
        // asks for the frequency alone.
        if (mode is "CW" or "CWR")
        {
            // In a run on the desk's mode, a station near the CQ frequency is tuned with RIT.
            if (OnDeskMode && RitTo(hz)) return ModuleReply.Ok;
            TuneAsUsb(hz, width <= 0);
            return ModuleReply.Ok;
        }
        if (width <= 0 && string.Equals(Rig.Mode, mode, StringComparison.OrdinalIgnoreCase))
        {   // The panel's dial nudge: the radio is already in the mode, so only the frequency is sent.
            Rig.ShowDial(hz, mode);
            QueueFreq(hz);
            return ModuleReply.Ok;
        }
        Task.Run(async () =>
        {
            await Rig.HaltIfRadiatingAsync().ConfigureAwait(false);
            if (!_active) return;
            string err = await Rig.TuneWorkAsync(hz, mode, width).ConfigureAwait(false);
            if (string.IsNullOrEmpty(err) && Rig.IsAmateurHz(hz)) Rig.ShowDial(hz, mode);
            St.Flash(string.IsNullOrEmpty(err) ? mode + " " + (hz / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) : err);
        });
        return ModuleReply.Ok;
    }

    /// <summary>The pitch to transmit and display on: the tone under the markers once the auto follower has
    /// locked something that is also what the copy is decoding, otherwise the copy's decode pitch.</summary>
    private int TxPitch()
    {
        // 700 Hz before the copy exists.
        var e = _ear; if (e is null) return 700;
        // In an anchored run the desk keys at its own pitch, not at the follower's estimate.
        if (Anchored) return e.Pitch;
        // For example, a lock at 712 Hz with a decode pitch of 700 is within 30 Hz, so 712 is
        // used; a lock at 760 is ignored and 700 is used. Both are clamped to 300–2550 Hz.
        if (_autoOn && _auto is { State: CwAutoState.Locked } a && a.ToneHz > 0
            && Math.Abs(a.ToneHz - e.DecodePitch) <= DecodeHz)
            return Math.Clamp(a.ToneHz, 300, 2550);
        return Math.Clamp(e.DecodePitch, 300, 2550);
    }

    /// <summary>The keying for the next transmission: pitch, speed and the envelope controls the op set.</summary>
    internal MorseKeying Keying()
    {
        // Built fresh for every message, so a followed speed or a changed setting applies from the
        // next queued message. The amplitude is the drive level scaled into FullScale: for
        // example, 40 % gives 12 000.
        var store = St.Store;
        return new MorseKeying
        {
            PitchHz = TxPitch(), Wpm = _txWpm,
            FarnsworthWpm = Int(store.Get("txFarnsworth", "0"), 0),
            RiseMs = Num(store.Get("txRiseMs", "5"), 5),
            Edge = store.Get("txEdge", "hann").Equals("blackman", StringComparison.OrdinalIgnoreCase) ? MorseEdge.Blackman : MorseEdge.Hann,
            WeightPct = Int(store.Get("txWeight", "50"), 50),
            DashRatio = Num(store.Get("txDashRatio", "3"), 3),
            WordUnits = Int(store.Get("txWordUnits", "7"), 7),
            Amp = TxAmp(),
            LeadMs = Int(store.Get("txLeadMs", "30"), 30),
            TailMs = Int(store.Get("txTailMs", "-1"), -1),
        };
    }
    /// <summary>The TX drive level as a tone amplitude out of FullScale.</summary>
    private int TxAmp() => (int)Math.Round(FullScale * Math.Clamp(St.Radio.TxDrive.Level, 0, 100) / 100.0);

    /// <summary>
    /// Checks, in order: characters with no Morse code, the desk's mode, the band edge at the RF
    /// the tone will occupy, and the length. The first problem found is returned, and CwNote.None
    /// means none.
    /// </summary>
    private CwNote SendProblem(string text, MorseKeying key, int audioMs)
    {
        var st = St;
        string bad = MorseUsb.Unsendable(text);
        if (bad.Length > 0) return new CwNote("badChar", bad, st.T("cw.txBadChar", "CW: no Morse code for") + " " + bad);
        if (!OnDeskMode)
        {
            return new CwNote(Native ? "needCw" : "needUsb", "",
                             st.T(Native ? "cw.txNeedCw" : "cw.txNeedUsb", Native ? "CW TX needs the radio in CW: the desk is setting it, send again" : "CW TX needs USB: the desk is setting it, send again"));
        }
        // The band check uses the RF of the pitch tone, not the dial: on USB it is the dial plus
        // the pitch.
        long rf = RfOfTone(key.PitchHz);
        if (!Rig.IsAmateurHz(rf))
        {
            string khz = (rf / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);
            return new CwNote("outOfBand", khz, st.T("cw.txOutOfBand", "CW: the transmit frequency is outside the band") + " (" + khz + ")");
        }
        if (audioMs > MaxSendMs)
            return new CwNote("tooLong", (audioMs / 1000).ToString(CultureInfo.InvariantCulture),
                             st.T("cw.txTooLong", "CW: message too long") + " (" + (audioMs / 1000) + " s, max " + (MaxSendMs / 1000) + " s)");
        return CwNote.None;
    }
    /// <summary>
    /// Sets the desk's note, the status line and a repaint together, so the panel and the status
    /// show the same refusal.
    /// </summary>
    private void Refuse(CwNote note)
    {
        _note = note;
        St.Status(note.Text);
        St.Changed();
    }

    private void SetTxWpm(int wpm)
    {
        _txWpm = Math.Clamp(wpm, 5, 60);
        _opWpm = _txWpm;            // the speed CQs go back to
        St.Store.Set("txWpm", _txWpm.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The panel's transmit controls are stored one by one; each present field takes effect from
    /// the next message.
    /// </summary>
    private ModuleReply SetTx(JsonElement msg)
    {   // The panel's transmit controls: speed, envelope and drive level.
        var store = St.Store;
        // Each field present is clamped to its range and stored as invariant text; a field that is
        // absent or not numeric is left alone.
        void Put(string name, string key, double lo, double hi)
        {
            var v = Dbl(msg, name); if (v is null) return;
            store.Set(key, Math.Clamp(v.Value, lo, hi).ToString("0.###", CultureInfo.InvariantCulture));
        }
        if (Dbl(msg, "wpm") is { } wpm) SetTxWpm((int)Math.Round(wpm));
        Put("rise", "txRiseMs", 4, 10);
        Put("lead", "txLeadMs", 10, 250);
        Put("tail", "txTailMs", -1, 500);
        Put("farnsworth", "txFarnsworth", 0, 60);
        Put("weight", "txWeight", 25, 75);
        Put("ratio", "txDashRatio", 2.5, 4);
        Put("word", "txWordUnits", 6, 7);
        if (Dbl(msg, "level") is { } level)
        {
            // A failed drive level returns at once, so the edge below is not applied, though the
            // fields above were already stored.
            var error = St.Radio.TxDrive.SetLevel((int)Math.Round(Math.Clamp(level, 0, 100)));
            if (error.Length > 0) return ModuleReply.Fail(error);
        }
        string edge = Str(msg, "edge").ToLowerInvariant();
        if (edge is "hann" or "blackman") store.Set("txEdge", edge);
        St.Changed();
        return ModuleReply.Ok;
    }

    // --- keying -----------------------------------------------------------------------------------------------

    private void StartSend(string text) => TrySend(text, false);

    /// <summary>
    /// Returns true when the text is going out now or is queued behind the current message.
    /// </summary>
    private bool TrySend(string text, bool live)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0 || !_active) return false;
        var st = St;
        // Only the tone path needs the sound card open.
        string audioErr = Native ? "" : st.Radio.Audio.EnsureOpen();
        if (!Native && (audioErr.Length > 0 || !st.Radio.Audio.IsOpen))
        {
            Refuse(new CwNote("audio", audioErr, audioErr.Length > 0 ? audioErr : st.T("cw.needAudio", "CW needs SCU or the DIGI sound card.")));
            return false;
        }
        if (!live && IsCq(text)) _txWpm = _opWpm;        // a CQ goes out at the op's own speed
        // The beacon, segment and busy checks run only on the desk's mode; off it, SendProblem
        // refuses with needUsb or needCw anyway.
        if (OnDeskMode)
        {
            var gate = TxGate(text, live);
            if (gate.Any) { Refuse(gate); return false; }
        }
        var key = Keying();
        int audioMs = MorseUsb.DurationMs(text, key);
        var problem = SendProblem(text, key, audioMs);
        if (problem.Any)
        {
            // A mode refusal clears the arm so ArmUsb switches the radio now, ready for the op to
            // send again.
            if (problem.Code is "needUsb" or "needCw") Interlocked.Exchange(ref _usbArm, 0);
            ArmUsb();
            Refuse(problem);
            return false;
        }
        _note = CwNote.None;
        CancellationTokenSource cts;
        // The _sending check and the queueing share one lock with the send loop's final
        // NextQueued, so a message cannot slip in between the loop finding the queue empty and
        // releasing the key.
        lock (_txGate)
        {
            if (Volatile.Read(ref _sending) != 0)
            {
                // Live words are merged into a waiting live message rather than queued separately.
                // For example, 'TNX' and then 'FER' typed while busy become one waiting 'TNX FER'.
                if (live && _tailLive && _txTail is not null)
                {
                    _txTail.Text = _txTail.Text + " " + text;
                    st.Changed();
                    return true;
                }
                if (_txQueue.Count >= MaxQueued)
                {
                    Refuse(new CwNote("queueFull", MaxQueued.ToString(CultureInfo.InvariantCulture), "CW: too many messages waiting"));
                    return false;
                }
                _txTail = new Waiting(text);
                _tailLive = live;
                _txQueue.Enqueue(_txTail);
                st.Changed();
                return true;
            }
            Interlocked.Exchange(ref _sending, 1);
            cts = new CancellationTokenSource();
            _sendCts = cts;
        }
        st.Changed();
        // The loop owns the key from here; the caller returns at once.
        Task.Run(() => SendLoopAsync(text, cts));
        return true;
    }

    /// <summary>The next queued message, or null. Called under '_txGate'.</summary>
    private string? NextQueued()
    {
        // Taking the tail message clears the tail, so later live words start a new waiting message
        // instead of editing one already taken.
        if (_txQueue.Count == 0) return null;
        var next = _txQueue.Dequeue();
        if (next == _txTail)
        {
            _txTail = null;
            _tailLive = false;
        }
        return next.Text;
    }

    /// <summary>Keys one message and whatever is queued behind it, then releases the key.</summary>
    private async Task SendLoopAsync(string text, CancellationTokenSource cts)
    {
        // Runs on its own task.
        var st = St;
        bool first = true;
        bool ended = false;
        // The keying path is fixed when the loop starts, so it is not switched partway through a
        // sequence.
        bool native = Native;
        string? line = text;
        try
        {
            try
            {
                while (line != null && _active && !cts.IsCancellationRequested)
                {
                    var key = Keying();
                    int audioMs = MorseUsb.DurationMs(line, key);
                    // The first message was checked by TrySend. Queued ones are checked again when
                    // their turn comes, since the mode, dial or text may have changed since.
                    if (!first)
                    {
                        var problem = SendProblem(line, key, audioMs);
                        if (problem.Any) { Refuse(problem); break; }
                    }
                    // _lastTx is what ArmAutoCq repeats.
                    _lastTx = line;
                    BoardTx(line);
                    bool ok = native
                        ? await KeyerSendAsync(line, key, first, cts).ConfigureAwait(false)
                        : await ToneSendAsync(line, key, audioMs, first, cts).ConfigureAwait(false);
                    if (!ok || cts.IsCancellationRequested) break;
                    first = false;
                    // A queued message follows straight on while the key is still held; on the
                    // tone path it is preceded by a pad.
                    lock (_txGate)
                    {
                        string? queued = NextQueued();
                        if (queued != null) { line = queued; continue; }
                    }
                    if (_liveOn)
                    {
                        // Live mode: the key is held a moment for the next typed word.
                        long hang = Environment.TickCount64 + LiveHangMs;
                        // On USB, PTT is asked again to cover the hang plus slack.
                        if (!native) await st.Radio.Ptt.KeyAsync(Id, TimeSpan.FromMilliseconds(LiveHangMs) + SendSlack).ConfigureAwait(false);
                        bool waiting = false;
                        // The queue is checked every 20 ms, and the wait ends as soon as something
                        // arrives.
                        while (!cts.IsCancellationRequested && Environment.TickCount64 < hang && !waiting)
                        {
                            await Task.Delay(20, cts.Token).ConfigureAwait(false);
                            lock (_txGate) waiting = _txQueue.Count > 0;
                        }
                        if (cts.IsCancellationRequested) break;
                        lock (_txGate)
                        {
                            string? queued = NextQueued();
                            if (queued != null) { line = queued; continue; }
                        }
                    }
                    // The tone and PTT are released before the final check. A message queued
                    // during the release starts again with first set, so it keys afresh.
                    if (!native)
                    {
                        st.Radio.Audio.CancelTx();
                        try { await st.Radio.Ptt.ReleaseAsync(Id).ConfigureAwait(false); } catch { }
                    }
                    // Clearing _sending in the same lock as the last queue check means TrySend
                    // either queues for this loop or starts a new one.
                    lock (_txGate)
                    {
                        string? queued = NextQueued();
                        if (queued != null) { line = queued; first = true; continue; }
                        _txText = "";
                        _txProgress = [];
                        Interlocked.Exchange(ref _sending, 0);
                        Interlocked.Exchange(ref _txEndedAt, Environment.TickCount64);
                        ended = true;
                        line = null;
                    }
                    // Auto CQ is armed only after the key is down and nothing more is waiting.
                    ArmAutoCq();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { st.Status(e.Message); }
        }
        finally
        {
            if (!ended)
            {
                // Stopped or failed: the key is released before anything else goes out.
                if (native)
                {
                    try { await Rig.StopCwTextAsync().ConfigureAwait(false); } catch { }
                }
                st.Radio.Audio.CancelTx();
                try { await st.Radio.Ptt.ReleaseAsync(Id).ConfigureAwait(false); } catch { }
                string? next = null;
                CancellationTokenSource? again = null;
                lock (_txGate)
                {
                    _txText = "";
                    _txProgress = [];
                    // Only the loop that still owns _sendCts hands over or ends the sending state.
                    // With messages waiting and the desk active, a new loop with a new token takes
                    // the next one, and _sending stays 1 across the hand-over.
                    if (_active && _txQueue.Count > 0 && _sendCts == cts)
                    {
                        next = NextQueued();
                        again = new CancellationTokenSource();
                        _sendCts = again;
                    }
                    else if (_sendCts == cts)
                    {
                        _txQueue.Clear();
                        _txTail = null;
                        _tailLive = false;
                        Interlocked.Exchange(ref _sending, 0);
                        Interlocked.Exchange(ref _txEndedAt, Environment.TickCount64);
                    }
                }
                // The follow-on loop is started outside the lock.
                if (next is { } n && again is { } a) _ = Task.Run(() => SendLoopAsync(n, a));
            }
            st.Changed();
        }
    }

    /// <summary>Keys the message as a tone into the radio's USB audio, paced a little ahead of real time.</summary>
    private async Task<bool> ToneSendAsync(string text, MorseKeying key, int audioMs, bool first, CancellationTokenSource cts)
    {
        // Returns false when PTT is refused or the send is cancelled.
        var st = St;
        short[] pcm = MorseUsb.Render(text, key);
        // Between messages a pad of 4800/WPM ms goes first: 240 ms at 20 WPM.
        int padMs = first ? 0 : (int)Math.Round(4800.0 / Math.Clamp(key.Wpm, 5, 60));    // a word space after the last message
        // PTT is asked for the pad plus the audio plus SendSlack.
        string err = await st.Radio.Ptt.KeyAsync(Id, TimeSpan.FromMilliseconds(audioMs + padMs) + SendSlack).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(err))
        {
            _note = new CwNote("ptt", err, err);
            st.Status(err);
            return false;
        }
        long t0 = Environment.TickCount64;
        long written = 0;
        long shown = t0;
        if (padMs > 0)
        {
            // The TX audio runs at 12 kHz, so 12 samples per millisecond: a 240 ms pad is 2 880
            // zero samples.
            var gap = new short[padMs * 12];
            st.Radio.Audio.WriteTx12k(gap);
            written += gap.Length;
        }
        lock (_txGate)
        {
            _txText = text;
            _txProgress = MorseUsb.Progress(text, key);
            // Progress times start after the pad, so TxBlock's mark does not run ahead during the
            // silence.
            _txStartTick = t0 + padMs;
        }
        st.Changed();
        // Written in blocks of 120 samples, 10 ms each.
        for (int i = 0; i < pcm.Length && !cts.IsCancellationRequested; i += 120)
        {
            // Waits while the audio written is TxLeadMs or more ahead of the time elapsed. For
            // example, 6 000 samples (500 ms) written after 200 ms is 300 ms ahead, under 500, so
            // writing goes on.
            while (!cts.IsCancellationRequested && written * 1000 / 12000 - (Environment.TickCount64 - t0) >= TxLeadMs)
            {
                await Task.Delay(10, cts.Token).ConfigureAwait(false);
                // Repaints at most every 250 ms while waiting.
                if (Environment.TickCount64 - shown >= 250)
                {
                    shown = Environment.TickCount64;
                    st.Changed();
                }
            }
            int n = Math.Min(120, pcm.Length - i);
            // The last partial block is padded with zeros to 120 samples.
            if (n < 120)
            {
                var last = new short[120];
                Array.Copy(pcm, i, last, 0, n);
                st.Radio.Audio.WriteTx12k(last);
            }
            else st.Radio.Audio.WriteTx12k(pcm.AsSpan(i, n));
            written += 120;
        }
        bool more;
        lock (_txGate) more = _txQueue.Count > 0;
        // Waits until the audio has played out; without a queued message behind it, it holds 80 ms
        // longer before returning.
        long until = t0 + padMs + audioMs + (more ? 0 : 80);
        while (!cts.IsCancellationRequested && Environment.TickCount64 < until)
        {
            await Task.Delay(20, cts.Token).ConfigureAwait(false);
            if (Environment.TickCount64 - shown >= 250)
            {
                shown = Environment.TickCount64;
                st.Changed();
            }
        }
        return !cts.IsCancellationRequested;
    }

    /// <summary>Sends the message as text to the radio's own keyer.</summary>
    private async Task<bool> KeyerSendAsync(string text, MorseKeying key, bool first, CancellationTokenSource cts)
    {
        var st = St;
        // Before the first message of a sequence, the dial may be zero-beaten and the radio's
        // split TX brought up to date.
        if (first)
        {
            await ZeroBeatAsync().ConfigureAwait(false);
            await SplitBeforeKeyAsync().ConfigureAwait(false);
        }
        lock (_txGate)
        {
            _txText = text;
            _txProgress = MorseUsb.Progress(text, key);
            _txStartTick = Environment.TickCount64;
        }
        st.Changed();
        // The token is passed to the radio call, and a cancellation counts as failure even if text
        // was sent.
        string err = await Rig.SendCwTextAsync(text, key.Wpm, cts.Token).ConfigureAwait(false);
        if (cts.IsCancellationRequested) return false;
        if (err.Length > 0)
        {
            _note = new CwNote("keyer", err, err);
            st.Status(err);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Offsets smaller than this many Hz are not worth moving the dial.
    /// </summary>
    internal const int ZeroBeatHz = 5;
    /// <summary>
    /// The call last zero-beaten to. Logging clears it, so each new station gets one move.
    /// </summary>
    private string _zeroBeatCall = "";

    /// <summary>Before answering a new station on S&P, move the dial so the radio keys on his frequency.</summary>
    private async Task ZeroBeatAsync()
    {
        // Runs only when the radio is on the desk's mode and not transmitting.
        if (!OnDeskMode || Rig.Transmitting) return;
        // No zero beat in a run: there the TX stays on the CQ frequency.
        if (_esmRun) return;
        string call = CwCalls.IsCall(_dxCall) ? _dxCall : "";
        // At most once per call: the call is recorded before the move is tried.
        if (call.Length == 0 || call == _zeroBeatCall) return;
        _zeroBeatCall = call;
        // For example, TX pitch 712 and radio pitch 600 move the dial up 112 Hz, so the keyer's
        // carrier lands where the station was heard.
        int d = TxPitch() - _radioPitch;
        if (Math.Abs(d) < ZeroBeatHz) return;
        long dial = Rig.FreqHz + d;
        if (dial <= 1000 || !Rig.IsAmateurHz(dial)) return;
        string err = Rig.TryFastFreq(dial) ? "" : await Rig.TuneWorkAsync(dial, "CW", 0).ConfigureAwait(false);
        if (err.Length > 0) return;
        Rig.ShowDial(dial, DeskMode);
        _ear?.NoteRetune(d);
        _auto?.NoteDialMoved();
        _st?.Log.Info("cw: zero beat " + d.ToString("+0;-0", CultureInfo.InvariantCulture) + " Hz before the radio keys");
    }

    /// <summary>
    /// With a radio split, the split frequency, plus the pitch on USB or off the desk's mode.
    /// Without a split, the dial for a keyer radio in CW, otherwise the RF of the TX pitch tone.
    /// </summary>
    private long TxRfHz()
    {
        long split = RigSplitTxHz;
        if (split > 0) return !Native || !OnDeskMode ? split + TxPitch() : split;
        return !Native || !OnDeskMode ? RfOfTone(TxPitch()) : Rig.FreqHz;
    }

    private bool HoldDial => Anchored;

    /// <summary>
    /// The queue is cleared before the token is cancelled, so the cancelled loop's finally finds
    /// nothing to start again.
    /// </summary>
    private void CancelSend()
    {
        lock (_txGate)
        {
            _txQueue.Clear();
            _txTail = null;
            _tailLive = false;
        }
        try { _sendCts?.Cancel(); } catch { }
        _st?.Radio.Audio.CancelTx();
    }

    // --- the operator's console ------------------------------------------------------------------------------

    protected override Task<ModuleReply> OnTuneAsync(JsonElement msg, CancellationToken ct)
    {
        // Any tune from the panel allows the desk to retune the radio from now on.
        _mayRetune = true;
        long hz; Long(msg, "hz", out hz);
        long width; Long(msg, "width", out width);
        return Task.FromResult(Tune(hz, Text(msg, "mode").ToUpperInvariant(), (int)width));
    }

    protected override Task<ModuleReply> OnModeAsync(JsonElement msg, CancellationToken ct)
    {
        // Only CW modes are handled here: they re-arm the desk's mode, which is USB on a radio
        // without the keyer. Other modes go to the base class.
        string mode = Text(msg, "mode").ToUpperInvariant();
        if (mode is not ("CW" or "CWR" or "CW-R")) return base.OnModeAsync(msg, ct);
        _mayRetune = true;
        Interlocked.Exchange(ref _usbArm, 0);     // the op can put the radio straight back onto the desk's mode
        ArmUsb();
        return Task.FromResult(ModuleReply.Ok);
    }

    protected override async Task<ModuleReply> OnBandAsync(JsonElement msg, CancellationToken ct)
    {
        // For example, '40 m' becomes '40m' before the band's CW dial is looked up.
        string band = Text(msg, "band").ToLowerInvariant().Replace(" ", "", StringComparison.Ordinal);
        if (band.Length == 0) return ModuleReply.Fail("band?");
        long carrier = St.Radio.Bands.DialHz(band, "CW");
        if (carrier <= 0) return ModuleReply.Fail("cw: no CW dial on " + band);
        _mayRetune = true;
        ForgetWords();
        return await QsyBandAsync(carrier, band).ConfigureAwait(false);
    }

    protected override async Task<ModuleReply> OnOpAsync(string op, JsonElement msg, CancellationToken ct)
    {
        // The op is noted before dispatch, so the auto CQ and a pending QRL? see the action before
        // it runs.
        var st = St;
        NoteOperator((op ?? "").Trim().ToLowerInvariant());
        switch ((op ?? "").Trim().ToLowerInvariant())
        {
            case "send":
                _mayRetune = true;
                StartSend(Str(msg, "text"));
                return ModuleReply.Ok;
            case "abort":
                CancelSend();
                ResetLive();
                st.Changed();
                return ModuleReply.Ok;
            case "live":
                return SetLive(msg);
            case "type":
                return TypeLive(msg);
            case "hear":
            // 'hear' and 'af' are accepted and do nothing.
            case "af":
                return ModuleReply.Ok;
            case "clear":
                BoardClear();
                ForgetWords();
                _ear?.Clear();
                _redLive?.Clear();
                _callers?.Clear();
                st.Changed();
                return ModuleReply.Ok;
            case "width":
            {
                int hz = (int)Math.Round(Dbl(msg, "hz") ?? _width);
                // Only 250 or 500 is accepted; any other value falls back to 500.
                _width = hz is 250 or 500 ? hz : 500;
                if (_ear != null) _ear.ReadHalfHz = _width / 2;
                st.Changed();
                return ModuleReply.Ok;
            }
            case "auto":
            {
                bool on = !_autoOn;
                // 'on' may be true, a nonzero number, or the strings 1/true/True; without it the
                // switch toggles.
                if (msg.TryGetProperty("on", out var o))
                    on = o.ValueKind == JsonValueKind.True
                        || o.ValueKind == JsonValueKind.Number && o.TryGetInt32(out int n) && n != 0
                        || o.ValueKind == JsonValueKind.String && o.GetString() is "1" or "true" or "True";
                _autoOn = on;
                st.Store.Set("autoTune", on ? "1" : "0");
                if (!on) _auto?.Reset();
                else _auto?.Configure(Pitch, 400);
                st.Changed();
                return ModuleReply.Ok;
            }
            case "qsy-band":
                _mayRetune = true;
                return await QsyBandAsync(msg.TryGetProperty("carrier", out var c) && c.TryGetInt64(out long carrier) ? carrier : 0, Str(msg, "band")).ConfigureAwait(false);
            case "hunt":
                return Hunt(Str(msg, "call").ToUpperInvariant());
            case "usb":
                _mayRetune = true;
                Interlocked.Exchange(ref _usbArm, 0);
                ArmUsb();
                return ModuleReply.Ok;
            case "cat-level":
            {
                // The radio's own pitch and speed controls, as read over CAT.
                var ear = _ear;
                if (!_active || ear is null) return ModuleReply.Ok;
                string lvl = Str(msg, "lvl").ToUpperInvariant();
                double value = Dbl(msg, "value") ?? 0;
                if (lvl == "CWPITCH")
                {
                    // A pitch outside 200–1500 Hz still reconfigures the copy but is not taken as
                    // the radio's pitch.
                    if (value >= 200 && value <= 1500) _radioPitch = (int)Math.Round(value);
                    ear.Configure((int)Math.Round(value), ear.Wpm);
                    _auto?.Configure(ear.Pitch, 400);
                    _auto?.Suspend(3000);
                    Rig.NoteCwPitch(ear.Pitch);
                }
                else if (lvl == "KEYSPD")
                {
                    ear.Configure(ear.Pitch, (int)Math.Round(value));
                    SetTxWpm((int)Math.Round(value));
                }
                return ModuleReply.Ok;
            }
            case "cat-func":
                if (Str(msg, "fn").Equals("RIT", StringComparison.OrdinalIgnoreCase) && msg.TryGetProperty("on", out var rit) && rit.ValueKind == JsonValueKind.True)
                    _auto?.Suspend(3000);
                return ModuleReply.Ok;
            case "tx":
                return SetTx(msg);
            case "step":
                return Step((int)Math.Round(Dbl(msg, "hz") ?? 0));
            case "wf":
                return SetWf(msg.TryGetProperty("on", out var wf) && wf.ValueKind == JsonValueKind.True);
            case "net":
                return Net((int)Math.Round(Dbl(msg, "af") ?? 0));
            case "dx":
                return SetDx(msg);
            case "spot":
                return GoSpot(msg);
            case "split":
                return SplitOp(msg);
            case "log":
                return await LogQsoAsync(ct).ConfigureAwait(false);
            case "macro":
                return SendMacro((int)Math.Round(Dbl(msg, "n") ?? 0));
            case "macro-set":
                return SetMacro((int)Math.Round(Dbl(msg, "n") ?? 0), Str(msg, "label"), Str(msg, "text"));
            case "rec":
                return SetRec(msg);
            case "macro-reset":
                // Puts the current set's keys back to the set's defaults and saves them.
                _macros = [.. _set.Keys];
                SaveKeys();
                st.Changed();
                return ModuleReply.Ok;
            case "set":
                return PickSet(msg);
            case "contest":
                return SetContest(msg);
            case "esm":
                return SetEsm(msg);
            case "qrl":
                return SendQrl();
            case "autocq":
                return SetAutoCq(msg);
            case "enter":
                return await EsmEnterAsync(ct).ConfigureAwait(false);
            case "ear":
            case "":
                return SetEar(msg);
            default:
                return ModuleReply.Fail(ModuleOps.Unknown(Id, op ?? ""));
        }
    }

    /// <summary>
    /// The copy is reconfigured from the message, with missing fields keeping their values; the
    /// pitch is then read back from the copy for everything that follows.
    /// </summary>
    private ModuleReply SetEar(JsonElement msg)
    {
        var ear = _ear;
        if (ear is null) return ModuleReply.Ok;
        int was = ear.Pitch;
        int pitch = msg.TryGetProperty("pitch", out var p) && p.TryGetInt32(out int pv) ? pv : was;
        int wpm = msg.TryGetProperty("wpm", out var w) && w.TryGetInt32(out int wv) ? wv : ear.Wpm;
        ear.Configure(pitch, wpm);
        if (msg.TryGetProperty("wpm", out _)) SetTxWpm(wpm);
        pitch = ear.Pitch;
        _auto?.Configure(pitch, 400);
        Rig.NoteCwPitch(pitch);
        if (pitch != was) _auto?.Suspend(3000);
        if (pitch != was && _active) PushRadioPitch(pitch);
        // On USB a new pitch moves the dial, so the station stays under the new pitch.
        bool qsy = !(msg.TryGetProperty("qsy", out var q) && q.ValueKind == JsonValueKind.False);
        if (qsy && pitch != was && _active && string.Equals(Rig.Mode, "USB", StringComparison.OrdinalIgnoreCase))
        {
            // For example, pitch 700 → 750 on 14 029 300 moves the dial to 14 029 250, so the
            // station still sounds under the new 750 Hz pitch.
            long dial = Rig.FreqHz - (pitch - was);
            if (dial > 1000) QueueFreq(dial);
        }
        St.Changed();
        return ModuleReply.Ok;
    }

    private ModuleReply Step(int deltaHz)
    {
        // Steps are clamped to ±10 kHz and ignored while on the air.
        deltaHz = Math.Clamp(deltaHz, -10000, 10000);
        if (deltaHz == 0 || !_active || OnAir) return ModuleReply.Ok;
        long now = Environment.TickCount64;
        long pending = Interlocked.Read(ref _tuneHz);
        // Steps in quick succession add up on the dial still on its way to the radio.
        long dial = (pending > 0 && now - Interlocked.Read(ref _stepAt) < StepFollowMs ? pending : Rig.FreqHz) + deltaHz;
        if (dial <= 1000) return ModuleReply.Ok;
        Interlocked.Exchange(ref _stepAt, now);
        _auto?.Suspend(3000);
        Rig.ShowDial(dial, Rig.Mode);
        QueueFreq(dial);
        return ModuleReply.Ok;
    }

    /// <summary>Put the tone the op clicked at 'afHz' under the pitch.</summary>
    private ModuleReply Net(int afHz)
    {
        // The clicked tone must be between 200 and 3200 Hz, on the desk's mode, with the radio not
        // transmitting.
        if (!_active || OnAir) return ModuleReply.Ok;
        if (afHz < 200 || afHz > 3200) return ModuleReply.Ok;
        if (!OnDeskMode) return ModuleReply.Ok;
        // In an anchored run the clicked tone's RF, with the current RIT added back, is reached by
        // RIT instead of moving the dial.
        if (RitTo(RfOfTone(afHz) + _ritHz)) return ModuleReply.Ok;
        // For example, a click at 850 Hz with pitch 700 moves the dial up 150 Hz.
        long dial = Rig.FreqHz + (afHz - Pitch);
        if (dial <= 1000 || dial == Rig.FreqHz) return ModuleReply.Ok;
        _auto?.Suspend(3000);
        Rig.ShowDial(dial, DeskMode);
        QueueFreq(dial);
        return ModuleReply.Ok;
    }

    private ModuleReply SetDx(JsonElement msg)
    {
        // Uppercases, keeps letters, digits and '/', and cuts to max.
        static string Field(string text, int max)
        {
            text = new string((text ?? "").Trim().ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '/').ToArray());
            return text.Length <= max ? text : text[..max];
        }
        // Like Field, but keeps spaces instead of '/' and folds runs of spaces into one.
        static string Words(string text, int max)
        {
            text = new string((text ?? "").Trim().ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or ' ').ToArray());
            text = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            return text.Length <= max ? text : text[..max];
        }
        if (msg.TryGetProperty("call", out _))
        {
            // '?' stays: it marks a call only partly copied.
            string call = new(Str(msg, "call").Trim().ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '?' or '/').ToArray());
            SetDxCall(call.Length > 12 ? call[..12] : call);
        }
        if (msg.TryGetProperty("rst", out _)) _dxRst = Field(Str(msg, "rst"), 3);
        if (msg.TryGetProperty("rcvd", out _))
        {
            _dxRcvd = Field(Str(msg, "rcvd"), 3);
            // A typed field stops FillFromCopy from overwriting it; clearing the field hands it
            // back to the copy.
            _rcvdTyped = _dxRcvd.Length > 0;
        }
        if (msg.TryGetProperty("name", out _))
        {
            _dxName = Field(Str(msg, "name"), 12);
            _nameTyped = _dxName.Length > 0;
        }
        if (msg.TryGetProperty("qth", out _))
        {
            _dxQth = Words(Str(msg, "qth"), 20);
            _qthTyped = _dxQth.Length > 0;
        }
        FillFromCopy();
        St.Changed();
        return ModuleReply.Ok;
    }

    // --- CW macros ---------------------------------------------------------------------------------------------

    internal string MacroText(int n, out CwNote problem)
    {
        // Key n is 1-based; an n out of range gives empty text and no problem. When a placeholder
        // had no value, the text is still returned with a macroNeeds note naming it.
        problem = CwNote.None;
        if (n < 1 || n > _macros.Length) return "";
        string text = CwMacros.Expand(_macros[n - 1].Text, MacroValues(), out string missing);
        if (missing.Length > 0) problem = new CwNote("macroNeeds", missing, "CW: " + _macros[n - 1].Label + " needs {" + missing + "}");
        return text;
    }

    /// <summary>
    /// A macro missing a value is refused rather than sent with a gap.
    /// </summary>
    private ModuleReply SendMacro(int n)
    {
        string text = MacroText(n, out var problem);
        if (problem.Any)
        {
            Refuse(problem);
            return ModuleReply.Ok;
        }
        StartSend(text);
        return ModuleReply.Ok;
    }

    /// <summary>
    /// Keys outside 1..count are ignored; the change is saved under the current set.
    /// </summary>
    private ModuleReply SetMacro(int n, string label, string text)
    {
        if (n < 1 || n > _macros.Length) return ModuleReply.Ok;
        _macros[n - 1] = CwMacros.Clean(label, text, _macros[n - 1]);
        SaveKeys();
        St.Changed();
        return ModuleReply.Ok;
    }

    // --- what the page is sent ---------------------------------------------------------------------------------

    public override object? Live()
    {
        // The light, frequent block: decoded text, the last two board QSOs, the copy's state and,
        // with the waterfall on, the spectrum bins and their sequence number.
        var ear = _ear;
        if (!_active || ear is null) return null;
        int pitch = Pitch;
        long afSeq = 0;
        if (_wf && St.Radio.Af is { Available: true } af && af.Latest is { } line) afSeq = line.Seq;
        return new
        {
            text = RedText, tail = RedTail, board = BoardBlock(2),
            wpm = ear.Wpm, pitch, decodePitch = ear.DecodePitch, tuned = Tuned, width = _width,
            tones = ear.Tones.Select(t => new { hz = t.Hz, snr = t.Snr }).ToArray(),
            af = _wf ? AfBins(St.Radio.Af) : null,
            afSeq,
            afSpanHz = 2800,
        };
    }

    /// <summary>
    /// The full block built on every Snapshot; several parts read the log and spots, so it costs
    /// more than Live.
    /// </summary>
    private object Block()
    {
        int pitch = Pitch;
        bool usb = string.Equals(Rig.Mode, "USB", StringComparison.OrdinalIgnoreCase);
        return new
        {
            text = RedText, tail = RedTail, board = BoardBlock(BoardMax),
            wpm = _ear?.Wpm ?? 22, txWpm = _txWpm, txPitch = TxPitch(), txHz = TxRfHz(),
            native = Native, onDesk = OnDeskMode, pitch, decodePitch = _ear?.DecodePitch ?? pitch,
            hear = St.Radio.Audio.Hear, tuned = Tuned, sending = Volatile.Read(ref _sending) != 0,
            reader = "copy", markHz = pitch, width = _width, rfHz = RfOfTone(pitch),
            tones = _ear?.Tones.Select(t => new { hz = t.Hz, snr = t.Snr, rf = RfOfTone(t.Hz) }).ToArray(),
            wf = _wf, afSpanHz = 2800,
            filter = usb ? new { pitch, width = _width } : null,
            mode = Rig.Mode ?? "", usb,
            keying = KeyingBlock(),
            macros = _macros.Select(m => new { label = m.Label, text = m.Text }).ToArray(),
            sets = SetsBlock(), practice = PracticeBlock(),
            dx = new
            {
                call = _dxCall, rst = _dxRst, rcvd = _dxRcvd, name = _dxName, qth = _dxQth,
                heard = new { rcvd = _rcvdHeard, name = _nameHeard, qth = _qthHeard },
            },
            live = LiveBlock(), qso = QsoBlock(), tx = TxBlock(),
            note = new { code = _note.Code, arg = _note.Arg, text = _note.Text },
            decoder = DecoderBlock(), callers = CallersBlock(), band = BandBlock(), split = SplitBlock(),
            rec = new { on = _rec is not null, seconds = (int)(_rec?.Seconds ?? 0), file = _recFile, folder = _st is null ? "" : RecFolder },
            auto = new { on = _autoOn, follow = _autoOn, state = _auto?.StateName ?? "idle", offsetHz = _auto?.OffsetHz ?? 0, toneHz = _auto?.ToneHz ?? 0 },
        };
    }

    /// <summary>
    /// Shows the values the next message would be keyed with, defaults included.
    /// </summary>
    private object KeyingBlock()
    {
        var key = Keying();
        var drive = St.Radio.TxDrive;
        return new
        {
            rise = key.RiseMs, edge = key.Edge == MorseEdge.Blackman ? "blackman" : "hann",
            weight = key.WeightPct, ratio = key.DashRatio, farnsworth = key.FarnsworthWpm, word = key.WordUnits,
            level = drive.Level, levelAuto = drive.Auto, levelBand = drive.Band,
            lead = key.LeadMs, tail = key.TailMs,
        };
    }

    /// <summary>
    /// The number of display bins the 0–2800 Hz spectrum is folded into.
    /// </summary>
    internal const int AfShowBins = 224;
    private IDisposable? _afHold;
    private volatile bool _wf;

    /// <summary>
    /// The AF feed is requested once and held until the waterfall goes off or the desk closes; it
    /// cannot be switched on while inactive.
    /// </summary>
    private ModuleReply SetWf(bool on)
    {
        _wf = on && _active;
        if (_wf) _afHold ??= St.Radio.Af.Request(Id);
        else ReleaseAf();
        St.Changed();
        return ModuleReply.Ok;
    }

    /// <summary>
    /// Taken atomically so the hold is disposed at most once.
    /// </summary>
    private void ReleaseAf()
    {
        var hold = Interlocked.Exchange(ref _afHold, null);
        try { hold?.Dispose(); } catch { }
    }

    /// <summary>The latest audio spectrum line, 0..2800 Hz in AfShowBins bins, as percentages.</summary>
    internal static int[] AfBins(IAfFeed af)
    {
        // An unavailable feed, an empty line or an unknown top frequency gives no bins.
        var line = af.Available ? af.Latest : null;
        if (line is null || line.Level.Length == 0 || line.HighHz <= 0) return [];
        int n = line.Level.Length;
        var bins = new int[AfShowBins];
        for (int i = 0; i < AfShowBins; i++)
        {
            // Display bin i covers i × 2800 / 224 Hz of a line whose n bins reach HighHz. For
            // example, n = 1024 up to 6000 Hz maps display bin 0 onto source bins 0..2.
            int lo = (int)(i * 2800L * n / ((long)AfShowBins * line.HighHz));
            int hi = (int)((i + 1) * 2800L * n / ((long)AfShowBins * line.HighHz));
            // Every display bin takes at least one source bin, clipped to the array.
            hi = Math.Clamp(Math.Max(hi, lo + 1), 0, n);
            int peak = 0;
            for (int j = Math.Clamp(lo, 0, n); j < hi; j++)
                if (line.Level[j] > peak) peak = line.Level[j];
            // The peak level, 0–255, as a percentage.
            bins[i] = peak * 100 / 255;
        }
        return bins;
    }

    public override async ValueTask DisposeAsync()
    {
        // Marks the desk closed first, so the worker and pending tasks stop, then releases the
        // feed, the audio and the worker.
        _active = false;
        ReleaseAf();
        StopCopy();
        await StopRxWorkerAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Non-string values give empty text.
    /// </summary>
    private static string Str(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return "";
        return (p.GetString() ?? "").Trim();
    }

    /// <summary>
    /// Parsed as a float and rounded, so '22.6' gives 23; text that is not a number, or NaN, gives
    /// the fallback.
    /// </summary>
    private static int Int(string text, int fallback)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || double.IsNaN(v)) return fallback;
        return (int)Math.Round(v);
    }

    private static double Num(string text, double fallback)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || double.IsNaN(v)) return fallback;
        return v;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; anything else, NaN or a missing field gives null.
    /// </summary>
    private static double? Dbl(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var p)) return null;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out double n) && !double.IsNaN(n)) return n;
        if (p.ValueKind == JsonValueKind.String && double.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) && !double.IsNaN(s)) return s;
        return null;
    }

    // --- macro sets and the exchange -----------------------------------------------------------------------------

    private CwMacroSet _set = CwMacros.Sets[0];
    /// <summary>
    /// ENTER's sequence (ESM) switched on or off by the op.
    /// </summary>
    private bool _esmOn;
    /// <summary>
    /// How far ENTER has gone for _esmCall: 0 calling, 1 exchange sent, 2 logging attempted.
    /// </summary>
    private int _esmStep;
    /// <summary>
    /// Run (CQ) as opposed to S&amp;P for the ENTER sequence; on by default.
    /// </summary>
    private bool _esmRun = true;
    /// <summary>
    /// The call the step belongs to; a different call in the DX field starts again at step 0.
    /// </summary>
    private string _esmCall = "";
    private string _exch = "";                 // the exchange this contest sends
    private int _nr = 1;                       // number for the next QSO; only used with {NR}

    /// <summary>
    /// The keys and exchange are loaded for the stored set; the contest number is clamped to
    /// 1–9999.
    /// </summary>
    private void LoadSets()
    {
        var store = St.Store;
        _set = CwMacros.Set(store.Get("macroSet", CwMacros.Sets[0].Id));
        _macros = LoadKeys(_set);
        _esmOn = store.Get("esm", "0") == "1";
        _esmRun = store.Get("esmRun", "1") != "0";
        _exch = LoadExch(_set);
        _nr = Math.Clamp(Int(store.Get("nr", "1"), 1), 1, 9999);
    }

    /// <summary>
    /// The first set falls back to the plain 'macros' key when it has nothing saved of its own.
    /// </summary>
    private CwMacro[] LoadKeys(CwMacroSet set)
    {
        string saved = St.Store.Get("macros." + set.Id, "");
        if (saved.Length == 0 && set.Id == CwMacros.Sets[0].Id) saved = St.Store.Get("macros", "");
        return CwMacros.Load(saved, set.Keys);
    }

    /// <summary>
    /// For the test and cwt sets the plain 'exch' key is the fallback; the result is clipped to 20
    /// characters.
    /// </summary>
    private string LoadExch(CwMacroSet set)
    {
        string exch = St.Store.Get("exch." + set.Id, "");
        if (exch.Length == 0 && set.Id is "test" or "cwt") exch = St.Store.Get("exch", "");
        return Clip(exch, 20);
    }

    /// <summary>For the LZ DX contest, fill the exchange with the op's ITU zone from the callbook.</summary>
    private void OfferZone()
    {
        // Only for the lzdx set with no exchange yet, and only with a valid own call.
        if (_set.Id != "lzdx" || _exch.Length > 0) return;
        string me = St.Info.MyCall;
        if (!CwCalls.IsCall(me)) return;
        Task.Run(async () =>
        {
            try
            {
                var entry = await St.Book.LookupAsync(me, default).ConfigureAwait(false);
                // Only zones 1 to 90 are taken.
                if (entry?.ItuZone is not { } zone || zone < 1 || zone > 90) return;
                // Checked again after the lookup, since the op may have switched set or typed an
                // exchange meanwhile.
                if (_set.Id != "lzdx" || _exch.Length > 0) return;
                _exch = zone.ToString(CultureInfo.InvariantCulture);
                St.Store.Set("exch.lzdx", _exch);
                St.Changed();
            }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Saved under the current set's id, so each set keeps its own keys.
    /// </summary>
    private void SaveKeys() => St.Store.Set("macros." + _set.Id, CwMacros.Save(_macros));

    /// <summary>
    /// Uppercases and folds spaces: for example, ' 5  nr ' becomes '5 NR', then cuts to max.
    /// </summary>
    private static string Clip(string text, int max)
    {
        text = string.Join(' ', (text ?? "").Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= max ? text : text[..max];
    }

    /// <summary>
    /// For example, _nr 7 gives NR '007', and an exchange '599 {NR}' becomes '599 007'. RST falls
    /// back to 599 when empty.
    /// </summary>
    private Dictionary<string, string> MacroValues()
    {
        string nr = _nr.ToString("000", CultureInfo.InvariantCulture);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MYCALL"] = St.Info.MyCall,
            ["CALL"] = _dxCall,
            ["RST"] = _dxRst.Length > 0 ? _dxRst : "599",
            ["RSTN"] = CwMacros.Cut(_dxRst.Length > 0 ? _dxRst : "599"),
            ["NAME"] = _dxName,
            ["NR"] = nr,
            ["EXCH"] = _exch.Replace("{NR}", nr, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Switching set reloads its keys and exchange, restarts the ENTER sequence and may offer the
    /// zone; picking the current set only repaints.
    /// </summary>
    private ModuleReply PickSet(JsonElement msg)
    {
        var set = CwMacros.Set(Str(msg, "id"));
        if (set.Id != _set.Id)
        {
            _set = set;
            _macros = LoadKeys(set);
            _exch = LoadExch(set);
            St.Store.Set("macroSet", set.Id);
            _esmStep = 0;
            OfferZone();
        }
        St.Changed();
        return ModuleReply.Ok;
    }

    /// <summary>
    /// The exchange is stored per set; the number is shared and clamped to 1–9999.
    /// </summary>
    private ModuleReply SetContest(JsonElement msg)
    {
        if (msg.TryGetProperty("exch", out _))
        {
            _exch = Clip(Str(msg, "exch"), 20);
            St.Store.Set("exch." + _set.Id, _exch);
        }
        if (Dbl(msg, "nr") is { } nr)
        {
            _nr = Math.Clamp((int)Math.Round(nr), 1, 9999);
            St.Store.Set("nr", _nr.ToString(CultureInfo.InvariantCulture));
        }
        St.Changed();
        return ModuleReply.Ok;
    }

    /// <summary>
    /// Any change to ESM restarts the ENTER sequence at step 0.
    /// </summary>
    private ModuleReply SetEsm(JsonElement msg)
    {
        if (msg.TryGetProperty("on", out var on))
        {
            _esmOn = on.ValueKind == JsonValueKind.True;
            St.Store.Set("esm", _esmOn ? "1" : "0");
        }
        if (msg.TryGetProperty("run", out var run))
        {
            bool isRun = run.ValueKind == JsonValueKind.True;
            // Switching between run and S&P drops the run anchor, stops auto CQ, and clears RIT or
            // restores a split.
            if (isRun != _esmRun)
            {
                _runHz = 0;
                StopAutoCq();
                ClearRit(true);
            }
            _esmRun = isRun;
            St.Store.Set("esmRun", _esmRun ? "1" : "0");
        }
        _esmStep = 0;
        St.Changed();
        return ModuleReply.Ok;
    }

    /// <summary>The keys ENTER sends next, and whether that step logs the QSO.</summary>
    internal (int[] Keys, bool Logs) EsmNext()
    {
        // A partly copied call sends nothing here: EsmEnterAsync sends the call back as a question
        // instead.
        if (Partial) return ([], false);
        bool haveCall = CwCalls.IsCall(_dxCall);
        // The step only counts for the call it was reached with; a new call starts at 0.
        int step = haveCall && _dxCall == _esmCall ? _esmStep : 0;
        // After step 2 the keys are done and only the log is retried.
        if (step >= 2) return ([], true);
        if (_esmRun)
        {
            if (!haveCall) return (_set.Cq, false);
            // In a run: no call means CQ, a call at step 0 gets the run exchange, after that TU
            // and the log. In S&P: our call first, then the exchange, which logs.
            return step != 0 ? (_set.Tu, true) : (_set.RunExch, false);
        }
        return !haveCall || step == 0 ? (_set.SpCall, false) : (_set.SpExch, true);
    }

    /// <summary>
    /// Does nothing with ESM off or the desk inactive.
    /// </summary>
    private async Task<ModuleReply> EsmEnterAsync(CancellationToken ct)
    {
        if (!_esmOn || !_active) return ModuleReply.Ok;
        if (Partial)
        {
            // A partly copied call is sent back as a question.
            StartSend(_dxCall);
            return ModuleReply.Ok;
        }
        var (keys, logs) = EsmNext();
        var parts = new List<string>();
        foreach (int n in keys)
        {
            string text = MacroText(n, out var problem);
            if (problem.Any)
            {
                Refuse(problem);
                return ModuleReply.Ok;
            }
            if (text.Length > 0) parts.Add(text);
        }
        // In a run, a CQ on a frequency that is neither anchored nor cleared by QRL? goes through
        // QrlThenCq instead of straight out; a QRL? already running swallows the press.
        if (_esmRun && keys.SequenceEqual(_set.Cq) && parts.Count > 0 && OnDeskMode && NewFreq(CqRfHz()) && !QrlDone(CqRfHz()) && St.Info.MyCall.Length > 0)
        {
            // The first CQ on a new frequency asks QRL? first.
            if (!_qrlOn) QrlThenCq(string.Join(' ', parts));
            return ModuleReply.Ok;
        }
        // If the send is refused, the step does not advance.
        if (parts.Count > 0 && !TrySend(string.Join(' ', parts), false)) return ModuleReply.Ok;
        string call = CwCalls.IsCall(_dxCall) ? _dxCall : "";
        if (call != _esmCall)
        {
            _esmCall = call;
            _esmStep = 0;
        }
        if (!logs)
        {
            if (call.Length > 0) _esmStep = 1;
            St.Changed();
            return ModuleReply.Ok;
        }
        // LogQsoAsync sets _lastLogged and clears _dxCall only on success.
        string before = _lastLogged;
        await LogQsoAsync(ct).ConfigureAwait(false);
        // A success restarts the sequence. Otherwise the step stays at 2, so the next ENTER only
        // retries the log, and _lastLogged is put back.
        if (_dxCall.Length == 0 && _lastLogged == call)
        {
            _esmStep = 0;
            _esmCall = "";
        }
        else
        {
            _esmStep = 2;
            _lastLogged = before;
        }
        St.Changed();
        return ModuleReply.Ok;
    }

    /// <summary>
    /// A '?' in the call marks it as only partly copied.
    /// </summary>
    private bool Partial => _dxCall.Contains('?');

    /// <summary>
    /// Serial-numbered sets advance NR after each log, up to 9999.
    /// </summary>
    private void QsoLogged()
    {
        if (!_set.Serial) return;
        _nr = Math.Min(9999, _nr + 1);
        St.Store.Set("nr", _nr.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// EsmNext is run here too, so the panel shows what ENTER will send before it is pressed.
    /// </summary>
    private object SetsBlock()
    {
        var (next, logs) = EsmNext();
        return new
        {
            id = _set.Id,
            sets = CwMacros.Sets.Select(s => new { id = s.Id, name = s.Name }).ToArray(),
            serial = _set.Serial, exch = _exch, nr = _nr,
            contest = CwContests.Now(St.Radio.Clock.UtcNow),
            esm = new
            {
                on = _esmOn, run = _esmRun, partial = Partial,
                step = CwCalls.IsCall(_dxCall) && _dxCall == _esmCall ? _esmStep : 0,
                next, logs,
            },
        };
    }

    // --- the run: CQ, QRL?, RIT ----------------------------------------------------------------------------------

    private long _runHz;
    /// <summary>
    /// RIT in Hz as last applied by ApplyRitAsync.
    /// </summary>
    private int _ritHz;
    /// <summary>
    /// A frequency where TxGate warned the op, and until when a second CQ there is let through.
    /// </summary>
    private long _okHz, _okUntil;
    /// <summary>
    /// A frequency cleared by two quiet QRL? listens.
    /// </summary>
    private long _qrlOkHz;
    /// <summary>
    /// Only compared for growth by NoteHeard.
    /// </summary>
    private int _redLen;                               // decoded text seen on the last turn
    private bool _autoCq;
    /// <summary>
    /// Bumped to cancel any waiting auto CQ task.
    /// </summary>
    private int _autoCqGen;
    /// <summary>
    /// Bumped to cancel any running QRL? task.
    /// </summary>
    private int _qrlGen;
    private volatile bool _qrlOn;
    private long _heardAt = long.MinValue / 2;         // decoded by the copy
    private long _opAt = long.MinValue / 2;            // by the operator's console
    private string _lastTx = "";
    /// <summary>
    /// Frequencies within 150 Hz count as the same for the run anchor, the warning and QRL?.
    /// </summary>
    internal const int SameFreqHz = 150;
    /// <summary>
    /// How far from the CQ frequency RIT may reach before the run ends.
    /// </summary>
    internal const int LeaveRunHz = 1000;
    /// <summary>
    /// Anything decoded within the last 5 s makes a CQ on a new frequency need a second press.
    /// </summary>
    internal const int ListenMs = 5000;
    /// <summary>
    /// How long the second press after a warning is accepted.
    /// </summary>
    internal const int ConfirmMs = 20000;

    /// <summary>
    /// How long after the last sent CQ the auto CQ waits before calling again; 0 uses the op's own setting,
    /// 5 to 60 s.
    /// </summary>
    internal int AutoCqMs;                      // 0: _autoCqSec

    /// <summary>
    /// The auto CQ wait in seconds, 5–60, stored as autoCqSec.
    /// </summary>
    private int _autoCqSec = 15;
    private int _opWpm = 22;               // what the operator picked: NOT '_txWpm', which the follower overwrites with the station's

    /// <summary>A run is anchored on the CQ frequency once a CQ went out there.</summary>
    private bool Anchored => _esmRun && _runHz > 0;

    /// <summary>
    /// Where a CQ goes out: the dial for a keyer radio in CW, otherwise the RF of the pitch tone.
    /// </summary>
    private long CqRfHz()
    {
        if (!Native || !OnDeskMode) return RfOfTone(Pitch);
        return Rig.FreqHz;
    }

    private static bool IsCq(string text) => (text ?? "").TrimStart().StartsWith("CQ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Must follow the TX speed load, so that _opWpm starts at the stored speed.
    /// </summary>
    private void LoadPractice()
    {
        var store = St.Store;
        _autoCq = store.Get("autoCq", "0") == "1";
        _autoCqSec = Math.Clamp(Int(store.Get("autoCqSec", "15"), 15), 5, 60);
        _opWpm = _txWpm;
    }

    /// <summary>
    /// Whether a transmission may go out here: never on a beacon frequency, and a CQ on a new frequency in a
    /// special segment or where something was just heard needs a second press. A CQ that goes out anchors the run.
    /// </summary>
    private CwNote TxGate(string text, bool live)
    {
        // Besides refusing, a CQ that passes anchors the run here.
        var st = St;
        // A CQ is checked where it will be called, anything else where it will be transmitted.
        string seg = Segment(IsCq(text) ? CqRfHz() : TxRfHz());
        if (seg == "beacon") return new CwNote("beacon", "", st.T("cw.beacon", "CW: this is an IBP beacon frequency: never transmit here"));
        // Live text and non-CQ messages pass once the beacon check is done.
        if (live || !IsCq(text)) return CwNote.None;
        long hz = CqRfHz();
        long now = Environment.TickCount64;
        // For example, a CQ on a new frequency in the QRP segment is refused once and remembered
        // for 20 s; a second CQ within 150 Hz of it in that time passes.
        if (NewFreq(hz) && (Math.Abs(hz - _okHz) > SameFreqHz || now >= _okUntil))
        {
            var note = CwNote.None;
            if (seg is "dx" or "qrp" or "qrs" or "other")
                note = new CwNote("segment", seg, "CW: " + SegmentText(seg) + " — press CQ again to call here");
            else if (now - Volatile.Read(ref _heardAt) < ListenMs)
                note = new CwNote("busy", "", "CW: something was heard here a moment ago — press CQ again to call anyway");
            if (note.Any)
            {
                _okHz = hz;
                _okUntil = now + ConfirmMs;
                return note;
            }
        }
        // A CQ that passes switches the desk to run mode, anchors the run here and clears RIT.
        if (!_esmRun)
        {
            _esmRun = true;
            st.Store.Set("esmRun", "1");
        }
        _runHz = hz;
        ClearRit(false);
        return CwNote.None;
    }

    private bool NewFreq(long hz) => _runHz <= 0 || Math.Abs(hz - _runHz) > SameFreqHz;

    /// <summary>
    /// A band plan that throws or knows nothing gives an empty segment, which passes every check.
    /// </summary>
    private string Segment(long hz)
    {
        try { return St.Radio.Bands.CwSegment(hz) ?? ""; }
        catch { return ""; }
    }

    private static string SegmentText(string seg) => seg switch
    {
        "dx" => "the DX window: leave it for intercontinental QSOs",
        "qrp" => "a QRP centre of activity",
        "qrs" => "a QRS (slow CW) centre of activity",
        "other" => "outside the CW segment of the band plan",
        _ => seg,
    };

    /// <summary>A dial more than a kilohertz from the CQ frequency ends the run: the desk goes to S&P.</summary>
    private void CheckRunDistance()
    {
        // For example, anchored at 7 025 000 and now at 7 026 200: 1200 > 1000, so the run ends
        // and the desk switches to S&P.
        if (!Anchored || OnAir) return;
        long hz = CqRfHz();
        if (hz <= 1000 || Math.Abs(hz - _runHz) <= LeaveRunHz) return;
        _esmRun = false;
        St.Store.Set("esmRun", "0");
        _runHz = 0;
        _esmStep = 0;
        StopAutoCq();
        ClearRit(false);
        _note = new CwNote("toSp", "", "CW: more than 1 kHz from your CQ frequency: S&P");
        St.Status(_note.Text);
        St.Changed();
    }

    /// <summary>In a run, a station within a kilohertz is tuned with RIT, so the TX stays on the CQ frequency.</summary>
    private bool RitTo(long stationRfHz)
    {
        // For example, the pitch tone at 7 025 000 and a station at 7 025 320 set RIT to +320; a
        // station more than 1 kHz away returns false so the caller retunes.
        if (!Anchored || !_active) return false;
        long off = stationRfHz - RfOfTone(Pitch);
        if (Math.Abs(off) > LeaveRunHz) return false;
        SetRit((int)off);
        return true;
    }

    /// <summary>
    /// Fire and forget: the outcome is only flashed.
    /// </summary>
    private void SetRit(int hz)
    {
        Task.Run(async () =>
        {
            string err = await ApplyRitAsync(hz).ConfigureAwait(false);
            if (err.Length > 0) St.Flash(err);
            else St.Flash(hz == 0 ? "RIT off" : "RIT " + hz.ToString("+0;-0", CultureInfo.InvariantCulture) + " Hz");
        });
    }

    /// <summary>
    /// Waits up to two minutes for the transmitter to stop before touching RIT. The copy and the
    /// auto-tune are told of the receive shift only when RIT actually moved.
    /// </summary>
    private async Task<string> ApplyRitAsync(int hz)
    {
        hz = Math.Clamp(hz, -9999, 9999);
        long until = Environment.TickCount64 + 120000;
        while (_active && OnAir && Environment.TickCount64 < until) await Task.Delay(50).ConfigureAwait(false);
        if (!_active) return "RIT: the desk is closed";
        if (OnAir) return "RIT: still on the air after 2 min, not changed";
        string err;
        try { err = await Rig.SetRitAsync(hz).ConfigureAwait(false) ?? ""; }
        catch (Exception e) { err = e.Message; }
        if (err.Length > 0) return err;
        int moved = hz - _ritHz;
        _ritHz = hz;
        if (moved != 0)
        {
            _ear?.NoteRetune(moved);
            _auto?.NoteDialMoved();
        }
        _auto?.Suspend(3000);
        St.Changed();
        return "";
    }

    /// <summary>
    /// With a split on, this hands over to SplitOff, which zeroes RIT itself when the split was
    /// done by RIT.
    /// </summary>
    private void ClearRit(bool restoreSplit = false)
    {
        if (_splitHz != 0)
        {
            SplitOff(restoreSplit);
            return;
        }
        if (_ritHz == 0) return;
        SetRit(0);
    }

    /// <summary>Give the radio's own keyer the desk's pitch.</summary>
    private void PushRadioPitch(int hz)
    {
        // Only a keyer radio is told, and only when the pitch differs from the radio's.
        if (!Native || hz == _radioPitch) return;
        Task.Run(async () =>
        {
            string err;
            try { err = await Rig.SetCwPitchAsync(hz).ConfigureAwait(false) ?? ""; }
            catch (Exception e) { err = e.Message; }
            if (err.Length == 0) _radioPitch = hz;
            else St.Flash(err);
            St.Changed();
        });
    }

    /// <summary>
    /// Marks the time whenever the decoded text grew; TxGate and the auto CQ read that as the
    /// frequency being in use.
    /// </summary>
    private void NoteHeard()
    {
        int len = RedText.TrimEnd().Length;
        if (len > _redLen) Volatile.Write(ref _heardAt, Environment.TickCount64);
        _redLen = len;
    }

    private string QrlText() => "QRL? DE " + St.Info.MyCall;

    /// <summary>
    /// Matches QRL, YES, Y, R or C as whole words, where a '?' before the word also rules it out.
    /// For example, QRL in 'QRL?' matches, but the R in 'QRP' does not.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Z0-9?])(QRL|YES|Y|R|C)(?![A-Z0-9])")]
    private static partial Regex QrlAnswerRx();
    /// <summary>Whether what was heard after QRL? says the frequency is in use.</summary>
    internal static bool QrlAnswer(string heard) => QrlAnswerRx().IsMatch((heard ?? "").ToUpperInvariant());

    /// <summary>
    /// Without the op's own call there is nothing to sign with, so it is refused.
    /// </summary>
    private ModuleReply SendQrl()
    {
        if (St.Info.MyCall.Length == 0)
        {
            Refuse(new CwNote("macroNeeds", "MYCALL", "CW: QRL? needs {MYCALL}"));
            return ModuleReply.Ok;
        }
        StartSend(QrlText());
        return ModuleReply.Ok;
    }

    /// <summary>QRL? twice, listening after each; the CQ goes out only if nobody answered.</summary>
    private void QrlThenCq(string cq)
    {
        // The CQ frequency is taken before the first QRL? and becomes the cleared one if nobody
        // answers.
        long hz = CqRfHz();
        // Any operator move, a deactivation or a newer QRL? changes the generation and stops this
        // task at its next check.
        int gen = Interlocked.Increment(ref _qrlGen);
        _qrlOn = true;
        St.Changed();
        Task.Run(async () =>
        {
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    // If QRL? itself is refused, the CQ is dropped.
                    if (!TrySend(QrlText(), false)) return;
                    // Wait for our own key-up before listening.
                    long end = Environment.TickCount64 + 30000;
                    // Waits up to 30 s for our own key to come up.
                    while (Volatile.Read(ref _sending) != 0 && Environment.TickCount64 < end)
                    {
                        if (gen != Volatile.Read(ref _qrlGen) || !_active) return;
                        await Task.Delay(20).ConfigureAwait(false);
                    }
                    // Only text decoded after this point counts as an answer.
                    int mark = RedText.Length;
                    long until = Environment.TickCount64 + QrlListenMs;
                    while (Environment.TickCount64 < until)
                    {
                        if (gen != Volatile.Read(ref _qrlGen) || !_active) return;
                        await Task.Delay(20).ConfigureAwait(false);
                    }
                    string heard = RedText;
                    string answer = heard.Length <= mark ? "" : heard[mark..];
                    if (QrlAnswer(answer))
                    {
                        Refuse(new CwNote("qrlBusy", answer.Trim(), "CW: the frequency is in use (" + answer.Trim() + ")"));
                        return;
                    }
                }
                // Two quiet listens clear this frequency for later CQs without asking again.
                _qrlOkHz = hz;
                _qrlOn = false;
                TrySend(cq, false);
            }
            finally
            {
                // Only the newest QRL? task clears the flag.
                if (gen == Volatile.Read(ref _qrlGen)) _qrlOn = false;
                St.Changed();
            }
        });
    }

    /// <summary>
    /// True within 150 Hz of a frequency cleared by QRL?.
    /// </summary>
    private bool QrlDone(long hz) => _qrlOkHz > 0 && Math.Abs(hz - _qrlOkHz) <= SameFreqHz;

    /// <summary>
    /// With no 'on' field the request toggles; the wait is clamped to 5–60 s.
    /// </summary>
    private ModuleReply SetAutoCq(JsonElement msg)
    {
        bool on = msg.TryGetProperty("on", out var p) ? p.ValueKind == JsonValueKind.True : !_autoCq;
        _autoCq = on;
        St.Store.Set("autoCq", on ? "1" : "0");
        if (Dbl(msg, "sec") is { } s)
        {
            _autoCqSec = Math.Clamp((int)Math.Round(s), 5, 60);
            St.Store.Set("autoCqSec", _autoCqSec.ToString(CultureInfo.InvariantCulture));
        }
        if (!on) StopAutoCq();
        St.Changed();
        return ModuleReply.Ok;
    }
    private void StopAutoCq() => Interlocked.Increment(ref _autoCqGen);

    /// <summary>After a CQ in a run, call again once the wait is over and nothing was heard or done meanwhile.</summary>
    private void ArmAutoCq()
    {
        // Only after a CQ in an anchored run with auto CQ on.
        if (!_autoCq || !Anchored || !IsCq(_lastTx)) return;
        int gen = Interlocked.Increment(ref _autoCqGen);
        string cq = _lastTx;
        long since = Environment.TickCount64;
        // AutoCqMs overrides the op's seconds when it is set.
        int waitMs = AutoCqMs > 0 ? AutoCqMs : _autoCqSec * 1000;
        Task.Run(async () =>
        {
            long due = since + waitMs;
            while (Environment.TickCount64 < due)
            {
                await Task.Delay(20).ConfigureAwait(false);
                // Checked every 20 ms.
                if (gen != Volatile.Read(ref _autoCqGen) || !StillAutoCq(since)) return;
            }
            if (gen != Volatile.Read(ref _autoCqGen) || !StillAutoCq(since)) return;
            TrySend(cq, false);
        });
    }
    /// <summary>
    /// Anything decoded or any operator action since the last CQ, a valid call in the DX field, a
    /// send under way or the run ending cancels the repeat.
    /// </summary>
    private bool StillAutoCq(long since) => _active && _autoCq && Anchored
        && Volatile.Read(ref _sending) == 0
        && Volatile.Read(ref _heardAt) < since && Volatile.Read(ref _opAt) < since
        && !CwCalls.IsCall(_dxCall);

    /// <summary>
    /// An operator action: it stops the auto CQ (ENTER and QRL? excepted), and the moves listed also cancel a
    /// pending QRL?.
    /// </summary>
    private void NoteOperator(string op)
    {
        // ENTER and QRL? count as activity but leave the auto CQ running; moves away from the
        // frequency also cancel a pending QRL?.
        if (!OperatorOps.Contains(op)) return;
        Volatile.Write(ref _opAt, Environment.TickCount64);
        if (op is not ("enter" or "qrl")) StopAutoCq();
        if (op is "abort" or "step" or "net" or "spot" or "qsy-band" or "esm")
        {
            Interlocked.Increment(ref _qrlGen);
            _qrlOn = false;
        }
    }

    /// <summary>
    /// Ops not listed here, such as clear or width, neither stop the auto CQ nor count as activity.
    /// </summary>
    private static readonly HashSet<string> OperatorOps =
        new(StringComparer.Ordinal)
        {
            "send", "abort", "live", "type",
            "step", "net", "dx", "spot", "log",
            "macro", "enter", "qrl", "esm", "set",
            "usb", "qsy-band", "tx",
        };

    /// <summary>
    /// The TX speed follows the heard speed unchanged.
    /// </summary>
    private static int FollowWpm(int heard) => heard;

    private object PracticeBlock() => new
    {
        run = _runHz, rit = _ritHz, zone = Segment(_esmRun ? CqRfHz() : TxRfHz()),        // where we are calling
        qrl = _qrlOn, auto = _autoCq, autoSec = _autoCqSec, opWpm = _opWpm,                // and what the op asked for
    };

    // --- the QSO in front of the operator -------------------------------------------------------------------------

    private bool _rcvdTyped, _nameTyped, _qthTyped;
    /// <summary>
    /// Typed means the op entered the field; heard means the copy filled it.
    /// </summary>
    private bool _rcvdHeard, _nameHeard, _qthHeard;

    /// <summary>A word the decoder settled on: kept for the fields, the spots and the split hint.</summary>
    private void OnWordCopied(string word)
    {
        // Runs for each settled word, on the decoder's callback.
        _rec?.AddWord(word);                           // the recording keeps the words with the audio
        lock (_words)
        {
            _words.Add(word);
            // Past 120 words, the list is cut to the newest 80.
            if (_words.Count > 120) _words.RemoveRange(0, _words.Count - 80);
        }
        FillFromCopy();
        ReportHeard();
        NoteSplitWords();
    }

    /// <summary>
    /// Fields for the QSO in front of the operator, from the words copied. What it finds fills only the fields the
    /// operator has not typed, so typed values are never overwritten.
    /// </summary>
    private void FillFromCopy()
    {
        // Works on a copy of the word list taken under its lock.
        if (_st is null || !_active) return;
        string[] words;
        lock (_words) words = [.. _words];
        var f = CwFields.Find(words);
        // The CWT and LZ DX sets use their own parsers, whose results replace the general finding.
        if (_set.Id == "cwt")
        {
            var (name, qth) = CwCwt.Find(words, St.Info.MyCall, _dxCall);
            f = new CwQsoFacts("", name, qth);
        }
        else if (_set.Id == "lzdx")
        {
            var (rst, zone) = CwLzDx.Find(words);
            f = new CwQsoFacts(rst, "", zone);
        }
        bool changed = false;
        if (!_rcvdTyped && f.Rst.Length > 0 && f.Rst != _dxRcvd)
        { _dxRcvd = f.Rst; _rcvdHeard = true; changed = true; }
        if (!_nameTyped && f.Name.Length > 0 && f.Name != _dxName)
        { _dxName = f.Name; _nameHeard = true; changed = true; }
        if (!_qthTyped && f.Qth.Length > 0 && f.Qth != _dxQth)
        { _dxQth = f.Qth; _qthHeard = true; changed = true; }
        // A typed field never shows as heard.
        if (_rcvdTyped) _rcvdHeard = false;
        if (_nameTyped) _nameHeard = false;
        if (_qthTyped) _qthHeard = false;
        if (changed) _st.Changed();
    }

    /// <summary>
    /// Puts the reports back to 599 and hands every field back to the copy.
    /// </summary>
    private void ClearQsoFields()
    {
        _dxName = "";
        _dxQth = "";
        _dxRst = "599";
        _dxRcvd = "599";
        _rcvdTyped = _nameTyped = _qthTyped = false;
        _rcvdHeard = _nameHeard = _qthHeard = false;
    }

    /// <summary>The words copied at this dial; a dial moved by more than 400 Hz starts them afresh.</summary>
    private string[] WordsHere()
    {
        long dial = Rig.FreqHz;
        lock (_words)
        {
            // For example, words copied at 7 025 000 and a dial now at 7 025 500: 500 > 400, so
            // the list is emptied and rebased.
            if (Math.Abs(dial - _wordsDial) > 400)
            {
                // The first call, with no base yet, only sets the base.
                if (_wordsDial != 0) _words.Clear();
                _wordsDial = dial;
            }
            return [.. _words];
        }
    }

    /// <summary>
    /// Rebases on the current dial so WordsHere doesn't clear again.
    /// </summary>
    private void ForgetWords()
    {
        lock (_words)
        {
            _words.Clear();
            _wordsDial = Rig.FreqHz;
        }
    }

    /// <summary>
    /// The RF heard at the pitch, RIT included: for example, USB 7 024 300 with pitch 700 and RIT
    /// +100 gives 7 025 100.
    /// </summary>
    private long RxRfHz() => RfOfTone(Pitch) + _ritHz;

    /// <summary>
    /// A failing spot source gives no spots.
    /// </summary>
    private IReadOnlyList<CwSpot> Spots()
    {
        try { return CwSpots.Pick(St.Spots.Current(), St.Radio.Clock.UtcNow, RxRfHz(), St.Radio.Bands, 30, 45); }
        catch { return Array.Empty<CwSpot>(); }
    }

    /// <summary>Whether the call is already in the log on this band in CW, cached for half a minute.</summary>
    private bool Worked(string call)
    {
        // Calls under three characters, or a log that is not ready, count as not worked and are
        // not cached.
        if (call.Length < 3 || !St.Book.Ready) return false;
        long now = Environment.TickCount64;
        lock (_workedCache)
        {
            if (_workedCache.TryGetValue(call, out var seen) && now - seen.At < 30000) return seen.Worked;
            // Past 400 entries the whole cache is emptied rather than pruned.
            if (_workedCache.Count > 400) _workedCache.Clear();
            bool worked = false;
            // A failing lookup is cached as not worked.
            try { worked = St.Book.Worked(call, St.Radio.Bands.NameOf(RxRfHz()), "CW"); } catch { }
            _workedCache[call] = (worked, now);
            return worked;
        }
    }

    private ModuleReply GoSpot(JsonElement msg)
    {
        string call = Str(msg, "call").ToUpperInvariant();
        double khz = Dbl(msg, "khz") ?? 0;
        // With a kHz given, the spot must lie within 0.2 kHz of it; without one, the first spot
        // for the call is taken.
        var spot = Spots().FirstOrDefault(s => s.Call == call && (khz <= 0 || Math.Abs(s.Khz - khz) < 0.2));
        // Nothing to go to: no spot and no frequency.
        if (spot is null && khz <= 0) return ModuleReply.Ok;
        // For example, 7025.3 kHz → 7 025 300 Hz.
        long hz = (long)Math.Round((spot?.Khz ?? khz) * 1000);
        if (!Rig.IsAmateurHz(hz)) return ModuleReply.Ok;
        SetDxCall(spot?.Call ?? call);
        ClearQsoFields();
        _ear?.Clear();
        ForgetWords();
        if (spot is not null && spot.Wpm > 0 && _ear is { } ear) ear.Configure(ear.Pitch, spot.Wpm);
        _auto?.Suspend(3000);
        if (RitTo(hz))
        {
            St.Changed();
            return ModuleReply.Ok;
        }
        TuneAsUsb(hz, false);
        // The words' base is set to the dial being tuned to, so WordsHere does not clear the new
        // station's words when the radio arrives.
        lock (_words) _wordsDial = DialFor(hz);
        St.Changed();
        return ModuleReply.Ok;
    }

    /// <summary>
    /// Only a real change does anything: the board is told, the previous QSO's fields are cleared,
    /// the start time is taken and the map is focused.
    /// </summary>
    private void SetDxCall(string call)
    {
        if (call == _dxCall) return;
        BoardDx(call);
        if (_dxCall.Length > 0) ClearQsoFields();
        _dxCall = call;
        _qsoStart = call.Length > 0 ? St.Radio.Clock.UtcNow : default;
        _lastLogged = "";
        FocusDx();
    }

    /// <summary>
    /// Only a valid call is shown on the map; map failures are ignored.
    /// </summary>
    private void FocusDx()
    {
        if (!_active || !CwCalls.IsCall(_dxCall)) return;
        try { St.Map.Focus(_dxCall, null); } catch { }
    }

    /// <summary>
    /// Like GoSpot without tuning: the station is set and the copy starts fresh at the current
    /// dial.
    /// </summary>
    private ModuleReply Hunt(string call)
    {
        if (!CwCalls.IsCall(call)) return ModuleReply.Ok;
        SetDxCall(call);
        ClearQsoFields();
        _ear?.Clear();
        ForgetWords();
        _auto?.Suspend(3000);
        St.Changed();
        return ModuleReply.Ok;
    }

    // --- live keyboard -------------------------------------------------------------------------------------------

    private ModuleReply SetLive(JsonElement msg)
    {
        // With no 'on' field the request toggles; either way the box starts empty.
        bool on = msg.TryGetProperty("on", out var p) ? p.ValueKind == JsonValueKind.True : !_liveOn;
        _liveOn = on;
        St.Store.Set("live", on ? "1" : "0");
        ResetLive();
        St.Changed();
        return ModuleReply.Ok;
    }

    /// <summary>
    /// Under _txGate, like every access to the live box.
    /// </summary>
    private void ResetLive()
    {
        lock (_txGate)
        {
            _liveText = "";
            _liveSent = 0;
        }
    }

    /// <summary>The op's live box: every finished word is sent as it is typed; what was sent already stays.</summary>
    private ModuleReply TypeLive(JsonElement msg)
    {
        // Ignored unless live mode is on and the desk is active; the text is uppercased, newlines
        // become spaces, and it is cut to 600 characters.
        if (!_liveOn || !_active) return ModuleReply.Ok;
        string text = msg.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
        text = text.Replace('\r', ' ').Replace('\n', ' ').ToUpperInvariant();
        if (text.Length > 600) text = text[..600];
        bool flush = msg.TryGetProperty("flush", out var f) && f.ValueKind == JsonValueKind.True;
        string chunk;
        int upTo;
        lock (_txGate)
        {
            string sent = _liveText[..Math.Min(_liveSent, _liveText.Length)];
            // The part already sent cannot be edited: the sent part is kept and the rest of the
            // new text goes after it. For example, 'CQ ' was sent and the box now reads 'CX DE',
            // which becomes 'CQ DE'.
            if (!text.StartsWith(sent, StringComparison.Ordinal))
                text = sent + (text.Length <= sent.Length ? "" : text[sent.Length..]);
            _liveText = text;
            // Without flush, only text up to the last space goes out, so a half-typed word waits.
            // For example, 'CQ DE K1' sends 'CQ DE'.
            upTo = flush ? text.Length : text.LastIndexOf(' ') + 1;
            if (upTo <= _liveSent)
            {
                if (flush)
                {
                    _liveText = "";
                    _liveSent = 0;
                }
                St.Changed();
                return ModuleReply.Ok;
            }
            chunk = text[_liveSent..upTo].Trim();
        }
        if (chunk.Length > 0)
        {
            string bad = MorseUsb.Unsendable(chunk);
            if (bad.Length > 0)
            {
                Refuse(new CwNote("badChar", bad, "CW: no Morse code for " + bad));
                return ModuleReply.Ok;
            }
            // On a refusal _liveSent does not advance, so the same words are tried again with the
            // next keystroke.
            if (!TrySend(chunk, true)) return ModuleReply.Ok;
        }
        lock (_txGate)
        {
            _liveSent = upTo;
            if (flush)
            {
                _liveText = "";
                _liveSent = 0;
            }
        }
        St.Changed();
        return ModuleReply.Ok;
    }

    private object LiveBlock()
    {
        lock (_txGate) return new { on = _liveOn, text = _liveText, sent = _liveSent };
    }

    // --- the log -------------------------------------------------------------------------------------------------

    private async Task<ModuleReply> LogQsoAsync(CancellationToken ct)
    {
        // The log needs a complete call; a partly copied call is refused.
        string call = _dxCall;
        if (!CwCalls.IsCall(call))
        {
            Refuse(new CwNote("logNeedsCall", call, "CW: the log needs the DX call"));
            return ModuleReply.Ok;
        }
        var now = St.Radio.Clock.UtcNow;
        // A start time that is missing or later than now is replaced by now.
        var start = _qsoStart == default || _qsoStart > now ? now : _qsoStart;
        // The logged frequency is the transmit RF.
        long hz = TxRfHz();
        string comment = "HCC CW " + _txWpm.ToString(CultureInfo.InvariantCulture) + " WPM";
        bool cwt = _set.Id == "cwt";
        if (cwt)
            comment += " · CWT " + (_dxName + " " + _dxQth).Trim() + " · SENT " + MacroValues()["EXCH"];
        else if (_set.Id == "lzdx")
            comment += " · LZ DX " + ((_dxRcvd.Length > 0 ? _dxRcvd : "599") + " " + _dxQth).Trim()
                + " · SENT " + (_dxRst.Length > 0 ? _dxRst : "599") + " " + MacroValues()["EXCH"];
        else if (_dxQth.Length > 0)
            comment += " · QTH " + _dxQth;
        var draft = new QsoDraft
        {
            Call = call, FreqHz = hz, Mode = "CW",
            RstSent = _dxRst.Length > 0 ? _dxRst : "599",
            RstRcvd = _dxRcvd.Length > 0 ? _dxRcvd : "599",
            StartUtc = start,
            EndUtc = now,
            Name = _dxName,
            // In the CWT the QTH field holds a state or country, unless it is a member number.
            Qth = cwt && _dxQth.Length > 0 && !_dxQth.All(char.IsDigit) && _dxQth != "CWA" ? _dxQth : "",
            Comment = comment,
        };
        LogResult result;
        // A write that throws is turned into a failed result, so the desk stays up.
        try { result = await St.Book.WriteAsync(draft, ct).ConfigureAwait(false); }
        catch (Exception e) { result = new LogResult(LogStatus.Failed, e.Message); }
        if (!result.Ok)
        {
            string why = result.Text.Length > 0 ? result.Text : result.Status.ToString();
            Refuse(new CwNote("logFail", why, why));
            return ModuleReply.Ok;
        }
        // From here on the QSO counts as logged: the board closes it and a serial number advances.
        _lastLogged = call;
        BoardLogged(call);
        QsoLogged();
        string code = result.Status switch
        {
            LogStatus.Queued => "logQueued",
            LogStatus.Duplicate => "logDup",
            _ => "logged",
        };
        string said = code switch
        {
            "logQueued" => " logged (waiting for Sentinel)",
            "logDup" => " was already in the log",
            _ => " logged",
        };
        _note = new CwNote(code, call, "CW: " + call + said);
        // The call's cached worked state is dropped so it shows as worked now.
        lock (_workedCache) _workedCache.Remove(call);
        // Clearing the DX fields and RIT readies the desk for the next station, restoring a
        // split's dial.
        _dxCall = "";
        _zeroBeatCall = "";
        ClearRit(true);
        ClearQsoFields();
        _qsoStart = default;
        ForgetWords();
        St.Changed();
        return ModuleReply.Done(call + " → LOG");
    }

    /// <summary>What the op still needs of the DX station, looked up at most every half minute.</summary>
    private object? NeedBlock()
    {
        // Cached per call for 30 s; a failing lookup gives null until the next lookup.
        string call = _dxCall;
        if (!CwCalls.IsCall(call)) return null;
        long now = Environment.TickCount64;
        if (call == _needCall && now - _needAt < 30000) return _need;
        _needCall = call;
        _needAt = now;
        try
        {
            var dxcc = St.Geo.Dxcc(call);
            var need = St.Book.Needed(call, St.Radio.Bands.NameOf(RxRfHz()), "CW", null);
            _need = new
            {
                entity = need.Entity.Length > 0 ? need.Entity : dxcc.Found ? dxcc.Entity : "",
                ready = need.Ready,
                newEntity = need.Ready && need.NewEntity,
                newBand = need.Ready && need.NewBand,
                newSlot = need.Ready && need.NewSlot,
                newCall = need.Ready && need.NewCall,
                lotw = need.Lotw,
            };
        }
        catch { _need = null; }
        return _need;
    }

    /// <summary>A call heard signing twice after DE is reported to the spot network, once per ten minutes.</summary>
    private void ReportHeard()
    {
        // Only calls heard after DE, at least twice and not guessed, on an amateur frequency. The
        // key is call@kHz: for example DL1ABC@14025 for 14 025 300 Hz.
        if (_st is null || !_active) return;
        string[] words;
        lock (_words) words = [.. _words];
        foreach (var c in CwCalls.Find(words, St.Info.MyCall, null, null, 2))
        {
            if (!c.AfterDe || c.Seen < 2 || c.Guessed) continue;
            long hz = RxRfHz();
            if (!St.Radio.Bands.IsAmateur(hz)) continue;
            string key = c.Call + "@" + (hz / 1000).ToString(CultureInfo.InvariantCulture);
            long now = Environment.TickCount64;
            lock (_reported)
            {
                if (_reported.TryGetValue(key, out long at) && now - at < 600000) continue;
                if (_reported.Count > 500) _reported.Clear();
                _reported[key] = now;
            }
            // A failing spot report is ignored.
            try { St.Spots.ReportHeard(new HeardReport { Call = c.Call, FreqHz = hz, Snr = _ear?.SnrDb ?? 0, Mode = "CW" }); } catch { }
        }
    }

    /// <summary>
    /// Candidate calls from the words at this dial, ranked with the spots on frequency and on the
    /// band, plus the log's view of the DX call.
    /// </summary>
    private object QsoBlock()
    {
        var spots = Spots();
        long rx = RxRfHz();
        var onFreq = CwSpots.OnFrequency(spots, rx, 700);
        var band = spots.Where(s => s.SameBand).Select(s => s.Call).ToList();
        return new
        {
            calls = CwCalls.Find(WordsHere(), St.Info.MyCall, onFreq, band, 4).Select(c => new
            {
                call = c.Call, score = c.Score, seen = c.Seen, afterDe = c.AfterDe, toMe = c.ToMe,
                spotted = c.Spotted, guessed = c.Guessed, worked = Worked(c.Call),
            }).ToArray(),
            book = new { ready = St.Book.Ready, lastLogged = _lastLogged, worked = _dxCall.Length > 0 && Worked(_dxCall), need = NeedBlock() },
        };
    }

    // --- the trained decoder -------------------------------------------------------------------------------------

    internal static string RedFolder()
    {
        // Looks for model.onnx in 'red' beside the assembly, then in modules/cw/red; if neither
        // has it, the first folder is returned.
        string home = Path.GetDirectoryName(typeof(CwModule).Assembly.Location) ?? "";
        string here = Path.Combine(home, "red");
        if (File.Exists(Path.Combine(here, "model.onnx"))) return here;
        string module = Path.Combine(home, "modules", "cw", "red");
        return File.Exists(Path.Combine(module, "model.onnx")) ? module : here;
    }

    /// <summary>
    /// Only starts the live decoder directly when the model is already loaded; otherwise the load
    /// does it on completion.
    /// </summary>
    private void StartRed()
    {
        EnsureRed();
        lock (_redGate)
        {
            if (_red != null && _active) StartRedLive();
        }
    }

    private void EnsureRed()
    {
        lock (_redGate)
        {
            // At most one load at a time, and none once loaded.
            if (_red != null || _redLoading != null) return;
            _redLoading = Task.Run(() =>
            {
                // The model is loaded off the lock, and only the result is published under
                // _redGate. A failure leaves _red null with the reason in _redErr, so a later
                // StartCopy tries again.
                var red = CwRed.Shared(RedFolder(), out string err);
                lock (_redGate)
                {
                    _redLoading = null;
                    if (red is null)
                    {
                        _redErr = err;
                        _st?.Log.Info("cw decoder: " + err);
                        _st?.Changed();
                        return;
                    }
                    _red = red;
                    _redErr = "";
                    _st?.Log.Info("cw decoder: " + red.Source + " loaded from " + RedFolder());
                    if (_active) StartRedLive();
                }
                _st?.Changed();
            });
        }
    }

    /// <summary>
    /// Called under _redGate, and only once per activation since _redLive stays set until
    /// StopRedLive.
    /// </summary>
    private void StartRedLive()
    {
        if (_red == null || _redLive != null) return;
        var live = new CwRedLive(_red, 48000, () => (_ear?.DecodePitch ?? Pitch, (double)(_ear?.Wpm ?? _txWpm)), 1500, 500, true, 6000);
        live.Settled += OnRedSettled;
        live.Failed += msg =>
        {
            _redErr = msg;
            OnStationChanged();
        };
        // The callers and band decoders are created once and share the loaded model.
        _callers ??= new CwCallers(_red, 48000, () => _ear?.DecodePitch ?? Pitch, () => _st?.Info.MyCall ?? "", true, () => Scp?.Current, 8, 120000);
        _band ??= new CwBand(_red, () => _st?.Info.MyCall ?? "", () => _st?.Radio.Iq, () => Scp?.Current, true, Id);
        // Under _redEarly, so NoteRed either adds to the buffer before it is flushed or finds
        // _redLive set; no block is lost or fed twice.
        lock (_redEarly)
        {
            // The audio heard while the model was loading is decoded first.
            if (_redEarly.Count > 0) live.Push(CollectionsMarshal.AsSpan(_redEarly));
            _redEarly.Clear();
            _redLive = live;
        }
    }

    /// <summary>
    /// Settled text goes to the board first, then word by word into the QSO fields, spots and split
    /// hints.
    /// </summary>
    private void OnRedSettled(string add, long pos)
    {
        BoardRx(add, pos);
        foreach (string word in add.Split(' ', StringSplitOptions.RemoveEmptyEntries)) OnWordCopied(word);
        OnStationChanged();
    }

    /// <summary>
    /// Each decoder is taken atomically, so a second stop disposes nothing twice.
    /// </summary>
    private void StopRedLive()
    {
        Interlocked.Exchange(ref _redLive, null)?.Dispose();
        Interlocked.Exchange(ref _callers, null)?.Dispose();
        Interlocked.Exchange(ref _band, null)?.Dispose();
    }

    private void StopRed() => StopRedLive();

    /// <summary>
    /// Runs on the worker for every radio or replay block.
    /// </summary>
    private void NoteRed(ReadOnlySpan<short> pcm, bool transmitting)
    {
        var live = _redLive;
        if (live is null)
        {
            lock (_redEarly)
            {
                live = _redLive;
                if (live is null)
                {
                    // With a load error, nothing is buffered.
                    if (_redErr.Length > 0) return;
                    // Buffered audio is discarded when a transmission starts.
                    if (transmitting)
                    {
                        _redEarly.Clear();
                        return;
                    }
                    foreach (short s in pcm) _redEarly.Add(s);
                    const int keep = 48000 * 30;          // the last half minute
                    if (_redEarly.Count > keep) _redEarly.RemoveRange(0, _redEarly.Count - keep);
                    return;
                }
            }
        }
        // While transmitting, the decoders are told to skip instead of being fed our own signal.
        if (transmitting)
        {
            live.Skip();
            _callers?.Skip();
            _band?.Skip();
            return;
        }
        live.Push(pcm);
        _callers?.Push(pcm);
        // The band decoder works from IQ rather than this audio; it is only resumed here.
        _band?.Resume();
    }

    /// <summary>
    /// Waits for the decoder to load or fail, or for the desk to close, then drains it; a timeout
    /// throws.
    /// </summary>
    private async Task DrainRedAsync(long until)
    {
        while (_redLive == null && _redErr.Length == 0 && _active)
        {
            if (Environment.TickCount64 >= until) throw new TimeoutException("cw: the decoder did not load");
            await Task.Delay(10).ConfigureAwait(false);
        }
        _redLive?.Drain();
    }

    /// <summary>
    /// Empty until the live decoder exists.
    /// </summary>
    private string RedText => _redLive?.Text ?? "";
    private string RedTail => _redLive?.Tail ?? "";

    /// <summary>
    /// Off unless the band decoder exists and an IQ feed is available; the IQ source is still
    /// reported.
    /// </summary>
    private object BandBlock()
    {
        var band = _band;
        IIqFeed? iq = null;
        try { iq = _st?.Radio.Iq; } catch { }
        bool on = band is not null && (iq?.Available ?? false);
        if (!on) return new { on = false, source = iq?.Source ?? "none", stations = Array.Empty<object>() };
        var list = band!.List;
        return new
        {
            on, source = band.Source, centerHz = band.CenterHz, usableHz = band.UsableHz, rxHz = RxRfHz(),
            stations = list.Select(c => (object)new
            {
                hz = c.Hz, call = c.Call, sure = c.Sure, cq = c.Cq, toMe = c.ToMe, wpm = c.Wpm, snr = c.Snr,
                text = c.Text, known = c.Known, like = c.Like ?? "",
                age = (int)((Environment.TickCount64 - c.At) / 1000), worked = Worked(c.Call),
            }).ToArray(),
        };
    }

    /// <summary>
    /// Each caller is matched against the spots to confirm or suggest its call.
    /// </summary>
    private object[] CallersBlock()
    {
        IReadOnlyList<CwCaller> list = _callers?.List ?? Array.Empty<CwCaller>();
        if (list.Count == 0) return [];
        IReadOnlyList<CwSpot> spots = Array.Empty<CwSpot>();
        try { spots = Spots(); } catch { }
        return [.. list.Select(c =>
        {
            long rf = 0;
            // The caller's RF includes RIT, so spots are matched where the station really is.
            try { rf = RfOfTone(c.Hz) + _ritHz; } catch { }
            var (spot, near) = CwSpots.OnCaller(c.Call, rf, spots);
            return (object)new
            {
                hz = c.Hz, call = c.Call, seen = c.Seen, sure = c.Sure || spot is not null, toMe = c.ToMe,
                wpm = c.Wpm, snr = c.Snr, text = c.Text, known = c.Known, like = c.Like ?? "", rfHz = rf,
                spot = spot is null ? null : new { source = spot.Source, ageMin = spot.AgeMin, khz = spot.Khz },
                near = near is null ? null : new { call = near.Call, source = near.Source, ageMin = near.AgeMin },
                age = (int)((Environment.TickCount64 - c.At) / 1000), worked = Worked(c.Call),
            };
        })];
    }

    /// <summary>
    /// Load state for the panel: loaded, loading or the error, and the size of the SCP list.
    /// </summary>
    private object DecoderBlock() => new
    {
        loaded = _red is not null,
        loading = _redLoading is not null,
        error = _redErr,
        scp = Scp?.Current?.Count ?? 0,
    };

    /// <summary>Reads the first channel of a 16-bit PCM WAV file.</summary>
    internal static short[] ReadPcm16(string path, out int rate)
    {
        // Chunks start after the 12-byte RIFF header.
        rate = 0;
        byte[] wav = File.ReadAllBytes(path);
        int at = 12;
        int channels = 1;
        int bits = 16;
        while (at + 8 <= wav.Length)
        {
            string id = Encoding.ASCII.GetString(wav, at, 4);
            int size = BitConverter.ToInt32(wav, at + 4);
            int body = at + 8;
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(wav, body + 2);
                rate = BitConverter.ToInt32(wav, body + 4);
                bits = BitConverter.ToInt16(wav, body + 14);
            }
            else if (id == "data")
            {
                if (bits != 16) throw new InvalidDataException("wav: only 16-bit");
                size = Math.Min(size, wav.Length - body);
                // For example, 96 000 data bytes in stereo give 24 000 frames; only the first
                // channel is read, stepping 2 × channels bytes.
                int n = size / 2 / channels;
                var pcm = new short[n];
                for (int i = 0; i < n; i++) pcm[i] = BitConverter.ToInt16(wav, body + i * 2 * channels);
                return pcm;
            }
            // Chunks are padded to an even length.
            at = body + size + (size & 1);
        }
        // No data chunk gives empty audio, with the rate as found.
        return [];
    }

    // --- split ---------------------------------------------------------------------------------------------------
    // By the radio's own split where it has one, otherwise by RIT: the dial moves to the TX frequency and RIT
    // brings the receiver back.

    private int _splitHz;
    /// <summary>
    /// The split the copy last heard requested, and when; SplitHintNow drops it after SplitHintMs.
    /// </summary>
    private int _splitHint;
    private long _splitHintAt;
    /// <summary>
    /// The widest split RIT can reach; the radio's own split allows SplitRadioMaxHz.
    /// </summary>
    internal const int SplitMaxHz = 9900;
    internal const int SplitHintMs = 120000;
    internal const int SplitDefaultHz = 1000;
    /// <summary>
    /// Whether the current split is set on the radio's split rather than by RIT.
    /// </summary>
    private bool _splitByRadio;
    /// <summary>
    /// The TX frequency last set on the radio's split; a wanted TX within 10 Hz of it is not sent
    /// again.
    /// </summary>
    private long _splitTxSet;
    /// <summary>
    /// 1 while a split follow is on its way to the radio.
    /// </summary>
    private int _splitBusy;
    internal const int SplitRadioMaxHz = 50000;

    /// <summary>
    /// A hint older than two minutes reads as none.
    /// </summary>
    private int SplitHintNow => _splitHint == 0 || Environment.TickCount64 - _splitHintAt >= SplitHintMs ? 0 : _splitHint;

    /// <summary>The split a station asked for in its last words: "UP", "UP 2", "DWN1.5", "DOWN 5K", in Hz.</summary>
    internal static int? SplitIn(IReadOnlyList<string> words, int lookBack = 12)
    {
        // Scans the last lookBack words from the newest back.
        int first = Math.Max(0, words.Count - lookBack);
        for (int i = words.Count - 1; i >= first; i--)
        {
            string w = (words[i] ?? "").Trim().ToUpperInvariant();
            int sign;
            string rest;
            if (w.StartsWith("UP", StringComparison.Ordinal)) { sign = 1; rest = w[2..]; }
            else if (w.StartsWith("DWN", StringComparison.Ordinal)) { sign = -1; rest = w[3..]; }
            else if (w.StartsWith("DOWN", StringComparison.Ordinal)) { sign = -1; rest = w[4..]; }
            else continue;
            // A bare UP, DWN or DOWN takes the next word as the amount; letters right after the
            // keyword mean this word is not a split.
            if (rest.Length == 0 && i + 1 < words.Count) rest = (words[i + 1] ?? "").Trim().ToUpperInvariant();
            else if (rest.Length > 0 && !char.IsAsciiDigit(rest[0])) continue;
            double? khz = Khz(rest);
            // A number that does not parse as 0–50 kHz ends the search instead of looking further
            // back.
            if (khz is null && rest.Length > 0 && char.IsAsciiDigit(rest[0])) return null;
            // For example, 'UP 2' → 2000, 'UP' followed by 'TU' → 1000, 'DWN1.5' → −1500, and 'UP
            // 0.1' → 100 < 200 → null.
            int hz = (int)Math.Round((khz ?? 1) * 1000);
            if (hz < 200 || hz > SplitRadioMaxHz) return null;
            return sign * hz;
        }
        return null;
    }

    /// <summary>
    /// Trailing K, H and Z letters are stripped, so '5K' and '2KHZ' parse; only values above 0 and
    /// up to 50 pass.
    /// </summary>
    private static double? Khz(string s)
    {
        s = s.TrimEnd('K', 'H', 'Z');
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !(v > 0) || !(v <= 50)) return null;
        return v;
    }

    /// <summary>
    /// Skipped while a split is on. A new request replaces the hint, and the same one heard again
    /// keeps it from expiring.
    /// </summary>
    private void NoteSplitWords()
    {
        if (_splitHz != 0) return;
        string[] words;
        lock (_words) words = [.. _words];
        if (SplitIn(words, 12) is { } hz && hz != _splitHint)
        {
            _splitHint = hz;
            _splitHintAt = Environment.TickCount64;
            St.Changed();
            return;
        }
        if (SplitIn(words, 12) is { } same && same == _splitHint) _splitHintAt = Environment.TickCount64;
    }

    /// <summary>
    /// The split comes from the hint, an Hz value or a kHz value, in that order; zero turns it off
    /// and restores the receive dial.
    /// </summary>
    private ModuleReply SplitOp(JsonElement msg)
    {
        int hz = 0;
        if (msg.TryGetProperty("hint", out var hint) && hint.ValueKind == JsonValueKind.True) hz = SplitHintNow;
        else if (msg.TryGetProperty("hz", out var h) && h.TryGetInt32(out int byHz)) hz = byHz;
        else if (msg.TryGetProperty("khz", out var k) && k.TryGetDouble(out double khz))
        {
            hz = (int)Math.Round(khz * 1000);
            int size = Math.Abs(hz);
            // A kHz value within range is remembered as the panel's default.
            if (size >= 200 && size <= SplitRadioMaxHz) St.Store.Set("splitKhz", khz.ToString("0.0", CultureInfo.InvariantCulture));
        }
        if (hz == 0)
        {
            SplitOff(true);
            return ModuleReply.Ok;
        }
        return SplitOn(hz);
    }

    /// <summary>
    /// The state is set before the radio answers and put back on failure.
    /// </summary>
    private ModuleReply SplitOn(int hz)
    {
        if (!_active) return ModuleReply.Ok;
        bool byRadio = RigCanSplit;
        int max = byRadio ? SplitRadioMaxHz : SplitMaxHz;
        if (Math.Abs(hz) < 200 || Math.Abs(hz) > max)
            return ModuleReply.Fail(byRadio ? "SPLIT: between 0.2 and 50 kHz" : "SPLIT: between 0.2 and 9.9 kHz (by RIT: this radio has no split of its own)");
        if (OnAir) return ModuleReply.Fail("SPLIT: not while on the air");
        if (!OnDeskMode) return ModuleReply.Fail("SPLIT: the radio is not on the CW desk's mode");
        if (_esmRun)
        {
            // Working split is S&P.
            _esmRun = false;
            St.Store.Set("esmRun", "0");
            _runHz = 0;
            _esmStep = 0;
            StopAutoCq();
        }
        long dial = Rig.FreqHz;
        // TX is where the op hears plus the split: dial + RIT + hz. For example, 14 025 000 with
        // no RIT and UP 2 kHz gives 14 027 000.
        long tx = dial + _ritHz + hz;
        if (dial <= 1000 || !Rig.IsAmateurHz(tx))
            return ModuleReply.Fail("SPLIT: " + (tx / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " kHz is outside the band");
        // Kept so a refused radio call puts the previous split back.
        int was = _splitHz;
        bool wasByRadio = _splitByRadio;
        _splitHz = hz;
        _splitByRadio = byRadio;
        _splitHint = 0;
        Task.Run(async () =>
        {
            string err;
            if (byRadio) err = await SetRadioSplitAsync(tx).ConfigureAwait(false);
            else
            {
                // Without a radio split, RIT moves the receiver down by hz and the dial moves up
                // to the TX frequency, so reception stays where it was.
                err = await ApplyRitAsync(-hz).ConfigureAwait(false);
                if (err.Length == 0) MoveDial(tx);
            }
            if (err.Length > 0)
            {
                _splitHz = was;
                _splitByRadio = wasByRadio;
                St.Flash("SPLIT: " + err);
                St.Changed();
                return;
            }
            St.Flash("SPLIT " + (hz > 0 ? "UP " : "DOWN ") + (Math.Abs(hz) / 1000.0).ToString("0.#", CultureInfo.InvariantCulture)
                + " kHz · TX " + (tx / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + (byRadio ? "" : " (RIT)"));
            St.Changed();
        });
        return ModuleReply.Ok;
    }

    /// <summary>
    /// restore decides whether the dial goes back to the frequency being heard.
    /// </summary>
    private void SplitOff(bool restore)
    {
        if (_splitHz == 0)
        {
            // A split the op set on the radio's own panel.
            if (restore && RigSplitTxHz > 0)
            {
                Task.Run(async () =>
                {
                    string err = await SetRadioSplitAsync(0).ConfigureAwait(false);
                    St.Flash(err.Length > 0 ? "SPLIT: " + err : "SPLIT off");
                    St.Changed();
                });
            }
            return;
        }
        _splitHz = 0;
        if (_splitByRadio)
        {
            _splitByRadio = false;
            Task.Run(async () =>
            {
                string err = await SetRadioSplitAsync(0).ConfigureAwait(false);
                St.Flash(err.Length > 0 ? "SPLIT: " + err : "SPLIT off");
                St.Changed();
            });
            return;
        }
        // The frequency being heard is saved before RIT is zeroed; restoring moves the dial back
        // to it.
        long heard = Rig.FreqHz + _ritHz;
        Task.Run(async () =>
        {
            string err = await ApplyRitAsync(0).ConfigureAwait(false);
            if (err.Length > 0)
            {
                St.Flash("SPLIT: " + err);
                return;
            }
            if (restore && heard > 1000 && Rig.IsAmateurHz(heard)) MoveDial(heard);
            St.Flash("SPLIT off");
            St.Changed();
        });
    }

    /// <summary>
    /// A radio that throws counts as having no split.
    /// </summary>
    private bool RigCanSplit
    {
        get
        {
            try { return Rig.CanSplit; }
            catch { return false; }
        }
    }

    /// <summary>
    /// A radio that throws counts as having no split TX.
    /// </summary>
    private long RigSplitTxHz
    {
        get
        {
            try { return Rig.SplitTxHz; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Only a successful set is remembered in _splitTxSet.
    /// </summary>
    private async Task<string> SetRadioSplitAsync(long txHz)
    {
        string err;
        try { err = await Rig.SetSplitAsync(txHz).ConfigureAwait(false) ?? ""; }
        catch (Exception e) { err = e.Message; }
        if (err.Length == 0) Interlocked.Exchange(ref _splitTxSet, txHz);
        return err;
    }

    /// <summary>
    /// The TX the split should key on: the heard dial plus the split offset.
    /// </summary>
    private long SplitTxWanted() => Rig.FreqHz + _ritHz + _splitHz;

    /// <summary>The radio's split TX frequency follows the dial.</summary>
    private void SplitFollow()
    {
        // Called from Snapshot: when the dial has moved more than 10 Hz from what was set, the
        // radio's split TX follows, with one update in flight at a time.
        if (!_splitByRadio || _splitHz == 0 || OnAir) return;
        long want = SplitTxWanted();
        if (Math.Abs(want - Interlocked.Read(ref _splitTxSet)) <= 10 || !Rig.IsAmateurHz(want)) return;
        if (Interlocked.Exchange(ref _splitBusy, 1) != 0) return;
        Task.Run(async () =>
        {
            try
            {
                string err = await SetRadioSplitAsync(want).ConfigureAwait(false);
                if (err.Length > 0) St.Flash("SPLIT: " + err);
            }
            finally { Interlocked.Exchange(ref _splitBusy, 0); }
        });
    }

    /// <summary>
    /// Runs before the first keyer message, so the radio keys on the current split TX even if no
    /// snapshot has caught up yet.
    /// </summary>
    private async Task SplitBeforeKeyAsync()
    {
        if (!_splitByRadio || _splitHz == 0) return;
        long want = SplitTxWanted();
        if (Math.Abs(want - Interlocked.Read(ref _splitTxSet)) <= 10) return;
        string err = await SetRadioSplitAsync(want).ConfigureAwait(false);
        if (err.Length > 0) St.Flash("SPLIT: " + err);
    }

    /// <summary>
    /// The copy and auto-tune are told of the move as well as the radio.
    /// </summary>
    private void MoveDial(long hz)
    {
        long moved = hz - Rig.FreqHz;
        if (moved == 0) return;
        _auto?.Suspend(3000);
        Rig.ShowDial(hz, DeskMode);
        QueueFreq(hz);
        _ear?.NoteRetune((int)Math.Clamp(moved, int.MinValue, int.MaxValue));
        _auto?.NoteDialMoved();
    }

    /// <summary>
    /// A split set on the radio's own panel, not by the desk, is shown with its offset from the
    /// heard frequency.
    /// </summary>
    private object SplitBlock()
    {
        long panel = _splitHz == 0 ? RigSplitTxHz : 0;
        return new
        {
            on = _splitHz != 0 || panel > 0,
            hz = _splitHz != 0 ? _splitHz : panel > 0 ? (int)Math.Clamp(panel - Rig.FreqHz - _ritHz, int.MinValue, int.MaxValue) : 0,
            by = _splitHz != 0 ? (_splitByRadio ? "radio" : "rit") : panel > 0 ? "panel" : "",
            byRadio = RigCanSplit,
            maxHz = RigCanSplit ? SplitRadioMaxHz : SplitMaxHz,
            hint = SplitHintNow,
            khz = double.TryParse(St.Store.Get("splitKhz", "1"), NumberStyles.Float, CultureInfo.InvariantCulture, out double k) ? k : 1,
            txHz = TxRfHz(),
            rxHz = RxRfHz(),
        };
    }
}
