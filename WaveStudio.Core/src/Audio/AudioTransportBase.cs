/*
 * Runs playback and recording on top of platform streams that subclasses open through OpenPlayback
 * and OpenCapture, and publishes playhead, peak levels and loudness readings as observable
 * properties. Play opens a stream and starts a 30 Hz UI ticker that reads the stream's elapsed
 * time to move the playhead and feed the loudness meter. Record opens capture off the UI thread,
 * can start overdub playback whose start timestamp opens the capture gate, and then ticks position
 * from captured frames until a limit or StopRecording ends the take. A generation Guid captured by
 * playback callbacks lets teardown make callbacks already posted to the dispatcher do nothing.
 * Playback and recording share the player, timer and level fields, which is why Stop leaves the
 * timer alone while recording.
 */
using System.Diagnostics;
using WaveStudio.Core.Metering;
using WaveStudio.Core.Navigation;
using WaveStudio.Core.Studio;

namespace WaveStudio.Core.Audio;

/// <summary>The session monitor clock (100 ns ticks) used to align a playhead with the callback that renders the matching audio.</summary>
public static class AudioClock
{
    /// <summary>The current high-resolution timestamp, in 100 ns ticks.</summary>
    public static long Now
        => Stopwatch.GetTimestamp() is var count
            && Stopwatch.Frequency is var rate
            ? count / rate * 10000000L + count % rate * 10000000L / rate
            : 0;
}

/// <summary>
/// Subclasses return streams that are not yet started; the base calls Start, owns and disposes
/// them, and marshals their finished and failed callbacks onto the dispatcher.
/// </summary>
public abstract class AudioTransportBase : ObservableObject, IAudioTransport
{
    private bool playing;
    private bool recording;
    private bool monitoring;
    private bool overdubbing;
    private double position;
    private float leftLevel;
    private float rightLevel;
    private double? momentaryLufs;
    private double? shortTermLufs;
    private double? phaseCorrelation;

    /// <summary>
    /// Token of the current playback; callbacks capture the value at creation and return early when
    /// it has changed.
    /// </summary>
    private Guid generation = Guid.NewGuid();
    private readonly LiveLoudnessMeter meter = new();
    private IPlaybackStream? player;
    private ICaptureStream? capture;
    private UiTicker? timer;
    /// <summary>
    /// First frame of the playing audio not yet fed to the loudness meter.
    /// </summary>
    private int meteredFrame;
    /// <summary>
    /// Counts metering ticks so LUFS and correlation are published only every third tick.
    /// </summary>
    private int meterTick;
    private int captureLimit;
    /// <summary>
    /// int.MaxValue means no planned stop frame; only captureLimit can end the take.
    /// </summary>
    private int captureStopFrame = int.MaxValue;
    /// <summary>
    /// Tail of the chain of takes; each new Record waits for it.
    /// </summary>
    private Task? lastRecord;

    protected IUiDispatcher Dispatcher { get; }
    public string InputDevice { get; set; } = "";
    public string OutputDevice { get; set; } = "";

    protected AudioTransportBase(IUiDispatcher dispatcher) => Dispatcher = dispatcher;

    protected abstract IPlaybackStream OpenPlayback(AudioData output, bool loop,
        string outputDevice, Action? finished, Action<Exception> failed);
    protected abstract ICaptureStream OpenCapture(CaptureRequest request, Action<Exception> failed);

