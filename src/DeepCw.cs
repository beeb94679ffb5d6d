/*
 * Streaming CW decoder: pushed audio is resampled into a rolling buffer, and every step a window
 * ending at the current position, at most 12 s long, runs through the model. Each window's frame
 * scores are log-softmax normalised, widened in time and added into per-frame weighted sums
 * indexed by absolute frame number. Take reads the averaged scores from the committed boundary
 * onward, decodes them greedily and appends only characters that end before the frozen boundary.
 * It then advances the committed boundary and drops the rows it has consumed. One lock guards all
 * state, and Configure and Clear restart the stream.
 */
using System.Buffers;
using System.Text;
using Hcc.Deep;

namespace Hcc.Module.Cw;

/// <summary>
/// 深度学习版 CW 译码器，由 <c>Hcc.Deep</c> 在本机运行 <c>deepcw</c> 模型。
///
/// 音频按固定步长推进，每一步把最近至多 <see cref="MaxSegS"/> 秒的音频送进模型，
/// 相互重叠的窗口输出先按行归一化、沿时间膨胀，再按距窗口边缘的平滑权重加权平均。
/// 只有不会再被后续窗口改变的帧才被译成文本。
/// 换选台时只对之后的音频生效，不回溯已经写进文本的内容。
/// </summary>
public sealed class DeepCw : IDisposable
{
    /// <summary>单个译码窗口的最长秒数。</summary>
    private const float MaxSegS = 12f;

    /// <summary>文本尾部至少保留的音频秒数。</summary>
    private const float MinPendS = 2f;

    /// <summary>两个窗口终点之间的秒数。</summary>
    private const float StepS = 1f;

    /// <summary>没被任何窗口覆盖的帧上非空白类别的得分。</summary>
    private const float Uncovered = -30f;

    private readonly DeepOnnx _onnx;
    private readonly DeepMeta _meta;

    private readonly object _gate = new();
    private readonly List<float> _pcm = [];
    private readonly StringBuilder _text = new();
    private int _end;            // 当前窗口的终点（绝对样本号）
    private int _rowBase;        // _sums / _weights 第 0 行对应的绝对帧号

    private float[] _sums = [];          // 每行每类的加权和（扁平二维）
    private float[] _weights = [];       // 每行的权重和；= 0 表示没被任何窗口覆盖
    private int _coveredEnd;     // 被覆盖到的最大帧号（+1）
    private int _frozenEnd;      // 之前的读数不会再被新的窗口改变
    private int _committedEnd;   // 左边界：其左侧的帧已经译出，不再改动
    /// <summary>
    /// Symbol just before the committed boundary ("none", "space" or "char"), carried across
    /// windows so Greedy knows what precedes a leading blank run.
    /// </summary>
    private string _prevSym = "none";
    /// <summary>
    /// Blank frames already committed since the last character or space; Greedy adds them to a
    /// blank run that starts at frame 0.
    /// </summary>
    private int _blankFrames;
    /// <summary>
    /// Class index of the " " entry in Chars; stays -1 when there is none, which disables word-gap
    /// rewriting.
    /// </summary>
    private int _space = -1;
    private bool _hasText;

    private readonly int _hop;
    private readonly int _classes;
    private readonly int _blank;
    private readonly int _leftCtx;
    private readonly int _freezeGuard;
    private readonly int _wordBlank;
    private readonly int _maxSeg;

    /// <summary>
    /// Set to 400 when text is decoded and decreased once per Push, so Copying stays true for up to
    /// 400 pushes afterwards.
    /// </summary>
    private int _live;           // >0 时正在抄收（控件绿点）
    /// <summary>
    /// TrimPcm raises this as it removes samples, so absolute sample numbers such as _end stay
    /// valid.
    /// </summary>
    private int _pcmBase;        // _pcm[0] 对应的绝对样本号（丢弃已用完的音频用）
    private float _pitch;        // 0 = 自动
    private float _width;

