/*
 * Immutable detection and repair settings whose defaults apply unless overridden through init-only
 * properties, for example with a with-expression.
 */
namespace WaveStudio.Core.Diagnostics;

/// <summary>Detection / repair settings.</summary>
public sealed record DiagnosticSettings
{
    // --- Clicks ---
    /// <summary>0..1.</summary>
    public double ClickSensitivity { get; init; } = 0.5;

    // --- Clipping ---
    public double ClipThresholdDB { get; init; } = -0.1;
    public int ClipMinRun { get; init; } = 3;

    // --- Declip ---
    public double DeclipHeadroomDB { get; init; }

    // --- Silence ---
    public double SilenceThresholdDB { get; init; } = -50;
    public double SilenceMinDuration { get; init; } = 0.5;
    public bool SilenceDelete { get; init; } = true;       // else mute
    /// <summary>
    /// Defaults to 0.2, smaller than the 0.5 SilenceMinDuration default.
    /// </summary>
    public double SilenceKeepPause { get; init; } = 0.2;
}