    public bool Playing { get => playing; private set => Set(ref playing, value); }
    public bool Recording { get => recording; private set => Set(ref recording, value); }
    public double Position { get => position; private set => Set(ref position, value); }
    public float LeftLevel { get => leftLevel; private set => Set(ref leftLevel, value); }
    public float RightLevel { get => rightLevel; private set => Set(ref rightLevel, value); }
    public double? MomentaryLufs { get => momentaryLufs; private set => Set(ref momentaryLufs, value); }
    public double? ShortTermLufs { get => shortTermLufs; private set => Set(ref shortTermLufs, value); }
    public double? PhaseCorrelation { get => phaseCorrelation; private set => Set(ref phaseCorrelation, value); }
    public bool Monitoring { get => monitoring; private set => Set(ref monitoring, value); }
    public bool Overdubbing { get => overdubbing; private set => Set(ref overdubbing, value); }
    public double RecordingLatency { get; private set; }
    public event Action<AudioData>? RecordingFinished;
    public event Action<double>? PlaybackFinished;
    public event Action<Exception>? Failed;

    public void Play(AudioData audio, double start, bool loop, BeatGrid? clicks = null)
    {
        // Stop disposes any earlier stream and changes the generation before the new token is
        // taken.
        Stop();
        var token = Guid.NewGuid();
        generation = token;
        // Clicks go only into the rendered output; playhead, peaks and metering below read the
        // unclicked audio.
        var output = clicks is { } grid ? Metronome.AddClicks(audio, start, grid) : audio;
        // Looping playback never finishes on its own, so it gets no finished callback.
        Action? finished = loop ? null : () => Dispatcher.Post(() =>
        {
            if (generation != token) return;
            Stop();
            // Set after Stop so the reported end position is start plus duration, not whatever the
            // last tick showed.
            Position = start + audio.Duration;
            PlaybackFinished?.Invoke(Position);
        });
        var stream = OpenPlayback(output, loop, OutputDevice, finished, error => Dispatcher.Post(() =>
        {
            if (generation != token) return;
            Stop();
            Failed?.Invoke(error);
        }));
        // If Start throws, the stream is disposed and the exception propagates with player still
        // null and Playing false from Stop.
        try { stream.Start(); }
        catch { stream.Dispose(); throw; }
        player = stream;
        Position = start;
        Playing = true;
        ResetMeters();
        // Stop keeps the ticker while recording, so any ticker still running is replaced here by
        // the playback one.
        timer?.Dispose();
        timer = new UiTicker(Dispatcher, TimeSpan.FromSeconds(1.0 / 30), () => PlayTick(audio, start, loop));
    }

    private void PlayTick(AudioData audio, double start, bool loop)
    {
        // Ticks with no elapsed time from the stream leave the playhead and meters unchanged.
        if (!Playing || player?.Elapsed is not { } elapsed) return;
        var seconds = Math.Max(0, elapsed);
        // Looping wraps by the audio duration, for example 23.4 s elapsed over 10 s of audio shows
        // 3.4 s; one-shot playback holds at the end.
        var displayed = loop ? seconds % audio.Duration : Math.Min(seconds, audio.Duration);
        Position = start + displayed;
        // Frame is clamped to 0 through Count minus 1, so empty or finished audio still gives a
        // valid index.
        var frame = Math.Min(Math.Max(0, audio.Count - 1), (int)(displayed * AudioData.SampleRate));
        // Peaks cover the next 1600 frames from the playhead, cut short at the end of the audio.
        var end = Math.Min(audio.Count, frame + 1600);
        LeftLevel = Peak(audio.Left.AsSpan(frame, Math.Max(0, end - frame)));
        RightLevel = Peak(audio.Right.AsSpan(frame, Math.Max(0, end - frame)));
        FeedMeters(audio, frame);
    }

    /// <summary>
    /// Largest absolute sample; 0 for an empty span.
    /// </summary>
    private static float Peak(ReadOnlySpan<float> samples)
    {
        float result = 0;
        foreach (var sample in samples) result = Math.Max(result, Math.Abs(sample));
        return result;
    }

    private void ResetMeters()
    {
        meter.Reset();
        meteredFrame = 0;
        meterTick = 0;
        MomentaryLufs = null;
        ShortTermLufs = null;
        PhaseCorrelation = null;
    }

