namespace WaveStudio.Core.Dsp;

/// <summary>The spectral color of noise.</summary>
public enum NoiseColor { White, Pink, Brown }
