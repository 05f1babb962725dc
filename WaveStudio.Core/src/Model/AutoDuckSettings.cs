namespace WaveStudio.Core.Model;

/// <summary>
/// Defines the user-adjustable parameters for the automatic audio ducking feature.
/// </summary>
public sealed record AutoDuckSettings
{
    /// <summary>
    /// The gain reduction amount when ducking is active, in decibels (dB).
    /// </summary>
    public double DuckDB { get; init; } = -15.0;

    /// <summary>
    /// The audio level threshold in decibels (dB) that triggers ducking.
    /// </summary>
    public double ThresholdDB { get; init; } = -40.0;

    /// <summary>
    /// The duration of the fade-down effect in milliseconds (ms).
    /// </summary>
    public double FadeDownMS { get; init; } = 250.0;

    /// <summary>
    /// The duration of the fade-up effect in milliseconds (ms).
    /// </summary>
    public double FadeUpMS { get; init; } = 800.0;

    /// <summary>
    /// The duration for which the ducking effect is held once triggered, in milliseconds (ms).
    /// </summary>
    public double HoldMS { get; init; } = 600.0;
}