    private void FeedMeters(AudioData audio, int frame)
    {
        // Loop playback wraps the read position back to the region start; the
        // rest of the audio is metered first and metering starts over, instead
        // of feeding a span whose end precedes its start.
        var to = Math.Min(frame, audio.Count);
        // For example, with meteredFrame at 400000 and the playhead wrapped to 2000, frames 400000
        // to Count are metered, then 0 to 2000.
        if (to < meteredFrame) { MeterRange(audio, meteredFrame, audio.Count); meteredFrame = 0; }
        // A late tick still meters up to three seconds of frames instead of
        // skipping part of them.
        meteredFrame = Math.Max(meteredFrame, to - 144000);
        MeterRange(audio, meteredFrame, to);
        meteredFrame = to;
        // With the 30 Hz ticker this publishes loudness about ten times a second.
        if (++meterTick % 3 != 0) return;
        MomentaryLufs = meter.Momentary;
        ShortTermLufs = meter.ShortTerm;
        PhaseCorrelation = meter.Correlation;
    }

    private void MeterRange(AudioData audio, int from, int to)
    {
        // Empty, reversed or out-of-range spans are skipped silently.
        if (to <= from || from < 0 || to > audio.Count) return;
        meter.Process(audio.Left.AsSpan(from, to - from), audio.Right.AsSpan(from, to - from));
    }

    /// <summary>Invalidates the playback callback's continuation and releases the stream.</summary>
    private void TeardownPlayback()
    {
        // Callbacks already queued on the dispatcher compare against this new value and return.
        generation = Guid.NewGuid();
        player?.Dispose();
        player = null;
        Overdubbing = false;
    }

    public void Stop()
    {
        TeardownPlayback();
        // Can run with nothing playing; every step tolerates a null player and timer.
        Playing = false;
        // A recording's own clock keeps running through overdub playback, so
        // playback teardown must not cancel it.
        if (!Recording) { timer?.Dispose(); timer = null; }
        LeftLevel = 0;
        RightLevel = 0;
        MomentaryLufs = null;
        ShortTermLufs = null;
        PhaseCorrelation = null;
    }

    /// <summary>
    /// Records once any earlier take has finished. Platform microphone backends own
    /// exclusive device streams, so each take is chained after the previous one.
    /// </summary>
    public Task Record(RecordingSetup setup, CancellationToken cancellation = default)
    {
        // The stored task may fault; the next take awaits it and ignores its exception.
        var task = Record(lastRecord, setup, cancellation);
        lastRecord = task;
        return task;
    }

