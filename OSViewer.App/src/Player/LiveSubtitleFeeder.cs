using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using OSViewer.Ai;
using OSViewer.App.Mpv;
using OSViewer.App.Services;
using OSViewer.Core.Domain;

namespace OSViewer.App.Player;

/// <summary>Feeds a live media URL through mpv into the AI session and subtitles.</summary>
public sealed class LiveSubtitleFeeder : IAsyncDisposable
{
    private const int SampleRate = 16000;
    /// <summary>
    /// One fixed overlay id, so each update replaces the previous caption and "none" clears it.
    /// </summary>
    private const int OsdId = 47;
    /// <summary>
    /// Playback more than 5 s past the fed end counts as behind.
    /// </summary>
    private const long BehindMs = 5000;
    /// <summary>
    /// Fed audio within 3 s of the known duration counts as reaching the end.
    /// </summary>
    private const long EndToleranceMs = 3000;
    private static readonly TimeSpan CatchUpGap = TimeSpan.FromSeconds(10);
    // Catch-up attempts back off exponentially to keep the dials bounded.
    private static readonly TimeSpan MaxCatchUpGap = TimeSpan.FromMinutes(2);
    // Close to the live edge the source's segment cadence can re-open the gap by itself, so
    // the escape-hatch attempt counter is not cleared until transcription is comfortably ahead.
    private const long ComfortablyAheadMs = 30000;
    // mpv's osd-overlay is sized in script units and stretched onto the real window (`res_y`).
    // Styling is relative to window HEIGHT; the width is only derived so mpv assigns the same
    // script height.
    private const double MpvSubFontSize = 38;

    private readonly CancellationTokenSource _closing = new();
    private readonly SemaphoreSlim _ops = new(1, 1);
    private readonly Lock _gate = new();
    private readonly MpvPlayer _player;
    private readonly Action<string> _log;
    private readonly Action<Task> _trackBackground;
    private readonly LiveSubtitleSession _session;
    private readonly string _url;
    private readonly Action<LiveSubtitleError> _onError;
    private readonly Action<LiveSubtitleError> _onSessionFailed;
    private Extractor? _extractor;
    private int _generation;
    private long? _requestedStartMs;
    private long _fedFromMs;
    private long _fedUntilMs;
    private bool _gotData;
    private bool _ended;
    private long _restartedAt;
    private int _catchUps;
    private long _playbackMs;
    private int _audioFailureReported;
    private string _shownText = "";
    private AppSettings? _shownStyle;
    private int _shownResX;
    private int _shownMargin;
    /// <summary>
    /// The size is kept as raw bits so it can be published and read without the gate. It defaults
    /// to 1280x720 until mpv reports a size.
    /// </summary>
    private long _osdWidthBits = BitConverter.DoubleToInt64Bits(1280);
    private long _osdHeightBits = BitConverter.DoubleToInt64Bits(720);

    public LiveSubtitleFeeder(MpvPlayer player, HttpClient http, LiveSubtitleSettings settings,
        string url, Action<LiveSubtitleError> onError, Action<string> log,
        Action<Task> trackBackground)
    {
        _player = player;
        _log = log;
        _trackBackground = trackBackground;
        _url = url;
        _onError = onError;
        _session = new LiveSubtitleSession(settings, TargetLanguage(settings), http);
        // Session failures during teardown are dropped.
        _onSessionFailed = e =>
        {
            if (!_closing.IsCancellationRequested) onError(e);
        };
        _session.Failed += _onSessionFailed;
        // Seeds the size from current values; the handler below only overwrites it when a double
        // arrives.
        if (player.GetDouble("osd-width") is { } width) Volatile.Write(ref _osdWidthBits, BitConverter.DoubleToInt64Bits(width));
        if (player.GetDouble("osd-height") is { } height) Volatile.Write(ref _osdHeightBits, BitConverter.DoubleToInt64Bits(height));
        player.PropertyChanged += OnPlayerProperty;
    }

    private void OnPlayerProperty(string name, object? value)
    {
        // Non-double values are ignored and the last known size is kept.
        if (value is not double d) return;
        if (name == "osd-width") Volatile.Write(ref _osdWidthBits, BitConverter.DoubleToInt64Bits(d));
        else if (name == "osd-height") Volatile.Write(ref _osdHeightBits, BitConverter.DoubleToInt64Bits(d));
    }

    // The same precedence and fallbacks the VOD pipeline uses, so the two can never disagree.
    private static string TargetLanguage(LiveSubtitleSettings settings)
        => settings.EffectiveTargetLanguage(Loc.SystemCulture);

