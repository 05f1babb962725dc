namespace WaveStudio.App.Timeline;

public sealed partial class LanesCanvas
{
    /// <summary>
    /// Whether the selected clip's spectral overlay already frames the time selection: the
    /// spectrogram is shown with a mask or a frequency band, and that clip is drawn here.
    /// </summary>
    private bool SpectralSelectionShown =>
        SpectralOverlay() is not null
        && controller.SelectedId is { } id
        && Placements().Any(p => p.Clip.Id == id);
}
