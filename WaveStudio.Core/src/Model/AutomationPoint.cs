namespace WaveStudio.Core.Model;

/// <summary>One automation breakpoint: a time and a value.</summary>
public readonly record struct AutomationPoint(double Time, double Value);
