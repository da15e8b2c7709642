namespace OSViewer.Ai;

/// <summary>
/// Cuts a decoded audio stream into speech chunks: the cuts are where the talking pauses, and
/// they are found from the sound level alone – so they hold for every language. A chunk that runs
/// too long is cut where it is quietest. Chunks are what the application transcribes one by one.
///
/// <para>Samples arrive as runs stamped with their start time; within a run the time is derived
/// from the sample count, and a jump in time starts a fresh chunk.</para>
/// </summary>
public sealed class SpeechChunker
{
    /// <summary>The sample rate every frame is delivered at.</summary>
    public const int SampleRate = 16000;
    private const int FrameMs = 20;
    /// <summary>
    /// 320 samples per frame.
    /// </summary>
    private const int FrameSamples = SampleRate * FrameMs / 1000;
    // Audio from before the first voiced frame prepended at each chunk beginning, so a clipped
    // start (mid-word) still reaches the service transcribing it.
    private const int PrerollSamples = SampleRate * 200 / 1000;
    // Pause kept at the chunk end so a final sound is not truncated.
    private const int TailSamples = SampleRate * 160 / 1000;
    private const int PauseMs = 350;
    /// <summary>
    /// Longest chunk; a longer one is cut where it is quietest. Kept low on purpose: transcription
    /// is interactive, so the first result has to come back while most of the file is still
    /// untranscribed.
    /// </summary>
    public const int MaxMs = 7000;
    // Search this far back from the overlong point for a quiet frame to split at.
    private const int SplitSearchMs = 1500;
    /// <summary>
    /// 75 frames.
    /// </summary>
    private const int SplitSearchFrames = SplitSearchMs / FrameMs;
    /// <summary>
    /// A chunk with fewer than 5 voiced frames (100 ms) is dropped, not emitted.
    /// </summary>
    private const int MinSpeechFrames = 5;
    // A discontinuity this large (decoding jumped) starts a fresh chunk.
    private const long GapUs = 200_000;
    // A frame counts as speech when it is above an absolute floor and not far below the recent
    // peak level. The peak is recent rather than lifetime, so one loud passage does not make every
    // quieter one read as silence.
    private const double AbsoluteMinDb = -48;
    private const double PauseBelowRecentDb = 15;
    private const double RecentDecay = 0.03;

    private readonly Action<SpeechChunk> onChunk;
    /// <summary>
    /// Starts with room for twice MaxMs (224000 samples); Append grows it when needed.
    /// </summary>
    private short[] segment = new short[SampleRate * MaxMs / 1000 * 2];
    private int segmentSize;
    private long segmentStartUs = -1;
    private int speechFrames;
    private int silentFrames;
    private readonly short[] preroll = new short[PrerollSamples];
    private int prerollSize;
    private readonly short[] frame = new short[FrameSamples];
    private int frameSize;
    private long frameStartUs = -1;
    /// <summary>
    /// -1 means no run has been pushed since the last reset, so the gap check is skipped.
    /// </summary>
    private long expectedUs = -1;
    private double recentDb = -120;

    public SpeechChunker(Action<SpeechChunk> onChunk)
    {
        this.onChunk = onChunk;
    }

    private static long UsOf(long samples) => samples * 1_000_000 / SampleRate;

    /// <summary>Pushes a run of consecutive samples, starting at <paramref name="timeUs"/> microseconds.</summary>
    public void Push(long timeUs, ReadOnlySpan<short> samples)
    {
        // A jump in either direction, such as a seek backwards, ends the current chunk before any
        // of the new samples are used.
        if (expectedUs >= 0 && Math.Abs(timeUs - expectedUs) > GapUs) Flush();

        for (var i = 0; i < samples.Length; i++)
        {
            // A frame that spans two runs keeps the start time of the run it began in.
            if (frameSize == 0) frameStartUs = timeUs + UsOf(i);
            frame[frameSize++] = samples[i];
            if (frameSize == FrameSamples) { OnFrame(); frameSize = 0; }
        }
        expectedUs = timeUs + UsOf(samples.Length);
    }

    /// <summary>Ends the current chunk; safe at any time, e.g. when the media ends.</summary>
    public void Flush()
    {
        Emit(segmentSize);
        Reset();
    }

    /// <summary>Drops all state without emitting.</summary>
    public void Reset()
    {
        segmentSize = 0;
        segmentStartUs = -1;
        speechFrames = 0;
        silentFrames = 0;
        prerollSize = 0;
        frameSize = 0;
        expectedUs = -1;
    }

