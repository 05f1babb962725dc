/*
 * Maps frequencies to a 0 to 1 vertical position and back, on a logarithmic or linear scale
 * between SpectralAnalysis.LowFrequency and HighFrequency. It also converts between screen y and
 * frequency and supplies localized titles and raw names for scales and tools.
 */
namespace WaveStudio.Core.Spectral;

public static class SpectralScaleInfo
{
    public static IReadOnlyList<SpectralScale> All { get; } = [SpectralScale.Log, SpectralScale.Linear];
    public static IReadOnlyList<SpectralTool> Tools { get; } = [SpectralTool.Rectangle, SpectralTool.Brush, SpectralTool.Lasso];

    public static string RawName(this SpectralScale scale) => scale == SpectralScale.Log ? "log" : "linear";
    public static string Title(this SpectralScale scale) => scale == SpectralScale.Log ? Loc.L("Лог") : Loc.L("Линейная");
    /// <summary>
    /// Log maps LowFrequency to 0 and HighFrequency to 1, with frequencies below 1 treated as 1.
    /// Linear divides by HighFrequency, so 0 Hz is 0.
    /// </summary>
    public static double Position(this SpectralScale scale, double frequency)
        => scale == SpectralScale.Log
            ? Math.Log(Math.Max(1, frequency) / SpectralAnalysis.LowFrequency) / Math.Log(SpectralAnalysis.HighFrequency / SpectralAnalysis.LowFrequency)
            : frequency / SpectralAnalysis.HighFrequency;
    /// <summary>
    /// Inverse of Position. A linear result is never negative.
    /// </summary>
    public static double Frequency(this SpectralScale scale, double position)
        => scale == SpectralScale.Log ? SpectralAnalysis.LowFrequency * Math.Pow(SpectralAnalysis.HighFrequency / SpectralAnalysis.LowFrequency, position) : Math.Max(0, position * SpectralAnalysis.HighFrequency);
    /// <summary>
    /// y is clamped between top and bottom. Bottom gives position 0, the lowest frequency, and the
    /// Max(1, ...) avoids dividing by zero when top equals bottom.
    /// </summary>
    public static double FrequencyAtY(this SpectralScale scale, double y, double top, double bottom)
    {
        var constrained = Math.Min(Math.Max(y, top), bottom);
        return scale.Frequency((bottom - constrained) / Math.Max(1, bottom - top));
    }
    /// <summary>
    /// Position is clamped to 0..1, so frequencies outside the range land on the bottom or top
    /// edge.
    /// </summary>
    public static double Y(this SpectralScale scale, double frequency, double top, double bottom)
        => bottom - Math.Min(1, Math.Max(0, scale.Position(frequency))) * (bottom - top);
    /// <summary>
    /// Any value other than Rectangle or Brush gets the lasso title.
    /// </summary>
    public static string Title(this SpectralTool tool) => tool switch
    {
        SpectralTool.Rectangle => Loc.L("Прямоугольник"),
        SpectralTool.Brush => Loc.L("Кисть"),
        _ => Loc.L("Лассо"),
    };
}