    private async Task Record(Task? previous, RecordingSetup setup, CancellationToken cancellation)
    {
        // Checked before Stop so a running take is not disturbed.
        if (Recording || capture is not null) throw new StudioException(Loc.L("Запись уже идёт."));
        Stop();
        if (previous is { IsCompleted: false })
        {
            // The result of the earlier take is already reported through its own events, so its
            // exception is ignored here.
            try { await previous.ConfigureAwait(false); } catch (Exception) { }
            // Back on the UI thread before touching state, then cancellation and the running state
            // are checked again because they may have changed while waiting.
            await Dispatcher.Ui();
            cancellation.ThrowIfCancellationRequested();
            Stop();
        }
        if (Recording || capture is not null) throw new StudioException(Loc.L("Запись уже идёт."));
        // The capture limit is the planned length plus one extra second of frames.
        var request = new CaptureRequest(InputDevice, OutputDevice, setup.MaximumFrames + AudioData.SampleRate,
            setup.MonitorLevel, MonitorRouting.Choose(InputDevice, OutputDevice));
        // Opening probes and negotiates the input off the UI thread, so a
        // slow microphone cannot freeze controls while waiting for audio.
        var opened = await Dispatcher.Background(() => OpenCapture(request, error =>
            Dispatcher.Post(() => CaptureFailed(error))));
        // The user may have stopped the take while the (potentially slow) device
        // negotiation was still in flight; never start a recorder nobody is
        // watching — dispose it now.
        if (cancellation.IsCancellationRequested || Recording)
        {
            // The opened device is released before either exception, so it is never left open.
            opened.Dispose();
            cancellation.ThrowIfCancellationRequested();
            throw new StudioException(Loc.L("Запись уже идёт."));
        }
        // Playback started while the device was opening is stopped before overdub or capture
        // begins.
        Stop();
        double outputLatency = 0;
        if (setup.Playback is { Count: > 0 } playback)
        {
            // The overdub's generation becomes current only after both its stream and the capture
            // gate started.
            var playbackGeneration = Guid.NewGuid();
            IPlaybackStream? overdub = null;
            try
            {
                overdub = OpenPlayback(playback, loop: false, OutputDevice, null,
                    error => Dispatcher.Post(() =>
                    {
                        // The stream that started this overdub can be torn down
                        // before one of its pre-invalidation callbacks runs; the
                        // stale failure must not end a live recording.
                        if (generation == playbackGeneration) CaptureFailed(error);
                    }));
                // Start returns the AudioClock timestamp of playback start, which aligns the
                // capture gate with the overdub.
                var startedAt = overdub.Start();
                opened.OpenGate(startedAt);
            }
            catch (Exception error)
            {
                overdub?.Dispose();
                opened.Dispose();
                // Both streams are released before the error is raised, leaving Recording false.
                throw new StudioException(Loc.L("Не удалось воспроизвести проект во время записи: {0}", error.Message));
            }
            generation = playbackGeneration;
            player = overdub;
            Overdubbing = true;
            outputLatency = overdub.Latency;
        }
        else
        {
            // With no overdub there is no playback start to align with, so the gate gets the
            // smallest timestamp.
            opened.OpenGate(long.MinValue);
        }
        // Combines input latency, overdub output latency (0 without overdub) and the manual
        // offset.
        RecordingLatency = WaveStudio.Core.Recording.RecordingLatency.Total(opened.Latency, outputLatency, setup.ManualLatencyMilliseconds);
        // A hard stop ends the take at that frame plus the measured latency and
        // never beyond the request limit, so later live frames cannot append and
        // finalise until an indefinite UI timer fires.
        captureStopFrame = setup.Plan.CaptureEndFrame(
            WaveStudio.Core.Recording.RecordingLatency.Frames(RecordingLatency, AudioData.SampleRate), AudioData.SampleRate)
            ?? int.MaxValue;
        // Transport state changes only after every step that can throw has succeeded.
        capture = opened;
        captureLimit = request.LimitFrames;
        Position = setup.Plan.Origin;
        Monitoring = opened.Monitoring;
        Recording = true;
        var origin = setup.Plan.Origin;
        timer?.Dispose();
        // origin is captured so ticks keep using this take's start.
        timer = new UiTicker(Dispatcher, TimeSpan.FromSeconds(1.0 / 30), () => RecordTick(origin));
    }

    private void RecordTick(double origin)
    {
        var active = capture;
        if (active is null || !Recording) return;
        var frames = active.Frames;
        // Playhead is origin plus captured frames divided by the sample rate, in seconds.
        Position = origin + frames / (double)AudioData.SampleRate;
        var peaks = active.ReadPeaks();
        LeftLevel = peaks.Left;
        RightLevel = peaks.Right;
        // Whichever comes first, the request limit or the planned stop frame, ends the take.
        if (frames >= captureLimit || frames >= captureStopFrame) StopRecording();
    }

    private void CaptureFailed(Exception error)
    {
        // The error is raised even when no take was running.
        if (Recording) StopRecording();
        Failed?.Invoke(error);
    }

