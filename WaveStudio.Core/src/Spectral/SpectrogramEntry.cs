namespace WaveStudio.Core.Spectral;

/// <summary>
/// A clip's finished spectrogram with the revision and display it was computed for. A class:
/// views compare entries by reference to know when to redraw.
/// </summary>
public sealed class SpectrogramEntry(Guid revision, SpectrogramImage image, SpectralDisplay display)
{
    public Guid Revision { get; } = revision;
    public SpectrogramImage Image { get; } = image;
    public SpectralDisplay Display { get; } = display;
}
