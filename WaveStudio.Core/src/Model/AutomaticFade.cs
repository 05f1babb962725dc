namespace WaveStudio.Core.Model;

/// <summary>
/// Represents a value type record containing the computed fade envelope parameters.
/// </summary>
public readonly record struct AutomaticFade(double FadeIn = 0d, double FadeOut = 0d)
{
    /// <summary>
    /// Order matches the primary constructor: FadeIn first, then FadeOut.
    /// </summary>
    public void Deconstruct(out double FadeIn, out double FadeOut) =>
        (FadeIn, FadeOut) = (this.FadeIn, this.FadeOut);
}