    private void OnFrame()
    {
        var db = LevelDb(frame);
        // The peak rises at once and falls 3% of the gap per frame. For example, a recent peak of
        // -20 dB and a -60 dB frame give -21.2 dB.
        recentDb = db > recentDb ? db : recentDb + (db - recentDb) * RecentDecay;
        // A frame is voiced only when both tests pass: above -48 dBFS, and within 15 dB of the
        // recent peak.
        var voiced = db > AbsoluteMinDb && db > recentDb - PauseBelowRecentDb;

        if (segmentStartUs < 0)
        {
            if (voiced)
            {
                // The start is moved back by the preroll, which is at most 200 ms.
                segmentStartUs = frameStartUs - UsOf(prerollSize);
                Append(preroll, prerollSize);
                Append(frame, FrameSamples);
                speechFrames = 1;
                silentFrames = 0;
            }
            else KeepPreroll();
            return;
        }

        Append(frame, FrameSamples);
        if (voiced) { speechFrames++; silentFrames = 0; }
        else silentFrames++;

        var lengthMs = segmentSize * 1000L / SampleRate;
        // 18 silent frames (360 ms) end the chunk; 17 frames (340 ms) fall short.
        if (silentFrames * FrameMs >= PauseMs)
        {
            // Keep a little of the pause as the chunk's tail; the next one prepends its own preroll.
            var tail = Math.Max(silentFrames * FrameSamples - TailSamples, 0);
            Emit(segmentSize - tail);
            segmentSize = 0;
            segmentStartUs = -1;
            // Preroll starts empty, so the next chunk gets only audio heard after this cut.
            prerollSize = 0;
        }
        else if (lengthMs >= MaxMs)
        {
            SplitAtQuietest();
        }
    }

    /// <summary>A chunk has run past <see cref="MaxMs"/> without a pause: cut it where it is quietest.</summary>
    private void SplitAtQuietest()
    {
        var frames = segmentSize / FrameSamples;
        var bestFrame = frames;
        var best = double.MaxValue;
        // The search starts at frame 1 or later, so the cut never lands at 0. At 350 frames it
        // looks at frames 275 to 349.
        for (var i = Math.Max(frames - SplitSearchFrames, 1); i < frames; i++)
        {
            var db = LevelDb(segment.AsSpan(i * FrameSamples, FrameSamples));
            if (db < best) { best = db; bestFrame = i; }
        }
        var splitFrame = bestFrame * FrameSamples;

        Emit(splitFrame);

        // The rest becomes the start of the next chunk; its start time moves along with it.
        var remaining = segmentSize - splitFrame;
        Array.Copy(segment, splitFrame, segment, 0, remaining);
        segmentStartUs += UsOf(splitFrame);
        segmentSize = remaining;
        // All remaining frames count as speech, so the remainder passes the MinSpeechFrames check
        // later.
        speechFrames = remaining / FrameSamples;
    }

    private void Emit(int size)
    {
        // A chunk that fails any of these tests is dropped, but the counters below are reset
        // either way.
        if (segmentStartUs >= 0 && speechFrames >= MinSpeechFrames && size > 0)
            onChunk(new SpeechChunk(segmentStartUs, segmentStartUs + UsOf(size),
                segment.AsSpan(0, size).ToArray()));
        speechFrames = 0;
        silentFrames = 0;
    }

    private void Append(short[] source, int length)
    {
        if (segmentSize + length > segment.Length)
            Array.Resize(ref segment, Math.Max(segment.Length * 2, segmentSize + length));
        Array.Copy(source, 0, segment, segmentSize, length);
        segmentSize += length;
    }

    /// <summary>Remembers the most recent audio as preroll while not inside a chunk.</summary>
    private void KeepPreroll()
    {
        // Keeps the last 2880 samples and adds the new frame, capping the preroll at 3200 samples.
        var kept = Math.Min(PrerollSamples - FrameSamples, prerollSize);
        Array.Copy(preroll, prerollSize - kept, preroll, 0, kept);
        Array.Copy(frame, 0, preroll, kept, FrameSamples);
        prerollSize = kept + FrameSamples;
    }

    /// <summary>Whether a run of samples holds enough frames above the absolute floor to count as speech.</summary>
    public static bool HasSpeech(ReadOnlySpan<short> samples)
    {
        var voiced = 0;
        // A trailing partial frame is ignored, and the voiced frames need not be consecutive.
        for (var start = 0; start + FrameSamples <= samples.Length; start += FrameSamples)
        {
            if (LevelDb(samples.Slice(start, FrameSamples)) > AbsoluteMinDb && ++voiced >= MinSpeechFrames)
                return true;
        }
        return false;
    }

    /// <summary>Level of a run of samples in decibels relative to full scale.</summary>
    public static double LevelDb(ReadOnlySpan<short> samples)
    {
        if (samples.IsEmpty) return -120;
        double sum = 0;
        foreach (var sample in samples) sum += (double)sample * sample;
        // Normalised to full scale: an RMS of 0.01 gives -40 dB. Digital silence gives -120.
        var rms = Math.Sqrt(sum / samples.Length) / 32767;
        return rms <= 1e-9 ? -120 : 20 * Math.Log10(rms);
    }
}
