using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using WaveStudio.Core;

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
        AudioClient client = device.AudioClient;
        try
        {
            WaveFormat wanted = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
            WaveFormat chosen = !WasapiOptions.ForceMixFormat && client.IsFormatSupported(AudioClientShareMode.Shared, wanted)
                ? wanted
                : client.MixFormat;
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.EventCallback, bufferDuration, 0, chosen, Guid.Empty);
            var format = SampleFormat.From(chosen);
            Description = Loc.L("{0}: {1} Гц, {2} кан., {3}", WasapiDevices.Name(device), format.Rate, format.Channels, format.Kind);
            return (client, format, format.Rate == rate ? null : new RenderConverter(rate, format, source, endless));
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
