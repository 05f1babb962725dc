using System.ComponentModel;
using WaveStudio.Core.Navigation;

namespace WaveStudio.Core.Audio;

/// <summary>The transport a studio plays and records through — hardware audio behind one seam.</summary>
/// <remarks>
/// <see cref="INotifyPropertyChanged"/> carries the playing flag, the position and the levels a UI
/// redraws as they change.
/// </remarks>
public interface IAudioTransport : INotifyPropertyChanged, IDisposable
{
    /// <summary>Raised when a recording has been captured; the clip carries the take.</summary>
    event Action<AudioData>? RecordingFinished;

    /// <summary>Raised when playback reaches its end; the argument is a time in seconds.</summary>
    event Action<double>? PlaybackFinished;

    /// <summary>Raised when the transport fails.</summary>
    event Action<Exception>? Failed;

    /// <summary>True while the transport is playing.</summary>
    bool Playing { get; }

    /// <summary>True while the transport is recording.</summary>
    bool Recording { get; }

    /// <summary>The playback position, seconds.</summary>
    double Position { get; }

    /// <summary>The left-channel level.</summary>
    float LeftLevel { get; }

    /// <summary>The right-channel level.</summary>
    float RightLevel { get; }

    /// <summary>The momentary loudness, LUFS, when there is one.</summary>
    double? MomentaryLufs { get; }

    /// <summary>The short-term loudness, LUFS, when there is one.</summary>
    double? ShortTermLufs { get; }

    /// <summary>The stereo phase correlation, when there is one.</summary>
    double? PhaseCorrelation { get; }

    /// <summary>True while input monitoring is live.</summary>
    bool Monitoring { get; }

    /// <summary>True while an overdub take is in progress.</summary>
    bool Overdubbing { get; }

    /// <summary>The capture device's latency, seconds.</summary>
    double RecordingLatency { get; }

    /// <summary>The selected capture device.</summary>
    string InputDevice { get; set; }

    /// <summary>The selected playback device.</summary>
    string OutputDevice { get; set; }

    /// <summary>Plays <paramref name="audio"/> from <paramref name="start"/>, looping when asked.</summary>
    /// <remarks>With <paramref name="clicks"/> the transport also plays a metronome.</remarks>
    void Play(AudioData audio, double start, bool loop, BeatGrid? clicks = null);

    /// <summary>Stops playback.</summary>
    void Stop();

    /// <summary>Records a take under <paramref name="setup"/> until <paramref name="cancellation"/> fires.</summary>
    Task Record(RecordingSetup setup, CancellationToken cancellation = default);

    /// <summary>Ends a recording in progress.</summary>
    void StopRecording();
}
