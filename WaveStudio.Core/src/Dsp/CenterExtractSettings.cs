/*
 * Parameterless construction gives the same Remove, 120 and 8000 defaults as the parameters.
 */
namespace WaveStudio.Core.Dsp;

public readonly record struct CenterExtractSettings(
    CenterMode Mode = CenterMode.Remove,
    double LowHz = 120,
    double HighHz = 8000)
{
    public CenterExtractSettings() : this(CenterMode.Remove, 120, 8000)
    {
    }
}
