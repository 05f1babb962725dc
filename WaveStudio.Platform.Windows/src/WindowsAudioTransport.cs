/*
 * Opens playback and capture streams for the shared transport base on top of the WASAPI classes,
 * and keeps each stream's Description in LastPlayback or LastCapture. Playback renders the
 * AudioData at Constants.SampleRate through a callback that copies from a position held in its
 * closure.
 */
using System.Runtime.Versioning;
using WaveStudio.Core;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Dsp;
using WaveStudio.Core.Studio;

namespace WaveStudio.Platform.Windows;

/// <summary>Audio transport for Windows over WASAPI streams.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAudioTransport : AudioTransportBase
{
    public string LastPlayback { get; private set; } = "";
    public string LastCapture { get; private set; } = "";

    public WindowsAudioTransport(IUiDispatcher dispatcher) : base(dispatcher)
    {
    }

    protected override IPlaybackStream OpenPlayback(AudioData output, bool loop, string outputDevice,
                                                    Action? finished, Action<Exception> failed)
    {
        // The callback captures position, so each call continues where the previous one stopped.
        int position = 0;
        var renderer = new WasapiRenderer(outputDevice, Constants.SampleRate, (left, right) =>
        {
            int written = 0;
            while (written < left.Length)
            {
                if (position >= output.Count)
                {
                    // At the end of the clip, a looping clip wraps to its start. A non-looping or
                    // empty clip returns a short count instead, since wrapping an empty clip would
                    // never make progress.
                    if (!loop || output.Count == 0)
                        break;
                    position = 0;
                }
                // Each chunk is bounded by both the request and the rest of the clip. A 480-frame
                // request with 100 frames left copies 100, then wraps when looping.
                int chunk = Math.Min(left.Length - written, output.Count - position);
                output.Left.AsSpan(position, chunk).CopyTo(left[written..]);
                output.Right.AsSpan(position, chunk).CopyTo(right[written..]);
                position += chunk;
                written += chunk;
            }
            return written;
        }, loop, 1, finished, failed, TimeSpan.FromMilliseconds(60));
        LastPlayback = renderer.Description;
        return renderer;
    }

    protected override ICaptureStream OpenCapture(CaptureRequest request, Action<Exception> failed)
    {
        var stream = WasapiCaptureStream.Open(request, failed);
        LastCapture = stream.Description;
        return stream;
    }
}
