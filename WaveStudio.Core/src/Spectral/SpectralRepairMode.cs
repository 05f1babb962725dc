namespace WaveStudio.Core.Spectral;

/// <summary>How the repair acts on the masked bins: either
/// <see cref="SpectralRepairMode.Heal"/>, or
/// <see cref="SpectralRepairMode.Attenuate"/> by a number of decibels.</summary>
public readonly record struct SpectralRepairMode
{
    /// <summary>
    /// Attenuate does not enforce these bounds.
    /// </summary>
    public const double MinAttenuation = 3, MaxAttenuation = 60;

    public bool IsHeal
    {
        get;
        private init;
    }

    /// <summary>
    /// Heal leaves this at 0. default(SpectralRepairMode) is attenuation by 0 dB, not Heal.
    /// </summary>
    public double AttenuationDB
    {
        get;
        private init;
    }

    /// <summary>Heal mode, with no attenuation.</summary>
    public static SpectralRepairMode Heal => new()
    {
        IsHeal = true
    };

    /// <summary>Attenuation by <paramref name="dB"/>, meant to lie in
    /// [<see cref="MinAttenuation"/>, <see cref="MaxAttenuation"/>]. The
    /// value is stored as given; equality compares it exactly.</summary>
    public static SpectralRepairMode Attenuate(double dB) => new()
    {
        AttenuationDB = dB
    };
}
