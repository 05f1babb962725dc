/*
 * Records for a stereo noise profile held as per-channel float arrays and a spectrogram image held
 * as raw pixels.
 */
namespace WaveStudio.Core.Spectral;

public sealed record NoiseProfile(float[] Left, float[] Right)
{
    /// <summary>
    /// Both channels start as zero-filled arrays of equal length.
    /// </summary>
    public static NoiseProfile Silence() => new(new float[1025], new float[1025]);
}

public sealed record SpectrogramImage(int Width, int Height, byte[] Pixels);
