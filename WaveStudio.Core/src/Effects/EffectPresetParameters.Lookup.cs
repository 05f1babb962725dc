using System.Collections.Immutable;

namespace WaveStudio.Core.Effects;

public static partial class EffectPresetParameters
{
    /// <summary>The parameter the preset declares under key, or null.</summary>
    public static EffectParameter? Parameter(EffectPreset preset, string key)
    {
        foreach (var parameter in Table[preset])
            if (parameter.Key == key) return parameter;
        return null;
    }

    /// <summary>
    /// Only the supplied values of keys the preset declares, each clamped to its range (a value
    /// that is not finite becomes the default), in ordinal key order. Absent keys stay absent, so
    /// they read as their defaults and an empty dictionary stays empty.
    /// </summary>
    public static ImmutableSortedDictionary<string, double> Sanitized(EffectPreset preset, IReadOnlyDictionary<string, double>? parameters)
    {
        var result = ImmutableSortedDictionary.CreateBuilder<string, double>(StringComparer.Ordinal);
        if (parameters is null) return result.ToImmutable();
        foreach (var (key, value) in parameters)
            if (Parameter(preset, key) is { } parameter) result[key] = parameter.Clamped(value);
        return result.ToImmutable();
    }
}
