/*
 * Defines immutable records for an effect slot and for a named favorite holding an ordered list of
 * slots, with value equality that compares parameter maps and slot arrays element by element
 * instead of by reference.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace WaveStudio.Core.Effects;

/// <summary>
/// A single effect instance inside a chain.
/// </summary>
public sealed record EffectSlot(
    Guid Id,
    EffectPreset Preset,
    bool Enabled = true,
    double Wet = 1.0,
    ImmutableSortedDictionary<string, double>? Params = null)
{
    /// <summary>
    /// Only IsValid checks this limit; construction accepts any number of parameters.
    /// </summary>
    public const int MaxParams = 64;

    public EffectSlot(EffectPreset preset)
        : this(Guid.NewGuid(), preset, true, 1.0, null)
    {
    }

    /// <summary>
    /// A null Params reads as empty, so equality and hashing treat null and empty maps alike.
    /// </summary>
    public ImmutableSortedDictionary<string, double> Parameters =>
        Params ?? ImmutableSortedDictionary<string, double>.Empty;

    /// <summary>
    /// For example, Wet 1.5 or any parameter set to infinity makes the slot invalid.
    /// </summary>
    public bool IsValid =>
        Wet is >= 0.0 and <= 1.0 && double.IsFinite(Wet) &&
        Parameters.Count <= MaxParams &&
        Parameters.Values.All(double.IsFinite);

    /// <summary>
    /// Both maps are key-sorted, so equal contents enumerate in the same order for SequenceEqual.
    /// </summary>
    public bool Equals(EffectSlot? other) =>
        other is not null &&
        Id == other.Id &&
        Preset == other.Preset &&
        Enabled == other.Enabled &&
        Wet.Equals(other.Wet) &&
        Parameters.SequenceEqual(other.Parameters);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(Preset);
        hash.Add(Enabled);
        hash.Add(Wet);
        // Sorted enumeration keeps the hash consistent with Equals.
        foreach (var (key, value) in Parameters)
        {
            hash.Add(key);
            hash.Add(value);
        }
        return hash.ToHashCode();
    }
}

/// <summary>
/// A named, ordered collection of slots.
/// </summary>
public sealed record EffectFavorite(
    Guid Id,
    string Name,
    ImmutableArray<EffectSlot> Slots)
{
    public EffectFavorite(string name, ImmutableArray<EffectSlot> slots)
        : this(Guid.NewGuid(), name, slots)
    {
    }

    public bool Equals(EffectFavorite? other) =>
        other is not null &&
        Id == other.Id &&
        Name == other.Name &&
        Slots.SequenceEqual(other.Slots);

    /// <summary>
    /// Hashing only the slot count still agrees with Equals, since equal favorites have equal
    /// lengths.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Name, Slots.Length);
}
