using System.Runtime.Versioning;
using NAudio.CoreAudioApi;

namespace WaveStudio.Platform.Windows;

internal sealed partial class WasapiCaptureStream
{
    /// <summary>
    /// The device buffer in 100 ns ticks: room for several periods, so a late wake loses nothing.
    /// </summary>
    private static readonly long BufferDuration = TimeSpan.FromMilliseconds(100).Ticks;

    /// <summary>
    /// Opens the input in shared, event-driven mode: in stereo float at the studio rate when the
    /// device takes it, else in its mix format (always with <see cref="WasapiOptions.ForceMixFormat"/>),
    /// whose rate Finish converts from.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private (AudioClient Client, SampleFormat Format) Initialize(MMDevice device)
    {
        var (client, format, description) = SampleFormat.OpenShared(device, Constants.SampleRate, BufferDuration);
        Description = description;
        return (client, format);
    }
}
