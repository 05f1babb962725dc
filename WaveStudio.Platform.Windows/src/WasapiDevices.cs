/*
 * Lists and resolves Core Audio endpoints through short-lived MMDeviceEnumerator instances. List
 * and Default pair each endpoint ID with a display name and turn COM or cast failures into an
 * empty list or null. Open, used by the capture and render threads, resolves an ID or the default
 * endpoint and throws when it cannot. Devices that are read but not returned are disposed.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using WaveStudio.Core;
using WaveStudio.Core.Audio;

namespace WaveStudio.Platform.Windows;

/// <summary>Перечисление и поиск устройств средствами Core Audio.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WasapiDevices : IAudioDevices
{
    public IReadOnlyList<AudioDevice> Inputs() => List(DataFlow.Capture);

    public IReadOnlyList<AudioDevice> Outputs() => List(DataFlow.Render);

    public AudioDevice? DefaultInput() => Default(DataFlow.Capture);

    public AudioDevice? DefaultOutput() => Default(DataFlow.Render);

    private static IReadOnlyList<AudioDevice> List(DataFlow flow)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var result = new List<AudioDevice>();
            // Only active endpoints are listed, and each MMDevice is disposed once its ID and name
            // are read.
            foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                using (device)
                    result.Add(new AudioDevice(device.ID, Name(device)));
            return result;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException)
        {
            // COM and cast failures yield an empty list instead of propagating to the caller.
            return Array.Empty<AudioDevice>();
        }
    }

    private static AudioDevice? Default(DataFlow flow)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // With no default multimedia endpoint, the result is null without
            // GetDefaultAudioEndpoint being called.
            if (!enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia))
                return null;
            using MMDevice device = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            return new AudioDevice(device.ID, Name(device));
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException)
        {
            return null;
        }
    }

    internal static string Name(MMDevice device)
    {
        // If the friendly name cannot be read, the endpoint ID is shown instead.
        try { return device.FriendlyName; }
        catch (COMException) { return device.ID; }
    }

    /// <summary>Открывает устройство; пустой идентификатор — устройство по умолчанию.</summary>
    public static MMDevice Open(MMDeviceEnumerator enumerator, DataFlow flow, string id)
    {
        if (id.Length == 0)
        {
            // With no default endpoint present, a COMException is thrown with the same HRESULT
            // used below for an inactive device.
            if (!enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia))
                throw new COMException("No default endpoint", unchecked((int)0x80070490));
            return enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
        }
        MMDevice device = enumerator.GetDevice(id);
        // A device that exists but is not active, or belongs to the other data flow, is disposed
        // and rejected.
        if (device.State != DeviceState.Active || device.DataFlow != flow)
        {
            device.Dispose();
            throw new COMException("Endpoint not active", unchecked((int)0x80070490));
        }
        return device;
    }
}