    public DeepCw(DeepOnnx onnx)
    {
        _onnx = onnx;
        _meta = onnx.Meta;
        _hop = _meta.OutputHop;
        _classes = _meta.NumClasses;
        _blank = _meta.BlankIndex;
        for (var i = 0; i < _meta.Chars.Length; i++)
        {
            if (_meta.Chars[i] == " ") { _space = i; break; }
        }

        // Left context is 4 s of frames and the freeze guard is 2 s; for example, a 8000 Hz rate
        // with hop 80 gives 100 frames per second, so 400 and 200 frames.
        _leftCtx = (int)Math.Round(4.0 * _meta.SampleRate / _hop);
        _freezeGuard = (int)Math.Round(2.0 * _meta.SampleRate / _hop);
        // 判为词间隔所需的最少连续空白帧数。
        _wordBlank = (int)Math.Ceiling(134.0 / Math.Max(1, _meta.OutputTimeStride));
        _maxSeg = (int)(MaxSegS * _meta.SampleRate);
    }

    /// <summary>模型可以打开时返回译码器，否则返回 null。</summary>
    public static DeepCw? TryCreate()
    {
        // The model is looked up beside the assembly holding this class.
        var dir = Path.GetDirectoryName(typeof(DeepCw).Assembly.Location);
        var onnx = DeepOnnx.TryOpen("deepcw", "model.onnx", dir);
        return onnx is null ? null : new DeepCw(onnx);
    }

    /// <summary>当前译出的连续文本。</summary>
    public string Text
    {
        get { lock (_gate) return _text.ToString(); }
    }

    /// <summary>模型就绪：构造成功即算就绪。</summary>
    public bool Ready => true;

    /// <summary>当前正在抄收内容（绿点）。</summary>
    public bool Copying
    {
        get { lock (_gate) return _live > 0; }
    }

    /// <summary>当前设定的音调（Hz）；0 = 自动。</summary>
    public int PitchHz
    {
        get { lock (_gate) return (int)Math.Round(_pitch); }
    }

    /// <summary>当前设定的带宽（Hz）；0 = 全带。</summary>
    public int BandwidthHz
    {
        get { lock (_gate) return (int)Math.Round(_width); }
    }

    /// 已执行的窗口数（诊断与回归测试用；不是跨重开的累计值）。
    internal int WindowsRun { get; private set; }

    /// <summary>
    /// 更换选台：<paramref name="pitchHz"/> 不在 200–1500 之间、<paramref name="bandwidthHz"/> 不在 50–1200 之间时按 0（自动 / 全带）处理。
    /// 实际改变时清空叠加缓冲和音频，保留已译出的文本；值未变时什么都不做。
    /// </summary>
    public void Configure(int pitchHz, int bandwidthHz)
    {
        lock (_gate)
        {
            // Out-of-range values collapse to 0, for example pitch 150 becomes 0 (automatic).
            var newPitch = pitchHz is >= 200 and <= 1500 ? (float)pitchHz : 0f;
            var newWidth = bandwidthHz is >= 50 and <= 1200 ? (float)bandwidthHz : 0f;
            // Values are stored as floats, so a difference under 0.5 counts as unchanged and
            // leaves the stream alone.
            if (Math.Abs(newPitch - _pitch) < 0.5f && Math.Abs(newWidth - _width) < 0.5f) return;
            _pitch = newPitch; _width = newWidth;
            ResetStream(keepText: true);
        }
    }