    public void StopRecording()
    {
        // Repeated calls after the take ended do nothing.
        if (!Recording) return;
        var active = capture;
        // Cleared first so a following Record does not see a capture in progress.
        capture = null;
        // The overdub's output stops before the take is handed on; it must not
        // carry on after the take ends.
        TeardownPlayback();
        timer?.Dispose();
        timer = null;
        Recording = false;
        Monitoring = false;
        captureStopFrame = int.MaxValue;
        LeftLevel = 0;
        RightLevel = 0;
        AudioData? recorded = null;
        Exception? failure = null;
        // Finish runs once and the stream is disposed whether or not it threw.
        try { recorded = active?.Finish(); }
        catch (Exception error) { failure = error; }
        finally { active?.Dispose(); }
        if (recorded is not null) RecordingFinished?.Invoke(recorded);
        else Failed?.Invoke(failure ?? new StudioException(Loc.L("Запись не содержит звука. Проверьте выбранный микрофон.")));
    }

    public virtual void Dispose()
    {
        // A running take is dropped without Finish, so neither RecordingFinished nor Failed is
        // raised for it.
        if (Recording)
        {
            capture?.Dispose();
            capture = null;
            Recording = false;
        }
        Stop();
        timer?.Dispose();
        timer = null;
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Platform with a silent output device, no inputs and a transport that cannot record.
/// </summary>
public sealed class NullAudioPlatform : IAudioPlatform
{
    public string Name => Loc.L("Без звука");
    public const string OutputId = "null-output";
    public IAudioTransport CreateTransport(IUiDispatcher dispatcher) => new NullAudioTransport(dispatcher);

    public IAudioDevices Devices { get; } = new NullDevices();

    /// <summary>
    /// Message carried by the exception OpenCapture throws on this platform.
    /// </summary>
    public static string RecordingUnavailable
        => Loc.L("Запись с микрофона доступна в Windows-версии.");

    private sealed class NullDevices : IAudioDevices
    {
        private static readonly AudioDevice output = new(OutputId,
            Loc.L("Беззвучный вывод (разработка)"));
        /// <summary>
        /// No inputs and no default input; the single silent output is also the default.
        /// </summary>
        public IReadOnlyList<AudioDevice> Inputs() => [];
        public IReadOnlyList<AudioDevice> Outputs() => [output];
        public AudioDevice? DefaultInput() => null;
        public AudioDevice? DefaultOutput() => output;
    }
}

public sealed class NullAudioTransport : AudioTransportBase
{
    public NullAudioTransport(IUiDispatcher dispatcher) : base(dispatcher) { }
    protected override IPlaybackStream OpenPlayback(AudioData output, bool loop, string outputDevice,
        Action? finished, Action<Exception> failed)
        => new ClockStream(output.Duration, finished);
    /// <summary>
    /// Throws on the background call inside Record, so every take on this transport fails before
    /// capture starts.
    /// </summary>
    protected override ICaptureStream OpenCapture(CaptureRequest request, Action<Exception> failed)
        => throw new StudioException(NullAudioPlatform.RecordingUnavailable);

    /// <summary>
    /// Playback stream that only keeps time: elapsed seconds come from a stopwatch and nothing is
    /// rendered.
    /// </summary>
    private sealed class ClockStream(double duration, Action? finished) : IPlaybackStream
    {
        private readonly Stopwatch clock = new();
        private Timer? end;

        /// <summary>
        /// Null before Start and after Dispose, which makes PlayTick skip those ticks.
        /// </summary>
        public double? Elapsed => clock.IsRunning ? clock.Elapsed.TotalSeconds : null;
        public double Latency => 0;
        public long Start()
        {
            clock.Start();
            // Only one-shot playback gets a finished callback; a one-time thread-pool timer calls
            // it after the duration, with negative durations treated as 0.
            if (finished is not null)
                end = new Timer(_ => finished(),
                    null, TimeSpan.FromSeconds(Math.Max(0, duration)), Timeout.InfiniteTimeSpan);
            // Reports the start moment on the same clock capture gates use.
            return AudioClock.Now;
        }

        public void Dispose()
        {
            end?.Dispose();
            clock.Stop();
        }
    }
}