    public void Start(long positionMs)
    {
        // An explicit start clears the backoff, so the next fall-behind restarts without waiting.
        using (_gate.EnterScope()) _catchUps = 0;
        RequestRestart(positionMs);
    }

    public void Tick(long positionMs, long delayMs, AppSettings style, double liftFraction)
    {
        Volatile.Write(ref _playbackMs, positionMs);
        _session.UpdatePlaybackPosition(positionMs);
        // Catch-up is checked before rendering, but cues fed by a restart appear only on later
        // ticks.
        if (FellBehind(positionMs)) RequestRestart(positionMs);
        // Cues are looked up delayMs behind playback.
        Render(positionMs - delayMs, style, liftFraction);
    }

    /// <summary>Under live latency transcription can fall behind for good; a restart from the
    /// current position repairs the gap, with attempts spaced further apart each time.</summary>
    private bool FellBehind(long positionMs)
    {
        using var _ = _gate.EnterScope();
        // Not checked while a restart is pending, before this generation has delivered data, or
        // after the end.
        if (_requestedStartMs is not null || !_gotData || _ended) return false;
        if (positionMs <= _fedUntilMs + BehindMs) return false;
        if (_catchUps > 0)
        {
            // The gap doubles with each attempt and is capped at two minutes: attempts 1 to 4 wait
            // 10, 20, 40 and 80 s, and later ones wait 120 s. The shift is capped at 8 so the tick
            // count cannot overflow.
            var gap = TimeSpan.FromTicks(Math.Min(MaxCatchUpGap.Ticks, CatchUpGap.Ticks << Math.Min(_catchUps - 1, 8)));
            if (Environment.TickCount64 - _restartedAt < (long)gap.TotalMilliseconds) return false;
        }
        _catchUps++;
        return true;
    }

    public void OnSeek(long positionMs)
    {
        Volatile.Write(ref _playbackMs, positionMs);
        _session.UpdatePlaybackPosition(positionMs);
        bool refeed;
        using (_gate.EnterScope())
        {
            // A seek is refed only if it lands more than 1 s before the fed range or more than
            // BehindMs past its end. With 60000 to 90000 fed, a seek to 58500 or 95001 restarts,
            // while a seek to 94000 keeps the current feed.
            refeed = positionMs < _fedFromMs - 1000 || positionMs > _fedUntilMs + BehindMs;
            if (refeed) _catchUps = 0;
        }
        if (refeed) RequestRestart(positionMs);
    }

    private void RequestRestart(long positionMs)
    {
        // A restart requested during teardown would start a fresh helper mpv that nothing owns.
        if (_closing.IsCancellationRequested) return;
        using (_gate.EnterScope())
        {
            _generation++;
            // Repeated requests collapse: ApplyRequestAsync only takes the latest start, and later
            // queued tasks find null and return.
            _requestedStartMs = positionMs;
            _fedFromMs = positionMs;
            _fedUntilMs = positionMs;
            _gotData = false;
            _ended = false;
            _restartedAt = Environment.TickCount64;
            _session.Reset(positionMs);
        }
        _trackBackground(Task.Run(ApplyRequestAsync));
    }

