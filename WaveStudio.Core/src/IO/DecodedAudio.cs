namespace WaveStudio.Core.IO;

/// <summary>
/// A fully decoded clip: channels of samples
/// plus the source file's sample rate.
/// </summary>
public sealed record DecodedAudio(float[][] Channels, double SampleRate)
{
    /// <summary>
    /// Frame count comes from the first channel; no channels yields zero.
    /// </summary>
    public int Frames => Channels.Length > 0 ? Channels[0].Length : 0;
}
