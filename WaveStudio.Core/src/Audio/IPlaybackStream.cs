namespace WaveStudio.Core.Audio;

/// <summary>One playback stream — the clip rendered to the output device.</summary>
public interface IPlaybackStream : IDisposable
{
    /// <summary>Starts rendering.</summary>
    /// <returns>The device time at which rendering begins.</returns>
    long Start();

    /// <summary>Seconds since <see cref="Start"/>, or <c>null</c> before then.</summary>
    double? Elapsed { get; }

    /// <summary>The playback device's latency, seconds.</summary>
    double Latency { get; }
}
