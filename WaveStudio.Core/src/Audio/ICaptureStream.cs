namespace WaveStudio.Core.Audio;

/// <summary>One capture stream — audio read from the input device, collected as the frames arrive.</summary>
public interface ICaptureStream : IDisposable
{
    /// <summary>Frames read from the device so far.</summary>
    int Frames { get; }

    /// <summary>The left and right channels' peaks since the last call.</summary>
    (float Left, float Right) ReadPeaks();

    /// <summary>The capture device's latency, seconds.</summary>
    double Latency { get; }

    /// <summary>True while the stream is monitoring.</summary>
    bool Monitoring { get; }

    /// <summary>Begins keeping frames from <paramref name="start"/>.</summary>
    void OpenGate(long start);

    /// <summary>Ends the capture and returns the take's audio.</summary>
    AudioData? Finish();
}
