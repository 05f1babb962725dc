// SCAFFOLD: replaced by the real lookup (issue "Core: the missing halves").
namespace WaveStudio.Core.Effects;

public static partial class EffectPresetParameters
{
    public static EffectParameter? Parameter(EffectPreset preset, string key) => throw new NotImplementedException("SCAFFOLD");
    public static System.Collections.Immutable.ImmutableSortedDictionary<string, double> Sanitized(EffectPreset preset, IReadOnlyDictionary<string, double>? parameters) => throw new NotImplementedException("SCAFFOLD");
}
