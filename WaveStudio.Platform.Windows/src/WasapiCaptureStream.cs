/*
 * Runs WASAPI capture on a dedicated high-priority thread. Open starts the thread and blocks until
 * it reports success or an open error. The thread then waits for the device event or wake, drains
 * every ready packet into float channels, feeds an optional monitor ring and appends to a
 * RecordingBuffer. Nothing is recorded while gate is long.MaxValue. OpenGate with long.MinValue
 * records at once, and any other value is a start timestamp before which frames are trimmed.
 * Finish stops the thread and resamples to Constants.SampleRate when the device ran at another
 * rate.
 */
using System.Runtime.Versioning;
using System.Threading;
using NAudio.CoreAudioApi;
using WaveStudio.Core;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Dsp;
using WaveStudio.Core.IO;

namespace WaveStudio.Platform.Windows;

/// <summary>
/// Захват с входного устройства по событию готовности: демультиплексированные сэмплы
/// с системной отметкой времени пишутся в накопитель. Пока захват идёт,
/// выбранный источник мониторинга играет на устройстве вывода.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WasapiCaptureStream : ICaptureStream
{
    private readonly CaptureRequest request;
    private readonly Action<Exception> failed;
    private readonly Thread thread;
    private readonly ManualResetEventSlim opened = new();
    private readonly AutoResetEvent wake = new(false);
    private Exception? openError;
    private volatile bool stopping;
    /// <summary>
    /// long.MaxValue means closed, long.MinValue means open with no trim, and any other value is a
    /// start time in the 100-ns units of packet timestamps. It is exchanged and read with
    /// Interlocked across threads.
    /// </summary>
    private long gate = long.MaxValue;
    /// <summary>
    /// Replaced by the capture thread once the device rate is known. Until then, Frames and
    /// ReadPeaks read this zero-limit instance.
    /// </summary>
    private RecordingBuffer buffer = new(0, 480_000);
    private WasapiRenderer? monitor;
    /// <summary>
    /// Device rate, set by the capture thread while opening. Frames and Finish scale by it to
    /// Constants.SampleRate.
    /// </summary>
    private int rate = Constants.SampleRate;
    /// <summary>
    /// Makes Shutdown run only once, so Finish followed by Dispose does not join or dispose twice.
    /// </summary>
    private bool finished;

    public string Description { get; private set; } = "";

    public double Latency { get; private set; }

    public bool Monitoring => monitor != null;

    /// <summary>Открывает поток захвата; вызывающий получает исключение открытия.</summary>
    public static WasapiCaptureStream Open(CaptureRequest request, Action<Exception> failed)
    {
        var stream = new WasapiCaptureStream(request, failed);
        // A thread that neither opens nor fails within ten seconds is shut down and reported as an
        // unavailable input.
        if (!stream.opened.Wait(TimeSpan.FromSeconds(10)))
        {
            stream.Dispose();
            throw new StudioException(AudioErrors.InputUnavailable);
        }
        if (stream.openError != null)
        {
            // Run has already set openError and is returning. The join lets its finally block
            // release the device before the exception reaches the caller.
            stream.thread.Join(1_000);
            // The second argument tells the error whether a specific device, rather than the
            // default, was requested.
            throw AudioErrors.Capture(stream.openError, request.InputDevice.Length > 0);
        }
        return stream;
    }

    private WasapiCaptureStream(CaptureRequest request, Action<Exception> failed)
    {
        this.request = request;
        this.failed = failed;
        thread = new Thread(Run) { IsBackground = true, Name = "Wave Studio input", Priority = ThreadPriority.Highest };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    /// <summary>
    /// Scales the stored device-rate frame count to Constants.SampleRate frames, capped at
    /// int.MaxValue. For example, if Constants.SampleRate were 48000, then 96000 frames captured at
    /// 96000 Hz would report 48000.
    /// </summary>
    public int Frames => rate == Constants.SampleRate ? buffer.Frames : (int)Math.Min(int.MaxValue, (long)buffer.Frames * Constants.SampleRate / rate);

    public (float Left, float Right) ReadPeaks() => buffer.ReadPeaks();

    public void OpenGate(long start) => Interlocked.Exchange(ref gate, start);

    public AudioData? Finish()
    {
        // Shutdown joins the capture thread first, so nothing is still appending while the buffer
        // is taken.
        Shutdown();
        var taken = buffer.Take();
        if (taken == null)
            return null;
        (float[] left, float[] right) = taken.Value;
        if (rate != Constants.SampleRate)
            (left, right) = Resampler.Resample(left, right, rate, Constants.SampleRate);
        // An empty take yields null, just as a null Take does.
        return left.Length == 0 ? null : new AudioData(left, right);
    }

    public void Dispose() => Shutdown();

    private void Shutdown()
    {
        if (finished)
            return;
        finished = true;
        stopping = true;
        wake.Set();
        // On the capture thread itself a join would wait on its own exit, so it only signals
        // there.
        if (!ReferenceEquals(Thread.CurrentThread, thread))
            thread.Join(3_000);
        // The monitor is disposed after the join, when the capture thread no longer writes to its
        // ring.
        monitor?.Dispose();
    }

    private void Run()
    {
        // The handle from Mmcss.Enter is passed back to Mmcss.Leave in the finally block.
        IntPtr task = Mmcss.Enter();
        MMDeviceEnumerator? enumerator = null;
        MMDevice? device = null;
        AudioClient? client = null;
        using var deviceReady = new AutoResetEvent(false);
        try
        {
            SampleFormat format;
            AudioCaptureClient capture;
            MonitorRing? ring = null;
            try
            {
                enumerator = new MMDeviceEnumerator();
                device = WasapiDevices.Open(enumerator, DataFlow.Capture, request.InputDevice);
                (client, format) = Initialize(device);
                // The rate is stored before the latency, description and buffer sizing below,
                // which all depend on it.
                rate = format.Rate;
                // In event mode the device signals deviceReady each time a packet is ready.
                client.SetEventHandle(deviceReady.SafeWaitHandle.DangerousGetHandle());
                // StreamLatency and DefaultDevicePeriod are in 100-ns units. The larger of the two
                // becomes Latency in seconds, and dividing by 10_000 gives the milliseconds shown
                // in Description.
                Latency = Math.Max(client.StreamLatency, client.DefaultDevicePeriod) / 10_000_000.0;
                Description += Loc.L("; задержка потока {0} мс, период {1} мс",
                    (client.StreamLatency / 10_000.0).ToString("F1"),
                    (client.DefaultDevicePeriod / 10_000.0).ToString("F1"));
                capture = client.AudioCaptureClient;
                // LimitFrames counts Constants.SampleRate frames. It is scaled to device frames,
                // rounded up and capped at int.MaxValue.
                buffer = new RecordingBuffer((int)Math.Min(int.MaxValue, (long)Math.Ceiling(request.LimitFrames * (double)rate / Constants.SampleRate)), 480_000);
                if (request.MonitorLevel is float monitorLevel)
                {
                    // The monitor ring holds one fifth of a second of device-rate frames.
                    ring = new MonitorRing(rate / 5);
                    MonitorRing monitorRing = ring;
                    try
                    {
                        // When the monitor shares the record engine, it plays on the default output
                        // device and not on the chosen one.
                        string monitorDevice = request.Route == MonitorRoute.RecordEngine ? "" : request.OutputDevice;
                        // The monitor pulls from the ring and always reports a full block. It runs
                        // as an endless source with a 30 ms buffer and a level clamped to 0..1.
                        monitor = new WasapiRenderer(monitorDevice, rate,
                            (left, right) => { monitorRing.Read(left, right); return left.Length; },
                            true, Math.Clamp(monitorLevel, 0, 1), null, _ => { }, TimeSpan.FromMilliseconds(30));
                        monitor.Start();
                    }
                    catch (Exception)
                    {
                        // A monitor that fails to open is dropped without failing capture.
                        // Clearing ring also stops the loop from writing to it.
                        monitor?.Dispose();
                        monitor = null;
                        ring = null;
                    }
                }
                // Capture starts only after the monitor is set up, so the ring is in place before
                // the first packet.
                client.Start();
            }
            catch (Exception exception)
            {
                // The error is stored before opened is set, so Open sees it as soon as its wait
                // returns.
                openError = exception;
                opened.Set();
                return;
            }
            opened.Set();

            // One second of scratch per channel. A larger packet replaces both arrays.
            float[] left = new float[rate];
            float[] right = new float[rate];
            var wait = new[] { deviceReady, wake };
            while (!stopping)
            {
                // The 500 ms timeout makes the loop recheck stopping even if no event arrives.
                WaitHandle.WaitAny(wait, 500);
                if (stopping)
                    return;
                try
                {
                    // Each wakeup drains all queued packets, since one event may cover several.
                    while (!stopping && capture.GetNextPacketSize() > 0)
                    {
                        IntPtr data = capture.GetBuffer(out int frames, out AudioClientBufferFlags flags,
                            out _, out long qpc);
                        if (frames > left.Length)
                        {
                            left = new float[frames];
                            right = new float[frames];
                        }
                        Span<float> l = left.AsSpan(0, frames), r = right.AsSpan(0, frames);
                        // Packets flagged silent are recorded as zeros without reading the data
                        // pointer.
                        if ((flags & AudioClientBufferFlags.Silent) != 0)
                        {
                            l.Clear();
                            r.Clear();
                        }
                        else
                            format.Read(data, l, r, frames);
                        // The device buffer is released right after conversion. Only the copied
                        // spans are used from here on.
                        capture.ReleaseBuffer(frames);
                        // The monitor gets every packet, even while the gate is still closed.
                        ring?.Write(l, r);
                        long start = Interlocked.Read(ref gate);
                        if (start != long.MaxValue)
                        {
                            int skip = 0;
                            if (start != long.MinValue)
                            {
                                if ((flags & AudioClientBufferFlags.TimestampError) != 0)
                                    qpc = AudioClock.Now - (long)(frames * 10_000_000.0 / rate);
                                if (qpc < start)
                                    skip = (int)Math.Min(int.MaxValue, Math.Round((start - qpc) / 10_000_000.0 * rate));
                            }
                            // A packet that lies wholly before the start time is dropped.
                            if (skip < frames)
                                buffer.Append(l, r, skip);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An error after shutdown began is part of teardown and is not reported.
                    if (!stopping)
                        failed(AudioErrors.Lost(exception, true));
                    return;
                }
            }
        }
        finally
        {
            // Stop may throw on a lost device. That error is ignored so the remaining objects are
            // still released.
            try { client?.Stop(); }
            catch (Exception) { }
            client?.Dispose();
            device?.Dispose();
            enumerator?.Dispose();
            Mmcss.Leave(task);
            // Setting opened again on exit ensures that no waiter in Open stays blocked after the
            // thread ends.
            opened.Set();
        }
    }
}
