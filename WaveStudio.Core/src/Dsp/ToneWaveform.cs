namespace WaveStudio.Core.Dsp;

/// <summary>The waveform of a generated tone.</summary>
public enum ToneWaveform { Sine, Square, Sawtooth, Triangle }
