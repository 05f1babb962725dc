namespace WaveStudio.Core.Dsp;

public static class EQBandKindInfo
{
    /// <summary>True for every shape that carries a gain value.</summary>
    public static bool HasGain(this EQBandKind kind) =>
        kind is EQBandKind.Peak or EQBandKind.LowShelf or EQBandKind.HighShelf;
}
