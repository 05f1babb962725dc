/*
 * Provides the Windows audio platform as a single process-wide instance. Under a static lock,
 * Install starts Media Foundation and registers its codecs on the first call. If Media Foundation
 * cannot load, AudioCodecs.Current is left null, and later calls return the stored instance.
 * Devices and CreateTransport hand out WASAPI-based device listing and transport.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using NAudio.MediaFoundation;
using WaveStudio.Core;
using WaveStudio.Core.Audio;
using WaveStudio.Core.IO;
using WaveStudio.Core.Studio;

namespace WaveStudio.Platform.Windows;

/// <summary>Windows audio platform: Core Audio for input and output, Media Foundation for formats.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAudioPlatform : IAudioPlatform
{
    public string Name => "Windows (WASAPI)";
    public IAudioDevices Devices { get; } = new WasapiDevices();
    private static readonly Lock gate = new();
    private static WindowsAudioPlatform? installed;

    private WindowsAudioPlatform()
    {
    }

    /// <summary>Install encoded-format codecs. Repeated calls return the same instance.</summary>
    public static WindowsAudioPlatform Install()
    {
        using (gate.EnterScope())
        {
            // Later calls return the first instance without restarting Media Foundation.
            if (installed != null)
                return installed;
            try
            {
                MediaFoundationApi.Startup();
                AudioCodecs.Current = new MediaFoundationCodecs();
            }
            catch (Exception exception) when (exception is COMException or DllNotFoundException or EntryPointNotFoundException)
            {
                // A Media Foundation failure leaves no codecs registered but still installs and
                // returns the platform.
                AudioCodecs.Current = null;
            }
            return installed = new WindowsAudioPlatform();
        }
    }

    public IAudioTransport CreateTransport(IUiDispatcher dispatcher) => new WindowsAudioTransport(dispatcher);
}
