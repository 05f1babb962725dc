namespace WaveStudio.Core.Navigation;

/// <summary>Viewport snapshot: base width and optional pointer position.</summary>
public sealed record NavigationViewport
{
    /// <summary>
    /// Defaults to 900 when an object initializer omits it.
    /// </summary>
    public double BaseWidth { get; init; } = 900d;

    public double? PointerTime { get; init; }

    public double? PointerFraction { get; init; }
}
