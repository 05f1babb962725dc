namespace WaveStudio.Core.Spectral;

/// <summary>Frequency axis style: linear or logarithmic.</summary>
public enum SpectralScale
{
    /// <summary>
    /// Linear is the zero value, so default(SpectralScale) and default(SpectralDisplay) yield
    /// Linear, unlike the SpectralDisplay constructors.
    /// </summary>
    Linear,
    /// <summary>
    /// Both SpectralDisplay constructors use Log when no scale is passed.
    /// </summary>
    Log
}

/// <summary>Display parameters for a spectral view.</summary>
/// <param name="Scale">Frequency axis scale.</param>
/// <param name="DynamicRange">
/// Display dynamic range in dB: values at or below <c>0 dB − DynamicRange</c> map
/// to black. <see cref="MinRange"/>–<see cref="MaxRange"/>; default 66.
/// </param>
public readonly record struct SpectralDisplay(
    SpectralScale Scale = SpectralScale.Log,
    double DynamicRange = 66.0)
{
    /// <summary>Minimum display dynamic range in dB (spec: 40–120 dB).</summary>
    public const double MinRange = 40.0;

    /// <summary>Maximum display dynamic range in dB (spec: 40–120 dB).</summary>
    public const double MaxRange = 120.0;

    /// <summary>Creates display parameters with the default scale and range.</summary>
    public SpectralDisplay() : this(SpectralScale.Log, 66.0)
    {
    }
}
