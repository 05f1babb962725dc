namespace WaveStudio.Core.Navigation;

/// <summary>How the editor renders positions.</summary>
public enum TimeFormat { Clock, Seconds, Samples, Bars }
