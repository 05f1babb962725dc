using WaveStudio.Core.Studio;

namespace WaveStudio.Core.Audio;

/// <summary>A platform audio back end — the abstraction Core talks to instead of any one driver.</summary>
public interface IAudioPlatform
{
    /// <summary>A short name for the platform.</summary>
    string Name { get; }

    /// <summary>The platform's input and output hardware.</summary>
    IAudioDevices Devices { get; }

    /// <summary>Creates a transport that plays and records through this platform's audio back end.</summary>
    IAudioTransport CreateTransport(IUiDispatcher dispatcher);
}

/// <summary>The input and output hardware a platform exposes.</summary>
public interface IAudioDevices
{
    /// <summary>The capture devices.</summary>
    IReadOnlyList<AudioDevice> Inputs();

    /// <summary>The playback devices.</summary>
    IReadOnlyList<AudioDevice> Outputs();

    /// <summary>The default capture device.</summary>
    AudioDevice? DefaultInput();

    /// <summary>The default playback device.</summary>
    AudioDevice? DefaultOutput();
}
