using System;

namespace WaveStudio.Core.Navigation;

/// <summary>Pointer-relative zoom: which source position stayed pinned on screen.</summary>
public sealed record ZoomFocus(double Time, double Fraction)
{
    /// <summary>Distinct focus token; part of value equality.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
}
