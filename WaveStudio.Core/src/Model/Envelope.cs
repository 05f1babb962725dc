/*
 * Defines a low/high pair per bin and a record of volume and pan automation points, compared by
 * element sequence.
 */
using System.Collections.Immutable;

namespace WaveStudio.Core.Model;

public readonly record struct EnvelopeBin(float Low, float High);

/// <summary>
/// Explicit user dynamics of one Handle.
/// </summary>
public sealed record HandleEnvelopes(
    ImmutableArray<AutomationPoint> Volume,
    ImmutableArray<AutomationPoint> Pan)
{
    public bool Equals(HandleEnvelopes? other) =>
        other is not null &&
        Volume.SequenceEqual(other.Volume) &&
        Pan.SequenceEqual(other.Pan);

    /// <summary>
    /// Hashing only the lengths stays consistent with Equals, because element-equal arrays always
    /// share lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Volume.Length, Pan.Length);
}
