namespace WaveStudio.Core.Spectral;

/// <summary>
/// Time–frequency point (Hz, not mel) used by overlays such as markers,
/// selections and regions.
/// </summary>
/// <param name="Time">Time in seconds.</param>
/// <param name="Frequency">Frequency in Hz.</param>
public readonly record struct SpectralPoint(double Time, double Frequency);
