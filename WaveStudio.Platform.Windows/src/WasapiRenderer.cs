/*
 * Plays a pull source on a WASAPI render client from a dedicated thread. The constructor starts
 * the thread and waits until the device opens or fails. Start then releases the thread, which
 * pre-fills the whole buffer, records the start time, starts the client and refills whatever the
 * device has consumed on each event or wake. Samples go straight from the source when Initialize
 * gives no converter, or through RenderConverter when it does. For finite sources, finished fires
 * once the clock passes the fetched programme length.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using NAudio.CoreAudioApi;
using WaveStudio.Core;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Platform.Windows;

/// <summary>Поток вывода WASAPI, работающий по событию готовности устройства.</summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WasapiRenderer : IPlaybackStream
{
    private readonly string deviceId;
    private readonly int rate;
    private readonly RenderSource source;
    private readonly bool endless;
    private readonly float volume;
    private readonly long bufferDuration;
    private readonly Action? finished;
    private readonly Action<Exception> failed;
    private readonly Thread thread;
    private readonly ManualResetEventSlim opened = new();
    /// <summary>
    /// Set once Start's request is handled, whether it succeeded or not. The finally block also
    /// sets it, so Start is not left waiting after the thread has ended.
    /// </summary>
    private readonly ManualResetEventSlim started = new();
    private readonly AutoResetEvent wake = new(false);
    private Exception? openError;
    private Exception? startError;
    private volatile bool startRequested;
    private volatile bool stopping;
    /// <summary>
    /// AudioClock.Now, read after the pre-fill and just before client.Start; Start returns it.
    /// </summary>
    private long startTime;
    /// <summary>
    /// Clock position in 100-ns ticks. It stays -1 until the first reading, which makes Elapsed
    /// null.
    /// </summary>
    private long elapsedTicks = -1;
    private double latency;

    public string Description { get; private set; } = "";

    public WasapiRenderer(string deviceId, int rate, RenderSource source, bool endless, float volume,
                          Action? finished, Action<Exception> failed, TimeSpan buffer)
    {
        this.deviceId = deviceId;
        this.rate = rate;
        this.source = source;
        this.endless = endless;
        this.volume = volume;
        this.finished = finished;
        this.failed = failed;
        bufferDuration = buffer.Ticks;
        thread = new Thread(Run) { IsBackground = true, Name = "Wave Studio output", Priority = ThreadPriority.Highest };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        // A device that neither opens nor fails within ten seconds is disposed and reported as a
        // timeout.
        if (!opened.Wait(TimeSpan.FromSeconds(10)))
        {
            Dispose();
            throw AudioErrors.Playback(new TimeoutException(Loc.L("Устройство вывода не отвечает.")), deviceId.Length > 0);
        }
        if (openError != null)
        {
            // The join lets the thread's finally block release the device before the exception is
            // thrown.
            thread.Join(1_000);
            throw AudioErrors.Playback(openError, deviceId.Length > 0);
        }
    }

    public double? Elapsed
    {
        get
        {
            long value = Interlocked.Read(ref elapsedTicks);
            // Converts ticks to seconds: 15_000_000 ticks read as 1.5.
            return value < 0 ? null : value / 10_000_000.0;
        }
    }

    public double Latency => latency;

    public long Start()
    {
        startRequested = true;
        wake.Set();
        // Blocks until the thread has pre-filled and started the client, or has stored startError.
        if (!started.Wait(TimeSpan.FromSeconds(5)))
            throw AudioErrors.Playback(new TimeoutException(Loc.L("Устройство вывода не отвечает.")), deviceId.Length > 0);
        if (startError != null)
            throw AudioErrors.Playback(startError, deviceId.Length > 0);
        return startTime;
    }

    public void Dispose()
    {
        stopping = true;
        wake.Set();
        // On the render thread itself, Dispose only signals, since a join there would wait on its
        // own exit.
        if (!ReferenceEquals(Thread.CurrentThread, thread))
            thread.Join(2_000);
    }

    private void Run()
    {
        IntPtr task = Mmcss.Enter();
        MMDeviceEnumerator? enumerator = null;
        MMDevice? device = null;
        AudioClient? client = null;
        using var deviceReady = new AutoResetEvent(false);
        try
        {
            SampleFormat format;
            RenderConverter? converter = null;
            try
            {
                enumerator = new MMDeviceEnumerator();
                device = WasapiDevices.Open(enumerator, DataFlow.Render, deviceId);
                (client, format, converter) = Initialize(device);
                client.SetEventHandle(deviceReady.SafeWaitHandle.DangerousGetHandle());
                latency = Math.Max(client.StreamLatency, client.DefaultDevicePeriod) / 10_000_000.0;
                Description += Loc.L("; задержка потока {0} мс, период {1} мс",
                    (client.StreamLatency / 10_000.0).ToString("F1"),
                    (client.DefaultDevicePeriod / 10_000.0).ToString("F1"));
            }
            catch (Exception exception)
            {
                openError = exception;
                opened.Set();
                return;
            }
            opened.Set();

            // After opening, the client stays idle until Start or Dispose. The 200 ms wait
            // rechecks both flags.
            while (!startRequested && !stopping)
                wake.WaitOne(200);
            if (stopping)
            {
                // started is set so that a Start racing with Dispose is not left waiting.
                started.Set();
                return;
            }

            // client is non-null here, because any open failure has already returned.
            AudioRenderClient renderClient = client!.AudioRenderClient;
            AudioClockClient clock = client.AudioClockClient;
            ulong frequency = clock.Frequency;
            // The scratch arrays match the device buffer, the largest block Fill is ever asked
            // for.
            int bufferSize = client.BufferSize;
            float[] left = new float[bufferSize];
            float[] right = new float[bufferSize];
            // Counts the source frames actually fetched. Once ended is set, the count is frozen.
            long programme = 0;
            bool ended = false;

            void Fill(int frames)
            {
                // Each call writes exactly frames frames into the device buffer and releases them.
                // Zero or negative requests are skipped.
                if (frames <= 0)
                    return;
                IntPtr data = renderClient.GetBuffer(frames);
                if (converter != null)
                {
                    converter.Render(data, frames, volume);
                    // With a converter, the end is taken when the converter reports it, and
                    // programme becomes the converter's total fetched frames.
                    if (converter.Ended && !ended)
                    {
                        ended = true;
                        programme = converter.ProgrammeFrames;
                    }
                }
                else
                {
                    Span<float> l = left.AsSpan(0, frames), r = right.AsSpan(0, frames);
                    // Once ended, the source is no longer called and the block is silence.
                    int got = ended ? 0 : source(l, r);
                    if (got < frames)
                    {
                        // A short read is padded with silence, so the device always receives a
                        // full block.
                        l[got..].Clear();
                        r[got..].Clear();
                    }
                    if (!ended)
                        programme += got;
                    // An endless source may return short and continue later, so only a finite one
                    // ends here.
                    if (got < frames && !endless)
                        ended = true;
                    if (volume != 1)
                        for (int i = 0; i < frames; i++)
                        {
                            l[i] *= volume;
                            r[i] *= volume;
                        }
                    format.Write(data, l, r, frames);
                }
                renderClient.ReleaseBuffer(frames, AudioClientBufferFlags.None);
            }

            try
            {
                // The whole buffer is filled before the client starts, so playback does not begin
                // on an empty buffer.
                Fill(bufferSize);
                startTime = AudioClock.Now;
                client.Start();
            }
            catch (Exception exception)
            {
                startError = exception;
                started.Set();
                return;
            }
            started.Set();

            var wait = new[] { deviceReady, wake };
            bool endNotified = false;
            while (!stopping)
            {
                // The one-second timeout rechecks stopping and the end condition when no event
                // arrives.
                WaitHandle.WaitAny(wait, 1_000);
                if (stopping)
                    return;
                try
                {
                    // CurrentPadding is the part still queued, so only the remainder is refilled.
                    // A 1440-frame buffer with 960 queued refills 480.
                    Fill(bufferSize - client.CurrentPadding);
                    if (clock.GetPosition(out ulong position, out _) && frequency > 0)
                        Interlocked.Exchange(ref elapsedTicks, (long)(position / (double)frequency * 10_000_000));
                    if (ended && !endNotified && !endless)
                    {
                        // The programme length in seconds at the renderer rate: 96000 frames at
                        // 48000 Hz end at 2.0 s.
                        double playbackEnd = programme / (double)rate;
                        // Finished fires when the clock has passed the end, or when the device has
                        // drained its buffer and the clock is within 50 ms of the end.
                        if (
                            (Elapsed is double elapsed && elapsed >= playbackEnd) ||
                            ((client.CurrentPadding == 0) && (Elapsed is double elapsed2 && elapsed2 >= playbackEnd - 0.05))
                        )
                        {
                            endNotified = true;
                            finished?.Invoke();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An error after stopping began is part of teardown and is not reported.
                    if (!stopping)
                        failed(AudioErrors.Lost(exception, false));
                    return;
                }
            }
        }
        finally
        {
            try { client?.Stop(); }
            catch (Exception) { }
            client?.Dispose();
            device?.Dispose();
            enumerator?.Dispose();
            Mmcss.Leave(task);
            // Both events are set on every exit, so neither the constructor nor Start stays
            // blocked.
            opened.Set();
            started.Set();
        }
    }
}
