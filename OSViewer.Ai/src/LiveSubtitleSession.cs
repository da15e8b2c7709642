using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Ai;

/// <summary>
/// Listens to the sound that is playing and fills a box of subtitles with translated lines.
/// </summary>
/// <remarks>
/// <para>Audio comes in as 16 kHz mono, ahead of the picture by up to <see cref="WantedAheadMs"/>.
/// Finished pieces of speech are worked on by up to three workers at once. Each piece waits for the
/// one before it, so the lines keep their order, but stops waiting once its own time is close or
/// after ten seconds.</para>
/// <para>Sound that has already been sent for translation is remembered, so a piece that overlaps
/// it is only sent for the part that is still new.</para>
/// </remarks>
public sealed class LiveSubtitleSession : IAsyncDisposable
{
    /// <summary>Most pieces of speech that are translated at the same time during playback.</summary>
    private const int Parallel = 3;

    /// <summary>A piece whose start is this close to the playback position no longer waits for the
    /// piece before it.</summary>
    private const long UrgentMs = 10_000;

    /// <summary>How many earlier lines go along with a request as context.</summary>
    private const int ContextLines = 3;

    /// <summary>The shortest time a line is kept on screen.</summary>
    private const long MinShowMs = 1500;

    /// <summary>A piece that ended more than this before the playback position is skipped.</summary>
    private const long PassedMs = 1000;

    /// <summary>How much of a piece of speech must already be sent before it is skipped.</summary>
    private const int CoveredPercent = 90;

    /// <summary>Uncovered parts shorter than this are not translated.</summary>
    private const long MinPieceMs = 500;

    /// <summary>
    /// How far ahead of the picture the sound should be read.
    /// </summary>
    public long WantedAheadMs => AheadMs;

    private const long AheadMs = 30_000;

    private readonly Pipeline _pipeline;
    private readonly string _target;
    private readonly TimeProvider _time;

    private readonly Channel<Pending> _chunks = Channel.CreateUnbounded<Pending>();
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Serializes the chunker, _last and _generation changes, so pieces are chained in the order
    /// they are queued.
    /// </summary>
    private readonly object _feedLock = new();
    private readonly Task[] _workers;

    /// <summary>Cuts the incoming sound into pieces of speech.</summary>
    private readonly SpeechChunker _chunker;

    /// <summary>Raised on every <see cref="Reset"/>; pieces of an older generation are dropped.</summary>
    private long _generation;
    /// <summary>
    /// The last piece queued, read and written only under _feedLock.
    /// </summary>
    private Pending? _last;

    /// <summary>
    /// Guards _originals, _translated, _sent, the snapshot and _lastProblemAt.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>What was heard, with its translation, ordered by start time - used as context for
    /// the next requests.</summary>
    private readonly List<Heard> _originals = [];

    /// <summary>Everything translated so far, ordered by start time.</summary>
    private readonly List<SubtitleCue> _translated = [];

    /// <summary>
    /// The stretches of sound already sent for translation, ordered by start time - under the same
    /// lock as <see cref="_translated"/> and <see cref="_originals"/>.
    /// </summary>
    private readonly List<Span> _sent = [];

    /// <summary>
    /// A copy of <see cref="_translated"/>, made again only when <see cref="_version"/> has changed.
    /// </summary>
    private SubtitleCue[] _snapshot = [];

    /// <summary>Which version <see cref="_snapshot"/> is copied from.</summary>
    private long _snapshotVersion;

    /// <summary>
    /// When a problem was last reported - problems are reported at most once per
    /// <see cref="ProblemInterval"/>. Only read and written under the lock.
    /// </summary>
    private long? _lastProblemAt;

    /// <summary>Non-zero once the session has been disposed.</summary>
    private int _disposed;

    public LiveSubtitleSession(
        LiveSubtitleSettings settings,
        string targetLanguage,
        HttpClient http,
        TimeProvider? time = null)
        : this(Required(targetLanguage), PipelineOf(settings, new AiClientFactory(http)), time)
    {
    }