    private async Task ApplyRequestAsync()
    {
        try
        {
            // If closing cancels the wait, the semaphore was never acquired, so the method returns
            // without releasing it.
            await _ops.WaitAsync(_closing.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            long startMs;
            int generation;
            lock (_gate)
            {
                // Null means an earlier queued task already consumed the latest request.
                if (_requestedStartMs is not { } requested) return;
                startMs = requested;
                generation = _generation;
                _requestedStartMs = null;
            }

            // The old helper is stopped first, so a feeder runs at most one helper at a time.
            StopExtractor();
            // DisposeAsync may have cancelled while the old helper was being stopped.
            if (_closing.IsCancellationRequested) return;

            try
            {
                _extractor = StartExtractor(startMs, generation);
            }
            catch (Exception e)
            {
                _log($"live audio: {e}");
                if (!_closing.IsCancellationRequested) _onError(LiveSubtitleError.Classify(e));
            }
        }
        finally
        {
            _ops.Release();
        }
    }

    private Extractor StartExtractor(long positionMs, int generation)
    {
        // A fresh pipe name per start keeps a lingering old helper from writing into the new pipe.
        string pipeName = "osviewer-pcm-" + Guid.NewGuid().ToString("N");
        // CurrentUserOnly keeps other accounts from connecting to the pipe.
        var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
            inBufferSize: 64 * 1024, outBufferSize: 64 * 1024);
        MpvPlayer? helper = null;
        CancellationTokenSource? stop = null;
        try
        {
            // Follows the main player's audio track. A null, "no" or "auto" track falls back to
            // automatic selection.
            string? aid = _player.GetString("aid");
            var options = new Dictionary<string, string>(MpvDefaults.Hardening)
            {
                ["vid"] = "no",
                ["sid"] = "no",
                ["aid"] = aid is null or "no" or "auto" ? "auto" : aid,
                ["ao"] = "pcm",
                ["ao-pcm-file"] = @"\\.\pipe\" + pipeName,
                ["ao-pcm-waveheader"] = "no",
                ["audio-format"] = "s16",
                ["audio-samplerate"] = SampleRate.ToString(CultureInfo.InvariantCulture),
                ["audio-channels"] = "mono",
                ["untimed"] = "yes",
                ["hr-seek"] = "yes",
                ["start"] = (positionMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture),
                ["volume"] = "100",
                ["audio-normalize-downmix"] = "yes",
                ["idle"] = "no",
                ["cache"] = "yes",
                ["demuxer-max-bytes"] = "8MiB",
                ["demuxer-readahead-secs"] = "5",
                ["sub-auto"] = "no",
                ["cover-art-auto"] = "no",
                ["audio-file-auto"] = "no",
            };
            helper = new MpvPlayer(options, logLevel: "error", log: _log);
            helper.Log += (prefix, level, text) => _log($"live mpv[{prefix}] {level}: {text}");
            // Linked to closing, so disposal also stops this read loop.
            stop = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
            var stopToken = stop.Token;
            // The reader starts before loadfile, and its 30 s connect timeout counts from here.
            _ = Task.Run(() => ReadLoop(pipe, positionMs, generation, stopToken));
            helper.CommandAsync("loadfile", _url, "replace");
            return new Extractor(helper, pipe, stop);
        }
        catch
        {
            // StopExtractor needs the stop source; a failed start has no extractor yet.
            stop?.Cancel();
            stop?.Dispose();
            pipe.Dispose();
            // Disposing the helper may block, so it runs in the background like in StopExtractor.
            if (helper is not null) _trackBackground(Task.Run(helper.Dispose));
            throw;
        }
    }