    /// <summary>清空当前译出的文本。</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _text.Clear();
            ResetStream(keepText: false);
        }
    }

    /// <summary>丢弃窗口缓存、所有未译出的读数和音频；<paramref name="keepText"/> 为假时同时丢弃已译出的文本。</summary>
    private void ResetStream(bool keepText)
    {
        _pcm.Clear();
        _end = 0;
        _rowBase = 0;
        _sums = [];
        _weights = [];
        _coveredEnd = _frozenEnd = _committedEnd = 0;
        // With kept text the next output is treated as following a space, so Take prefixes it with
        // a space and Greedy does not turn a leading blank run into a second gap.
        _prevSym = keepText && _text.Length > 0 ? "space" : "none";
        _blankFrames = 0;
        _hasText = keepText && _text.Length > 0;
        _live = 0;
        _pcmBase = 0;
        WindowsRun = 0;
    }

    /// <summary>送入一批 CW 输入音频。</summary>
    public void Push(ReadOnlySpan<short> pcm48)
    {
        lock (_gate)
        {
            DeepSpec.AppendResampled(_pcm, pcm48, _meta.SampleRate);
            TrimPcm();

            // The first window waits for 2 s of audio; at 8000 Hz, for example, it runs at sample
            // 16000, then at 24000, 32000 and so on.
            var stride = (int)(StepS * _meta.SampleRate);
            var need = (int)(2.0f * StepS * _meta.SampleRate);
            var avail = _pcmBase + _pcm.Count;
            if (avail >= need && _end < need)
            {
                _end = need;
                StepWindow(final: false);
            }
            // A large batch can run several windows in one call, one per 1 s step.
            while (_end + stride <= avail)
            {
                _end += stride;
                StepWindow(final: false);
            }
            if (_live > 0) _live--;
        }
    }

    /// <summary>把尾部尚未译出的音频全部译完。</summary>
    public void Flush()
    {
        lock (_gate)
        {
            // The final window reaches the end of all audio and runs only if it covers at least
            // one FFT length.
            _end = _pcmBase + _pcm.Count;
            if (_end >= _meta.FftLength) StepWindow(final: true);
        }
    }

    /// <summary>把不再需要的旧音频裁掉，避免内存无限增长。</summary>
    private void TrimPcm()
    {
        // Keeps one maximum window plus 4 s; the removed count moves _pcmBase so frame-to-sample
        // mapping still holds.
        var keep = _maxSeg + _meta.SampleRate * 4; // 至少覆盖一个完整窗口
        if (_pcm.Count <= keep) return;
        var drop = _pcm.Count - keep;
        _pcm.RemoveRange(0, drop);
        _pcmBase += drop;
    }

    /// <summary>把截至 <c>_end</c> 的一个窗口送进模型，叠加其读数并译出已稳定的部分。</summary>
    private void StepWindow(bool final)
    {
        // 窗口从尾定边界往左留出上下文，但不超过最大窗口长度。
        var first = Math.Max(_frozenEnd - _leftCtx, 0);
        // The start is also limited by the maximum window length, for example end 200000, maxSeg
        // 96000 and hop 80 give frame ceil(104000 / 80) = 1300.
        first = Math.Max(first, (int)Math.Ceiling((double)(_end - _maxSeg) / _hop));
        var f0 = first * _hop - _pcmBase;
        // If those samples were already trimmed, the window starts at the oldest sample still
        // buffered.
        if (f0 < 0) f0 = 0;
        var stop = _end - _pcmBase;
        // A window shorter than one FFT, or starting past the buffer, is skipped without changing
        // any state.
        if (f0 >= _pcm.Count || stop - f0 < _meta.FftLength) return;
        var n = Math.Min(stop - f0, _pcm.Count - f0);

        var pcm = _pcm.GetRange(f0, n).ToArray();
        var spec = DeepSpec.Spectrogram(pcm, _meta);
        if (spec.GetLength(1) < 2) return;
        var logits = _onnx.Run(spec);
        WindowsRun++;
        // Row 0 of the logits is taken to be absolute frame first.
        AddWindow(first, logits, final);
        Take(final);
    }

    /// <summary>把一个窗口的帧级读数叠加到对应的帧上，并推进尾定边界。</summary>
    private void AddWindow(int startFrame, float[,] logits, bool final)
    {
        var rows = logits.GetLength(0);
        // An empty result still freezes everything covered on the final pass, so Flush can commit
        // the tail.
        if (rows <= 0) { if (final) _frozenEnd = _coveredEnd; return; }
        var endFrame = startFrame + rows;
        EnsureRows(endFrame);

        var blank = Dilate(logits);
        var fps = (double)_meta.SampleRate / _hop;
        // Rows before _frozenEnd are skipped, which keeps frozen frames unchanged once they are
        // frozen.
        for (var k = Math.Max(0, _frozenEnd - startFrame); k < rows; k++)
        {
            // 窗口两端的读数不可靠，按距窗口边缘的时间平滑降权。
            var fromStart = startFrame == 0 ? 1e9 : k / fps;
            var fromEnd = final ? 1e9 : (rows - 1 - k) / fps;
            // For example, 0.5 s from the start and 3 s from the end gives Smooth(0.25) ×
            // Smooth(3) = 0.15625 × 1; the 1e-3 floor keeps every covered row's weight above zero.
            var w = Math.Max(1e-3, Smooth(fromStart / 2.0) * Smooth(fromEnd / 1.0));
            var r = startFrame + k - _rowBase;
            _weights[r] += (float)w;
            var o = r * _classes;
            for (var c = 0; c < _classes; c++) _sums[o + c] += (float)(w * blank[k, c]);
        }
        _coveredEnd = Math.Max(_coveredEnd, endFrame);
        // 离窗口右端足够远的帧不再被后续窗口改变；推尾时全部视为稳定。
        _frozenEnd = final ? _coveredEnd : Math.Max(_frozenEnd, endFrame - _freezeGuard);
    }

    /// <summary>对未译出的帧做贪心译码，把结束于 <c>_frozenEnd</c> 之前的字符写进文本，并推进已译出边界。</summary>
    private void Take(bool final)
    {
        var from = _committedEnd;
        if (_coveredEnd - from <= 0) return;
        // Span frames come back relative to from and are shifted to absolute frame numbers here.
        var scores = ReadScores(from, _coveredEnd);
        var (spans, path) = Greedy(scores, _prevSym, _blankFrames);
        foreach (var sp in spans) { sp.Start += from; sp.End += from; }

        var limit = final ? int.MaxValue : _frozenEnd;
        var k = 0;
        for (var i = 0; i < spans.Count; i++)
        {
            // Stops at the first span touching the unfrozen region; k counts only up to the last
            // non-space span, so trailing spaces are never committed here.
            if (spans[i].End + 1 >= limit) break;
            if (!char.IsWhiteSpace(spans[i].Ch)) k = i + 1;
        }

        // 译出 [0, k) 的字符。
        if (k > 0)
        {
            var head = spans.GetRange(0, k);
            var prependSpace = _hasText && (_prevSym == "space" || char.IsWhiteSpace(head[0].Ch));
            var decoded = ToText(head, prependSpace);
            if (decoded.Length > 0)
            {
                // ToText never emits a leading space, so it is added here, unless the text already
                // ends in one.
                if (prependSpace && _text.Length > 0 && _text[^1] != ' ') _text.Append(' ');
                _text.Append(decoded);
                // Any trimmed output that CwCopy.IsCwFrame accepts, or that is at least two
                // characters long, marks the decoder as copying.
                if (CwCopy.IsCwFrame(decoded.Trim()) || decoded.Trim().Length >= 2) _live = 400;
                // Over 800 characters, only the last 600 are kept.
                if (_text.Length > 800) _text.Remove(0, _text.Length - 600);
            }
            _hasText = true;
            _committedEnd = head[^1].End + 1;
            _prevSym = "char";
            _blankFrames = 0;
        }

        // 已稳定的空白部分也可以推进边界，但不能越过下一个尚未译出的字符。
        DeepCw.SpanTok? nextChar = null;
        foreach (var sp in spans.Skip(k)) if (!char.IsWhiteSpace(sp.Ch)) { nextChar = sp; break; }
        // Blank stretches that are already stable may be committed too, but only up to the frame
        // before the next undecoded character.
        var taken = final ? _coveredEnd - 1 : _frozenEnd - 1;
        if (nextChar is not null) taken = Math.Min(taken, nextChar.Start - 1);

        // 把 [_committedEnd, taken) 的间隙状态推进到边界。
        var prevSym = _prevSym;
        var blankFrames = _blankFrames;
        for (int i = _committedEnd; i < taken; i++)
        {
            var ja = i - from;
            // path is the raw argmax, so only frames whose top class is space set "space"; every
            // other frame adds to the blank count.
            if (ja >= 0 && ja < path.Length && path[ja] == _space) { prevSym = "space"; blankFrames = 0; }
            else blankFrames++;
        }
        if (taken > _committedEnd)
        {
            _prevSym = prevSym;
            _blankFrames = blankFrames;
            _committedEnd = taken;
        }

        // Rows before the committed boundary are never read again.
        DropBefore(_committedEnd);
    }

    /// <summary>把帧级类别得分转成带帧范围的候选字符，并返回逐帧的最大类别路径。</summary>
    private (List<SpanTok> Spans, int[] Path) Greedy(float[,] scores, string prevSym, int blankFrames)
    {
        var n = scores.GetLength(0);
        var argmax = new int[n];
        var path = new int[n];
        // Ties go to the lowest class index because only a strictly greater score replaces the
        // current best.
        for (var i = 0; i < n; i++)
        {
            var b = 0;
            var v = scores[i, 0];
            for (var c = 1; c < _classes; c++)
            {
                if (scores[i, c] > v) { v = scores[i, c]; b = c; }
            }
            argmax[i] = path[i] = b;
        }

        // 两个字符之间足够长的空白段改写成词间隔。
        if (_space >= 0)
        {
            // -2 means a character came before and -1 means nothing did, so a gap at the very
            // start of the text never becomes a word space.
            var current = prevSym == "char" ? -2 : prevSym == "space" ? _space : -1;
            var i = 0;
            while (i < n)
            {
                if (path[i] != _blank)
                {
                    current = path[i];
                    i++;
                    continue;
                }
                var start = i;
                while (i < n && path[i] == _blank) i++;
                var following = i < n ? path[i] : -1;
                var pendingBlanks = start == 0 ? blankFrames : 0;
                // A run is rewritten only when its length plus carried blanks reaches _wordBlank
                // and a non-space symbol lies on both sides; for example 9 frames plus 5 carried
                // reaches 14, while a run that reaches the end of the scores is left as blank.
                if (i - start + pendingBlanks >= _wordBlank && current != -1 && current != _space && following >= 0 && following != _space)
                {
                    for (var q = start; q < i; q++) path[q] = _space;
                }
            }
        }

        // 连续相同的符号折叠成一个 span，空白把它们断开。
        var spans = new List<SpanTok>();
        var prev = -1;
        SpanTok? cur = null;
        for (var i = 0; i < n; i++)
        {
            var c = path[i];
            // Blank ends the current span, so the same character repeated after a blank gives two
            // spans.
            if (c == _blank) { prev = -1; cur = null; continue; }
            if (c == prev)
            {
                if (cur is not null) cur.End = i;
                continue;
            }
            prev = c;
            // Class indices without a usable character still set prev, so their repeats are
            // skipped and produce no span.
            if (c >= _meta.Chars.Length) { cur = null; continue; }
            var ch = _meta.Chars[c];
            if (ch.Length == 0) { cur = null; continue; }
            cur = new SpanTok(ch[0], i, i);
            spans.Add(cur);
        }
        // The argmax is returned rather than the rewritten path, so Take's gap scan sees only
        // spaces the model produced itself.
        return (spans, argmax);
    }

    /// <summary>
    /// Whitespace spans only set flags: several in a row become one space, and a leading or
    /// trailing space is never written into the result.
    /// </summary>
    private static string ToText(IEnumerable<SpanTok> spans, bool prependSpace)
    {
        var sb = new StringBuilder();
        var pend = false;
        var prepend = prependSpace;
        foreach (var sp in spans)
        {
            if (char.IsWhiteSpace(sp.Ch))
            {
                if (sb.Length == 0) prepend = true;
                else pend = true;
            }
            else
            {
                if (pend || (prepend && sb.Length == 0))
                {
                    if (sb.Length > 0) sb.Append(' ');
                    pend = false;
                    prepend = false;
                }
                sb.Append(sp.Ch);
            }
        }
        return sb.ToString();
    }

    /// <summary>按行做 log-softmax，把非空白类别沿时间轴与相邻帧取最大，再重新归一化。</summary>
    private float[,] Dilate(float[,] logits)
    {
        var rows = logits.GetLength(0);
        var classes = logits.GetLength(1);
        var norm = new float[rows, classes];
        for (var r = 0; r < rows; r++)
        {
            // Subtracting the row maximum before Exp keeps the log-softmax from overflowing.
            var mx = logits[r, 0];
            for (var c = 1; c < classes; c++) if (logits[r, c] > mx) mx = logits[r, c];
            var s = 0f;
            for (var c = 0; c < classes; c++) { norm[r, c] = MathF.Exp(logits[r, c] - mx); s += norm[r, c]; }
            var lse = MathF.Log(s);
            for (var c = 0; c < classes; c++) norm[r, c] = logits[r, c] - mx - lse;
        }
        var outl = new float[rows, classes];
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < classes; c++)
            {
                var v = norm[r, c];
                // Only non-blank classes take the maximum of the frame and its two neighbours,
                // which widens a short character peak by one frame on each side.
                if (c != _blank)
                {
                    if (r > 0 && norm[r - 1, c] > v) v = norm[r - 1, c];
                    if (r + 1 < rows && norm[r + 1, c] > v) v = norm[r + 1, c];
                }
                outl[r, c] = v;
            }
        // 各行重归一化：膨胀后各类概率之和会超过 1。
        for (var r = 0; r < rows; r++)
        {
            var mx = outl[r, 0];
            for (var c = 1; c < classes; c++) if (outl[r, c] > mx) mx = outl[r, c];
            var s = 0f;
            for (var c = 0; c < classes; c++) s += MathF.Exp(outl[r, c] - mx);
            var lse = MathF.Log(s);
            for (var c = 0; c < classes; c++) outl[r, c] = outl[r, c] - mx - lse;
        }
        return outl;
    }

    /// <summary>把 <paramref name="start"/> 到 <paramref name="end"/> 之间各帧的加权平均读成得分矩阵；没覆盖到的帧视为空白。</summary>
    private float[,] ReadScores(int start, int end)
    {
        var rows = end - start;
        var scores = new float[rows, _classes];
        for (var i = 0; i < rows; i++)
        {
            // An uncovered frame scores 0 for blank and -30 for every other class, so argmax reads
            // it as blank.
            for (var c = 0; c < _classes; c++) scores[i, c] = Uncovered;
            scores[i, _blank] = 0f;
            var r = start + i - _rowBase;
            if (r < 0 || r >= _weights.Length || _weights[r] <= 0f) continue;
            var o = r * _classes;
            var w = _weights[r];
            // Sums divided by total weight give the weighted average over all windows that covered
            // this frame.
            for (var c = 0; c < _classes; c++) scores[i, c] = _sums[o + c] / w;
        }
        return scores;
    }

    /// <summary>把权重数组扩到覆盖到 <paramref name="endFrame"/>（Array.Resize 会清零新行）。</summary>
    private void EnsureRows(int endFrame)
    {
        var need = endFrame - _rowBase;
        if (need <= _weights.Length) return;
        Array.Resize(ref _weights, need);
        Array.Resize(ref _sums, need * _classes);
    }

    /// <summary>丢弃早于 <paramref name="frame"/> 的行（已经译出的读数不再需要）。</summary>
    private void DropBefore(int frame)
    {
        var drop = Math.Min(frame - _rowBase, _weights.Length);
        if (drop <= 0) return;
        // The remaining rows are copied into new arrays, and _rowBase moves so absolute frame
        // numbers still map to the right row.
        _weights = _weights.AsSpan(drop).ToArray();
        _sums = _sums.AsSpan(drop * _classes).ToArray();
        _rowBase += drop;
    }

    /// <summary>smoothstep：0 及以下为 0，1 及以上为 1，中间平滑过渡。</summary>
    private static double Smooth(double x)
    {
        var t = Math.Clamp(x, 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }

    public void Dispose() => _onnx.Dispose();

    /// <summary>
    /// Fields are mutable so Take can shift Start and End to absolute frames and Greedy can extend
    /// End.
    /// </summary>
    private sealed class SpanTok(char ch, int start, int end)
    {
        public char Ch = ch;
        public int Start = start;
        public int End = end;
    }
}