    internal LiveSubtitleSession(ISpeechTranslator translator, string targetLanguage, TimeProvider? time = null)
        : this(Required(targetLanguage), new OneStep(translator), time)
    {
    }

    internal LiveSubtitleSession(
        ISpeechRecognizer recognizer,
        ISubtitleTranslator translator,
        string targetLanguage,
        TimeProvider? time = null)
        : this(Required(targetLanguage), new TwoStep(recognizer, translator), time)
    {
    }

    private LiveSubtitleSession(string targetLanguage, Pipeline pipeline, TimeProvider? time)
    {
        _pipeline = pipeline;
        // Trimmed once here, so the language compare and requests use the same value.
        _target = targetLanguage.Trim();
        _time = time ?? TimeProvider.System;

        // The chunker calls this from inside Push, Flush or Reset, all under _feedLock, so Next
        // always runs serialized. The channel is unbounded, so TryWrite only fails once the writer
        // is completed.
        _chunker = new SpeechChunker(chunk => _ = _chunks.Writer.TryWrite(Next(chunk)));

        // All workers read the same channel. Order between pieces comes only from the Pending
        // chain.
        _workers = Enumerable.Range(0, Parallel).Select(_ => Task.Run(WorkAsync)).ToArray();
    }

    /// <summary>A line that has just been translated.</summary>
    internal event Action<SubtitleCue>? CueReady;

    /// <summary>What went wrong while translating, reported at most once per
    /// <see cref="ProblemInterval"/>.</summary>
    public event Action<LiveSubtitleError>? Failed;

    /// <summary>
    /// The lines that have been translated so far, in order of their start.
    /// </summary>
    internal IReadOnlyList<SubtitleCue> Cues => Snapshot();

    /// <summary>
    /// Grows each time a line is added, so callers can tell when <see cref="Cues"/> may be different.
    /// </summary>
    internal long Version => Interlocked.Read(in _version);

    /// <summary>
    /// The at most <paramref name="max"/> lines still on screen at <paramref name="timeMs"/>, from the
    /// earliest of them.
    /// </summary>
    public IReadOnlyList<SubtitleCue> CuesAt(long timeMs, int max = 2)
    {
        // Nothing is returned when max is zero or negative.
        if (max <= 0)
        {
            return [];
        }

        var lines = Snapshot();

        // No line lasts longer than this, so one that started earlier than that has already ended.
        var longest = Interlocked.Read(in _longestTranslatedMs);

        List<SubtitleCue>? here = null;
        for (var i = UpperBound(lines, timeMs) - 1; i >= 0; i--)
        {
            var cue = lines[i];
            // A line that started more than the longest duration before timeMs must already have
            // ended.
            if (cue.StartMs < timeMs - longest)
            {
                break;
            }

            // EndMs is exclusive: a line ending exactly at timeMs is no longer shown.
            if (cue.EndMs <= timeMs)
            {
                continue;
            }

            here ??= new List<SubtitleCue>(max);
            // Walking backwards and inserting at the front keeps the result earliest-first. When
            // more than max lines overlap, the latest-starting ones are the ones kept.
            here.Insert(0, cue);
            if (here.Count == max)
            {
                break;
            }
        }

        return here ?? [];
    }

    /// <summary>
    /// A copy of the translated lines, made again only when something was added since the last one.
    /// </summary>
    private SubtitleCue[] Snapshot()
    {
        lock (_lock)
        {
            // Version only changes under this lock, so the comparison here is consistent.
            if (_snapshotVersion != _version)
            {
                // A new array each time, never changed afterwards, so callers holding an older one
                // keep a stable list.
                _snapshot = [.. _translated];
                _snapshotVersion = _version;
            }

            return _snapshot;
        }
    }