    private async Task ReadLoop(NamedPipeServerStream pipe, long startMs, int generation, CancellationToken ct)
    {
        long samples = 0;
        try
        {
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connect.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    await pipe.WaitForConnectionAsync(connect.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    _log("live audio: helper did not start");
                    // The helper never connected, so "0 samples until the end" below would
                    // otherwise read as a clean end of media.
                    OnAudioFailed(startMs, generation);
                    return;
                }
            }

            // 3200 bytes are 1600 two-byte samples, which is 100 ms at 16 kHz.
            var buffer = new byte[3200]; // 100 ms of 16 kHz s16 mono
            int pending = 0;
            while (!ct.IsCancellationRequested)
            {
                long ahead;
                lock (_gate) ahead = _fedUntilMs;
                if (ahead - Volatile.Read(ref _playbackMs) > _session.WantedAheadMs)
                {
                    // The channel is bounded and speech recognition is slower than playback, so
                    // an uninterrupted pipe would fill it within a second of a live start and
                    // every later chunk would be refused.
                    await Task.Delay(200, ct);
                    continue;
                }
                int read = await pipe.ReadAsync(buffer.AsMemory(pending), ct);
                if (read <= 0) break;
                pending += read;
                // For example, pending 3199 gives aligned 3198, and the odd byte is carried into
                // the next read.
                int aligned = pending & ~1; // s16 samples are two bytes
                if (aligned == 0) continue;

                lock (_gate)
                {
                    // A loop from an older generation returns here without feeding. RequestRestart
                    // bumps the generation and resets the session under the same gate, so stale
                    // audio can never land after a reset.
                    if (generation != _generation || ct.IsCancellationRequested) return;
                    // For example, startMs 90000 with 16000 samples already fed gives a chunk
                    // start of 91000 ms.
                    long chunkStart = startMs + samples * 1000 / SampleRate;
                    // Reinterprets the bytes in place as 16-bit samples. aligned keeps the length
                    // even.
                    var pcm = MemoryMarshal.Cast<byte, short>(buffer.AsSpan(0, aligned));
                    _session.Feed(chunkStart, pcm);
                    samples += pcm.Length;
                    // Never ahead of what was actually fed, so a playback position in the gap
                    // is seen as behind and repaired.
                    _fedUntilMs = startMs + samples * 1000 / SampleRate;
                    _gotData = true;
                    // Comfortably ahead again, so the next fall-behind is retried without backoff.
                    if (_fedUntilMs - Volatile.Read(ref _playbackMs) >= ComfortablyAheadMs) _catchUps = 0;
                }
                // Moves the carried odd byte to index 0 so that the next read appends its partner
                // right after it.
                if (pending > aligned) buffer[0] = buffer[aligned];
                pending -= aligned;
            }

            double? knownEnd = _player.GetDouble("duration");
            // A clean end with no samples at all is treated as a failed helper, not as the end of
            // media.
            if (samples == 0)
            {
                _log("live audio: helper ended without audio");
                OnAudioFailed(startMs, generation);
                return;
            }
            lock (_gate)
            {
                if (generation != _generation || ct.IsCancellationRequested) return;
                _session.Flush();
                // For example, with a 600 s duration, fed 597500 >= 597000 counts as ended, which
                // stops catch-up restarts. An unknown duration always counts as ended.
                if (knownEnd is null or <= 0 || _fedUntilMs >= (long)(knownEnd.Value * 1000) - EndToleranceMs) _ended = true;
                else _log($"live audio: helper stopped early at {_fedUntilMs} ms of {(long)(knownEnd.Value * 1000)} ms");
            }
        }
        catch (OperationCanceledException) { /* restart or shutdown */ }
        catch (IOException)
        {
            // A read error with no samples is the same failure as the helper never starting,
            // and would otherwise read as a clean end of media.
            if (samples == 0 && !ct.IsCancellationRequested) OnAudioFailed(startMs, generation);
        }
        catch (Exception e) { _log($"live audio read: {e}"); }
    }

    private void OnAudioFailed(long startMs, int generation)
    {
        using (_gate.EnterScope())
        {
            if (generation != _generation || _closing.IsCancellationRequested) return;
            // Blocks later restarts anchored past the point that never delivered audio.
            _gotData = true;
            _fedUntilMs = startMs;
        }
        // The audio failure is reported at most once per feeder.
        if (Interlocked.Exchange(ref _audioFailureReported, 1) != 0 || _closing.IsCancellationRequested) return;
        _onError(LiveSubtitleError.Classify(new LiveAudioUnavailableException()));
    }

    private void StopExtractor()
    {
        // Only called while holding _ops, so access to _extractor is serialised.
        var old = _extractor;
        _extractor = null;
        if (old is null) return;
        // Cancelled before the pipe is disposed, so the read loop's IOException handler sees
        // cancellation and does not report an audio failure for a helper that was stopped on
        // purpose.
        old.Stop.Cancel();
        // Disposing the player joins mpv's core thread, which can take a long time; the helper
        // must not hold up the UI thread or the next start. Disposing the pipe releases any
        // helper still blocked writing. `old` is captured into the lambda: the field may
        // already refer to a newer extractor by the time this runs.
        _trackBackground(Task.Run(() =>
        {
            old.Pipe.Dispose();
            old.Mpv.Dispose();
            // The token source is disposed last, after the pipe and helper that its read loop was
            // watching.
            old.Stop.Dispose();
        }));
    }

    private void Render(long timeMs, AppSettings style, double liftFraction)
    {
        var cues = _session.CuesAt(timeMs, 2);
        string text = cues.Count switch
        {
            0 => "",
            1 => cues[0].Text,
            _ => string.Join("\n", cues.Select(c => c.Text)),
        };
        if (text.Length == 0)
        {
            // The overlay is cleared only once per transition to empty.
            if (_shownText.Length == 0) return;
            _shownText = "";
            _player.CommandAsync("osd-overlay", OsdId.ToString(CultureInfo.InvariantCulture), "none", "");
            return;
        }
        double width = BitConverter.Int64BitsToDouble(Volatile.Read(in _osdWidthBits));
        double height = BitConverter.Int64BitsToDouble(Volatile.Read(in _osdHeightBits));
        // Derives the script width that keeps the script height at 720. 1920x1080 gives 1280 and
        // 2560x1080 gives 1707. Until a size is known, 1280 is used.
        int resX = height > 0 && width > 0 ? (int)Math.Round(720.0 * width / height) : 1280;
        int marginY = SubtitleManager.MarginY(style, liftFraction);
        // The style is compared by reference, so any new settings object forces a redraw even when
        // its values are equal.
        if (text == _shownText && ReferenceEquals(style, _shownStyle) && resX == _shownResX && marginY == _shownMargin) return;
        _shownText = text;
        _shownStyle = style; _shownResX = resX; _shownMargin = marginY;
        // The arguments are the overlay id, format, data, res_x, res_y 720, z 0, not hidden, and
        // no bounds computation.
        _player.CommandAsync("osd-overlay", OsdId.ToString(CultureInfo.InvariantCulture), "ass-events",
            ToAss(text, style, resX, marginY), resX.ToString(CultureInfo.InvariantCulture), "720", "0", "no", "no");
    }

    /// <summary>An .ass dialogue body; cue text may carry its own tags, so braces are neutralised.</summary>
    internal static string ToAss(string text, AppSettings s, int resX, int marginY)
    {
        // Font size is a fraction of the window height the overlay is stretched onto.
        double size = MpvSubFontSize * s.SubtitleScale;
        uint c = s.SubtitleColor;
        // ASS colours are &HBBGGRR&, so the byte order is reversed: 0x112233 becomes &H332211&.
        string colour = $"&H{(c & 0xFF):X2}{(c >> 8 & 0xFF):X2}{(c >> 16 & 0xFF):X2}&";
        // MarginV measures from the top of the frame with {\an8}, from the bottom with {\an2}.
        int numpad = s.SubtitlePosition == SubtitlePosition.Top ? 8 : 2;
        string outline = s.SubtitleBackground ? @"\bord6\shad0\3c&H000000&\3a&H66&" : $@"\bord{s.SubtitleBorder.ToString("0.#", CultureInfo.InvariantCulture)}\shad1\3c&H000000&";
        // The setting is free text and is interpolated into the tag, where `\` starts a new
        // tag and `{`/`}` ends the tag run, so a hostile family name could inject override
        // tags into this line. Drop the override-syntax characters; any family name needs none.
        string font = string.IsNullOrWhiteSpace(s.SubtitleFont) ? "Malgun Gothic" : s.SubtitleFont;
        font = new string(font.Where(ch => ch is not ('\\' or '{' or '}')).ToArray());
        // Filtering can leave nothing, so the default font is used again.
        if (string.IsNullOrWhiteSpace(font)) font = "Malgun Gothic";
        // \pos places the line directly in 720-high script units. With resX 1280, marginY 40 and
        // bottom alignment this gives \pos(640,680).
        string tag = string.Create(CultureInfo.InvariantCulture, $@"{{\an{numpad}\fn{font}\fs{size.ToString("0.#", CultureInfo.InvariantCulture)}\b1\1c{colour}{outline}\pos({resX / 2},{(numpad == 2 ? 720 - marginY : marginY)})}}");
        // Cue text comes from audio analysis and can carry its own override tags; replacing
        // the braces with their CJK lookalikes keeps `{\pos(...)}` from relocating the line.
        var sb = new StringBuilder();
        foreach (char ch in text)
        {
            switch (ch)
            {
                // \r is dropped so CRLF becomes a single \N.
                case '\r': break;
                case '\n': sb.Append(@"\N"); break;
                case '{': sb.Append('（'); break;
                case '}': sb.Append('）'); break;
                // A backslash would let the text open its own tag blocks.
                case '\\': sb.Append('＼'); break;
                default: sb.Append(ch); break;
            }
        }
        return tag + sb;
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose finds closing already cancelled and does nothing.
        if (_closing.IsCancellationRequested) return;
        _player.CommandAsync("osd-overlay", OsdId.ToString(CultureInfo.InvariantCulture), "none", "");
        _player.PropertyChanged -= OnPlayerProperty;
        _session.Failed -= _onSessionFailed;
        // The generation is bumped before cancelling, so a running read loop stops feeding at its
        // next check.
        lock (_gate) _generation++;
        await _closing.CancelAsync().ConfigureAwait(false);
        // Waits for any in-flight start to finish so that the extractor it created is the one
        // stopped below.
        await _ops.WaitAsync().ConfigureAwait(false);
        try
        {
            StopExtractor();
        }
        finally
        {
            _ops.Release();
        }
        // The session is disposed only after the helpers have stopped feeding it.
        await _session.DisposeAsync().ConfigureAwait(false);
    }

    private sealed class Extractor(MpvPlayer mpv, NamedPipeServerStream pipe, CancellationTokenSource stop)
    {
        public MpvPlayer Mpv { get; } = mpv;
        public NamedPipeServerStream Pipe { get; } = pipe;
        public CancellationTokenSource Stop { get; } = stop;
    }
}

/// <summary>The helper ran but played nothing, so no session could be opened on it.</summary>
public sealed class LiveAudioUnavailableException() : Exception("The audio helper produced no audio.");
