using System.Runtime.Versioning;
using NAudio.CoreAudioApi;

namespace WaveStudio.Platform.Windows;

internal sealed partial class WasapiRenderer
{
    /// <summary>
    /// Opens the device in shared, event-driven mode: in stereo float at the programme rate when
    /// the device takes it, else in its mix format (always with <see cref="WasapiOptions.ForceMixFormat"/>).
    /// A mix format at another rate gets a converter; on the programme rate the source is written
    /// directly.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private (AudioClient Client, SampleFormat Format, RenderConverter? Converter) Initialize(MMDevice device)
    {
        var (client, format, description) = SampleFormat.OpenShared(device, rate, bufferDuration);
        Description = description;
        try
        {
            return (client, format, format.Rate == rate ? null : new RenderConverter(rate, format, source, endless));
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
