namespace WaveStudio.Core.Dsp;

/// <summary>The filter shape of an equalizer band.</summary>
public enum EQBandKind { HighPass, LowShelf, Peak, HighShelf, LowPass }
