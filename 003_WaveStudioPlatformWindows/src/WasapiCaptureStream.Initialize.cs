using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using WaveStudio.Core;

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
        AudioClient client = device.AudioClient;
        try
        {
            WaveFormat wanted = WaveFormat.CreateIeeeFloatWaveFormat(Constants.SampleRate, 2);
            WaveFormat chosen = !WasapiOptions.ForceMixFormat && client.IsFormatSupported(AudioClientShareMode.Shared, wanted)
                ? wanted
                : client.MixFormat;
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.EventCallback, BufferDuration, 0, chosen, Guid.Empty);
            var format = SampleFormat.From(chosen);
            Description = Loc.L("{0}: {1} Гц, {2} кан., {3}", WasapiDevices.Name(device), format.Rate, format.Channels, format.Kind);
            return (client, format);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
