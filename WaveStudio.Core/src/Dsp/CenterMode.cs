namespace WaveStudio.Core.Dsp;

/// <summary>What happens to the center of the stereo image.</summary>
public enum CenterMode { Keep, Remove }