    /// <summary>
    /// Sound that is playing out right now, at 16 kHz mono, and when its first sample was heard.
    /// </summary>
    public void Feed(long mediaStartMs, ReadOnlySpan<short> samples)
    {
        lock (_feedLock)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // The chunker works in microseconds.
            _chunker.Push(mediaStartMs * 1000, samples);
        }
    }

    public void Flush()
    {
        lock (_feedLock)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            _chunker.Flush();
        }
    }

    /// <summary>Throws away what is being heard, after a jump - pieces still waiting or being worked
    /// on are dropped too.</summary>
    public void Reset(long mediaPositionMs)
    {
        lock (_feedLock)
        {
            // Pieces already queued keep the old number and are skipped by the workers.
            _generation++;
            _chunker.Reset();
        }

        // Set after the chunker reset, so pieces of the new generation measure urgency against the
        // new position.
        Volatile.Write(ref _positionMs, mediaPositionMs);
    }

    /// <summary>Where the picture now is.</summary>
    public void UpdatePlaybackPosition(long mediaMs) => Volatile.Write(ref _positionMs, mediaMs);

    /// <summary>
    /// Queues a finished piece of speech directly, the same way the chunker does.
    /// </summary>
    internal void Enqueue(SpeechChunk chunk)
    {
        lock (_feedLock)
        {
            // Same lock as Feed, so these pieces join the same ordered chain.
            _ = _chunks.Writer.TryWrite(Next(chunk));
        }
    }

    /// <summary>
    /// Wraps a piece so that it waits for the previous piece of the same generation.
    /// </summary>
    private Pending Next(SpeechChunk chunk)
    {
        var previous = _last;
        // A piece never waits on one from before a Reset, since that one will be dropped.
        var wait = previous is not null && previous.Generation == _generation
            ? previous.Done.Task
            : null;
        return _last = new Pending(_generation, chunk, wait);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Complete first so no new pieces are taken. Then cancel and wait, and only then dispose
        // the token source, which the workers no longer use.
        _chunks.Writer.TryComplete();
        await _closing.CancelAsync().ConfigureAwait(false);
        await Task.WhenAll(_workers).ConfigureAwait(false);
        _closing.Dispose();
    }

    /// <summary>
    /// One of the workers: takes queued pieces, waits for its turn and translates them.
    /// </summary>
    private async Task WorkAsync()
    {
        var ct = _closing.Token;
        try
        {
            await foreach (var pending in _chunks.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    // Checked before waiting so pieces queued before a Reset are dropped without
                    // delay.
                    if (pending.Generation != Interlocked.Read(ref _generation))
                    {
                        continue;
                    }

                    await WaitTurnAsync(pending, ct).ConfigureAwait(false);
                    // Checked again because a Reset can happen while waiting.
                    if (pending.Generation != Interlocked.Read(ref _generation))
                    {
                        continue;
                    }

                    await ProcessAsync(pending.Chunk, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception error)
                {
                    // A piece that failed does not stop the ones after it, but it is reported.
                    Report(error);
                }
                finally
                {
                    // Done is set on every path, including skipped, failed and cancelled pieces.
                    // Without this, the next piece would sit out the full MaxWait.
                    pending.Done.TrySetResult();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Waits until the previous piece is done - unless this piece is close to the playback position,
    /// a reset happened, or <see cref="MaxWait"/> has passed.
    /// </summary>
    private async Task WaitTurnAsync(Pending pending, CancellationToken ct)
    {
        var before = pending.After;
        if (before is null)
        {
            return;
        }

        var started = _time.GetTimestamp();
        while (!before.IsCompleted)
        {
            // A negative value means the piece already starts behind the picture. For example, at
            // position 60_000 a piece starting at 68_000 gives 8000 < 10_000, so it goes at once,
            // even out of order.
            var untilMs = pending.Chunk.StartMs - Volatile.Read(ref _positionMs);
            if (untilMs < UrgentMs)
            {
                return;
            }

            if (pending.Generation != Interlocked.Read(ref _generation))
            {
                return;
            }

            if (_time.GetElapsedTime(started) >= MaxWait)
            {
                return;
            }

            // Wakes when the previous piece finishes, or every WaitPoll to recheck position,
            // generation and elapsed time. WhenAny does not throw on cancel, so the next line
            // does.
            await Task.WhenAny(before, Task.Delay(WaitPoll, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// The longest a piece waits for the piece before it.
    /// </summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How often a waiting piece checks again whether it may go.
    /// </summary>
    private static readonly TimeSpan WaitPoll = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// How often a problem is reported, at most.
    /// </summary>
    private static readonly TimeSpan ProblemInterval = TimeSpan.FromSeconds(30);

    /// <summary>Grows each time a line is added.</summary>
    private long _version;

    /// <summary>
    /// Written by the playback side and read by workers without a lock.
    /// </summary>
    private long _positionMs;
    private long _longestSentMs;
    private long _longestTranslatedMs;

    /// <summary>
    /// Lines that are not speech: only punctuation and symbols, or wholly in brackets such as
    /// "(upbeat music)" or "[music] (applause)"; "[music] Hello [laughs]" is speech.
    /// </summary>
    private static readonly Regex NotSpeech = new(
        @"^(?:[\s\p{P}\p{S}]*|(?:\s*[\[(（【][^\])）】]*[\])）】])+\s*)\z",
        RegexOptions.CultureInvariant);

    /// <summary>How the sound is turned into lines: <see cref="OneStep"/> turns the sound itself into
    /// translated words in one go, <see cref="TwoStep"/> first recognizes what was said, then translates it.</summary>
    private abstract record Pipeline;

    private sealed record OneStep(ISpeechTranslator Translator) : Pipeline;
    private sealed record TwoStep(ISpeechRecognizer Recognizer, ISubtitleTranslator Translator) : Pipeline;

    /// <summary>
    /// A queued piece of sound and the task of the piece before it - <paramref name="After"/> is null
    /// for the first piece. <see cref="Done"/> is set when the piece has been handled either way.
    /// </summary>
    private sealed record Pending(long Generation, SpeechChunk Chunk, Task? After)
    {
        /// <summary>Runs its continuations asynchronously, so the next piece does not continue on the
        /// thread that finished this one.</summary>
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>A line that was heard - in its own language and translated, with when it started.</summary>
    private sealed record Heard(long StartMs, string Original, string Text);

    /// <summary>One line of the transcript, in film time.</summary>
    private sealed record Line(long StartMs, long EndMs, string Text);

    /// <summary>A stretch of sound that was sent for translation, in film time.</summary>
    private sealed class Span
    {
        public Span(long startMs, long endMs) => (StartMs, EndMs) = (startMs, endMs);

        public long StartMs { get; }
        public long EndMs { get; }
    }

    /// <summary>Translates the parts of a piece that were not sent before.</summary>
    private async Task ProcessAsync(SpeechChunk chunk, CancellationToken ct)
    {
        // Already played past: no longer worth translating.
        if (chunk.EndMs < Volatile.Read(ref _positionMs) - PassedMs)
        {
            return;
        }

        var pieces = Claim(chunk);
        for (var index = 0; index < pieces.Count; index++)
        {
            // Set as soon as any line from this piece is written. A later failure then keeps the
            // span, so what is already on screen is not translated twice.
            var added = new StrongBox<bool>();
            try
            {
                var piece = pieces[index].Piece;
                switch (_pipeline)
                {
                    case OneStep one:
                        await OneStepAsync(piece, one.Translator, added, ct).ConfigureAwait(false);
                        break;
                    case TwoStep two:
                        await TwoStepAsync(piece, two.Recognizer, two.Translator, added, ct).ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Give back what was not written, so it can be sent again.
                if (!added.Value)
                {
                    Release(pieces[index].Span);
                }

                // Later pieces were never tried, so they are given back unconditionally.
                for (var rest = index + 1; rest < pieces.Count; rest++)
                {
                    Release(pieces[rest].Span);
                }

                // Rethrown so WorkAsync reports it and still completes Done.
                throw;
            }
        }
    }

    /// <summary>
    /// Records the parts of <paramref name="chunk"/> that were not sent before and returns them as
    /// pieces of their own; nothing when most of it was already sent.
    /// </summary>
    private List<(SpeechChunk Piece, Span Span)> Claim(SpeechChunk chunk)
    {
        lock (_lock)
        {
            var startMs = chunk.StartMs;
            var endMs = chunk.EndMs;
            if (endMs <= startMs)
            {
                return [];
            }

            // No span longer than the longest recorded one can reach here from further back.
            var overlapping = new List<Span>();
            for (var scan = UpperBound(_sent, endMs - 1) - 1; scan >= 0; scan--)
            {
                var span = _sent[scan];
                // Spans are ordered by start, and none is longer than _longestSentMs. So once a
                // start lies that far before startMs, it and every earlier span end before
                // startMs.
                if (span.StartMs < startMs - _longestSentMs)
                {
                    break;
                }

                if (span.EndMs > startMs && span.StartMs < endMs)
                {
                    overlapping.Add(span);
                }
            }

            if (overlapping.Count == 0)
            {
                // Nothing overlaps: the chunk goes whole, without slicing or a speech check.
                return [(chunk, Record(startMs, endMs))];
            }

            // The backward scan found these latest first, but the gap walk needs them in start
            // order.
            overlapping.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));

            // The gaps between the spans already sent, and how much is covered.
            List<(long, long)> pieces = [];
            var sent = 0L;
            var next = startMs;
            foreach (var span in overlapping)
            {
                // Clamping to next stops overlapping spans from being counted twice. For a 0–5000
                // piece with spans 1000–2000 and 1500–3000, the gaps are (0,1000) and (3000,5000)
                // and sent is 2000.
                var from = Math.Max(span.StartMs, next);
                var to = Math.Min(span.EndMs, endMs);
                if (from > next)
                {
                    pieces.Add((next, from));
                }

                if (to > from)
                {
                    sent += to - from;
                }

                next = Math.Max(next, to);
            }

            if (endMs > next)
            {
                pieces.Add((next, endMs));
            }

            // Integer form of "at least 90% already sent". For a 0–4000 ms piece with 3700 ms
            // covered, 370_000 >= 360_000, so the whole piece is skipped, gaps included.
            if (sent * 100 >= (endMs - startMs) * CoveredPercent)
            {
                return [];
            }

            List<(SpeechChunk, Span)> claimed = new(pieces.Count);
            foreach (var (from, to) in pieces)
            {
                // Short gaps are not recorded, so a later overlapping chunk may still claim them.
                if (to - from < MinPieceMs)
                {
                    continue;
                }

                var piece = Slice(chunk, from, to);

                // A piece with nothing heard in it is not worth asking.
                if (!SpeechChunker.HasSpeech(piece.Samples))
                {
                    continue;
                }

                claimed.Add((piece, Record(from, to)));
            }

            return claimed;
        }
    }

    /// <summary>Puts this span in among those already sent, in order of start.</summary>
    private Span Record(long startMs, long endMs)
    {
        // Callers must hold _lock, as Claim does.
        var span = new Span(startMs, endMs);
        // Inserting at the upper bound keeps spans with the same start in arrival order.
        _sent.Insert(UpperBound(_sent, startMs), span);
        // Never lowered by Release, which only makes later scans go back further than needed.
        _longestSentMs = Math.Max(_longestSentMs, endMs - startMs);
        return span;
    }

    /// <summary>Gives a span back when its words were not actually written, so it can be sent again.</summary>
    private void Release(Span span)
    {
        lock (_lock)
        {
            // Matched by reference, so only this exact span is removed, not one with the same
            // times.
            var at = _sent.IndexOf(span);
            if (at >= 0)
            {
                _sent.RemoveAt(at);
            }
        }
    }

    /// <summary>The samples a 16 kHz chunk has between two times of the film.</summary>
    private static SpeechChunk Slice(SpeechChunk chunk, long startMs, long endMs)
    {
        // Film milliseconds become a sample index at 16 samples per millisecond, clamped to the
        // chunk. For a chunk starting at 2_000_000 µs, 2500 ms gives (2_500_000 - 2_000_000) *
        // 16_000 / 1_000_000 = 8000. Multiplying before dividing keeps sub-millisecond offsets.
        long SampleAt(long ms) => Math.Clamp((ms * 1000 - chunk.StartUs) * SpeechChunker.SampleRate / 1_000_000, 0, chunk.Samples.Length);

        var from = (int)SampleAt(startMs);
        var to = (int)SampleAt(endMs);
        return new SpeechChunk(
            Math.Max(chunk.StartUs, startMs * 1000),
            Math.Min(chunk.EndUs, endMs * 1000),
            chunk.Samples[from..to]);
    }

    private async Task OneStepAsync(SpeechChunk chunk, ISpeechTranslator translator, StrongBox<bool> added, CancellationToken ct)
    {
        var recent = PreviousOf(chunk.StartMs).Select(h => h.Text).ToList();
        var translated = await translator.TranslateAsync(Wav.Of(chunk.Samples, SpeechChunker.SampleRate), recent, _target, ct).ConfigureAwait(false);

        // A non-speech result is not an error, so the span stays recorded and this sound is not
        // sent again.
        if (!IsSpeech(translated))
        {
            return;
        }

        // One step gives no source text, so the translation also serves as the original for
        // context.
        added.Value |= Add(chunk.StartMs, chunk.EndMs, original: translated, text: translated);
    }

    /// <summary>Two steps: first what was said, in its own language and with its own times, then its
    /// translation - skipped when the speech is already in the target language.</summary>
    private async Task TwoStepAsync(
        SpeechChunk chunk,
        ISpeechRecognizer recognizer,
        ISubtitleTranslator translator,
        StrongBox<bool> added,
        CancellationToken ct)
    {
        var startMs = chunk.StartMs;
        var endMs = chunk.EndMs;

        var wav = Wav.Of(chunk.Samples, SpeechChunker.SampleRate);
        var transcript = await recognizer.TranscribeAsync(wav, language: null, ct).ConfigureAwait(false);

        // Segment times are relative to the piece. A segment at 1_200–3_500 in a piece starting at
        // 40_000 becomes 41_200–43_500, with the end capped at the piece end.
        Line[] lines = transcript.Segments.Count > 0
            ? transcript.Segments.Select(s => new Line(
                startMs + s.StartMs,
                Math.Min(startMs + s.EndMs, endMs),
                s.Text)).ToArray()
            // Without segments the words are put down as one line for the whole piece.
            : [new Line(startMs, endMs, transcript.Text)];
        lines = lines.Where(l => IsSpeech(l.Text)).ToArray();

        if (lines.Length == 0)
        {
            return;
        }

        // Compares with the lowercased primary subtag of the target, so "en-US" gives "en". The
        // match is exact and case-sensitive, and a null language always translates.
        var sameLanguage = transcript.Language is not null
            && transcript.Language == _target.Split('-')[0].ToLowerInvariant();

        foreach (var line in lines)
        {
            string? written;
            if (sameLanguage)
            {
                written = line.Text;
            }
            else
            {
                var prior = PreviousOf(line.StartMs).Select(h => new PriorLine(h.Original, h.Text)).ToList();
                written = await translator.TranslateAsync(line.Text, prior, _target, ct).ConfigureAwait(false);
            }

            if (!string.IsNullOrWhiteSpace(written))
            {
                added.Value |= Add(line.StartMs, line.EndMs, original: line.Text, text: written);
            }
        }
    }

    /// <summary>The last few lines heard before this time - sent along as context.</summary>
    private List<Heard> PreviousOf(long startMs)
    {
        lock (_lock)
        {
            // Lower bound, so lines starting at the same time as this one are not used as its own
            // context.
            var from = LowerBound(_originals, startMs);
            // Takes up to ContextLines entries just before from. For from = 5 that is indices
            // 2..4, and for from = 1 only index 0. For from = 0 it takes nothing.
            return _originals.GetRange(Math.Max(0, from - ContextLines), from - Math.Max(0, from - ContextLines));
        }
    }

    /// <summary>
    /// The index of the first line that starts at or after <paramref name="timeMs"/>.
    /// </summary>
    private static int LowerBound(List<Heard> lines, long timeMs)
    {
        var low = 0;
        var high = lines.Count;
        while (low < high)
        {
            // Unsigned shift keeps the midpoint correct even if low + high overflows int.
            var mid = (low + high) >>> 1;
            if (lines[mid].StartMs < timeMs)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    /// <summary>
    /// The first index whose start is after timeMs. Inserting there keeps equal starts in arrival
    /// order.
    /// </summary>
    private static int UpperBound(List<Heard> lines, long timeMs)
    {
        var low = 0;
        var high = lines.Count;
        while (low < high)
        {
            var mid = (low + high) >>> 1;
            if (lines[mid].StartMs <= timeMs)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    private static int UpperBound(List<Span> spans, long timeMs)
    {
        var low = 0;
        var high = spans.Count;
        while (low < high)
        {
            var mid = (low + high) >>> 1;
            if (spans[mid].StartMs <= timeMs)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    private static int UpperBound(IReadOnlyList<SubtitleCue> cues, long timeMs)
    {
        var low = 0;
        var high = cues.Count;
        while (low < high)
        {
            var mid = (low + high) >>> 1;
            if (cues[mid].StartMs <= timeMs)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    private bool Add(long startMs, long endMs, string original, string text)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        SubtitleCue cue;
        lock (_lock)
        {
            // Short lines are stretched to MinShowMs: a line from 10_000 to 10_400 stays until
            // 11_500.
            cue = new SubtitleCue(startMs, Math.Max(endMs, startMs + MinShowMs), text);

            // A line with the same start and end is already there: nothing to add.
            for (var i = UpperBound(_translated, startMs) - 1; i >= 0 && _translated[i].StartMs == startMs; i--)
            {
                if (_translated[i].EndMs == cue.EndMs)
                {
                    return true;
                }
            }

            var heard = new Heard(startMs, original, text);

            // Put in order of start, so later requests get the lines before them as context.
            _originals.Insert(UpperBound(_originals, startMs), heard);
            var from = UpperBound(_translated, startMs);
            _translated.Insert(from, cue);
            // CuesAt reads this without the lock, so it is published atomically. It only ever
            // grows.
            Interlocked.Exchange(ref _longestTranslatedMs, Math.Max(_longestTranslatedMs, cue.EndMs - cue.StartMs));
            // Raised inside the lock after the insert, so Snapshot never sees the new version with
            // the old list.
            Interlocked.Increment(ref _version);
        }

        // Raised outside the lock, so a slow handler does not hold up other workers or readers.
        CueReady?.Invoke(cue);
        return true;
    }

    /// <summary>
    /// Reports a problem, at most once per <see cref="ProblemInterval"/>.
    /// </summary>
    private void Report(Exception error)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        lock (_lock)
        {
            // Read and updated in one lock, so two workers failing together report only once.
            var now = _time.GetTimestamp();
            if (_lastProblemAt is { } at && _time.GetElapsedTime(at, now) < ProblemInterval)
            {
                return;
            }

            _lastProblemAt = now;
        }

        Failed?.Invoke(LiveSubtitleError.Classify(error));
    }

    /// <summary>Whether a line holds words that were said, rather than nothing or only a sound
    /// description.</summary>
    internal static bool IsSpeech(string text)
        => !string.IsNullOrWhiteSpace(text) && !NotSpeech.IsMatch(text);

    /// <summary>
    /// Any mode other than OneStep uses two steps.
    /// </summary>
    private static Pipeline PipelineOf(LiveSubtitleSettings settings, AiClientFactory clients)
        => settings.Mode switch
        {
            LiveSubtitleMode.OneStep => new OneStep(clients.SpeechTranslator(settings)),
            _ => new TwoStep(clients.Speech(settings), clients.Translator(settings)),
        };

    /// <summary>A null or blank target language cannot be translated into.</summary>
    private static string Required(string targetLanguage) => string.IsNullOrWhiteSpace(targetLanguage)
        ? throw new ArgumentException("옮길 언어를 정해야 한다(BCP 47).", nameof(targetLanguage))
        : targetLanguage;
}
