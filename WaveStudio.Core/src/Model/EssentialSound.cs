using System.Collections.Immutable;
using WaveStudio.Core.Effects;

namespace WaveStudio.Core.Model;

/// <summary>How much of one processor an editor step uses (0 = untouched).</summary>
public readonly record struct EssentialAmount(bool Enabled = false, double Amount = 5)
{
    /// <summary>
    /// Without this constructor, `new()` would give the default struct with Amount 0. With it,
    /// every `= new()` below starts at Amount 5, though `default(EssentialAmount)` still has Amount
    /// 0.
    /// </summary>
    public EssentialAmount() : this(false, 5) { }

    /// <summary>0–1 wet amount the processor receives (0–10 significant scale).</summary>
    public double Wet => Enabled ? Math.Min(1, Math.Max(0, Amount / 10)) : 0;
}

/// <summary>
/// A track's essential-sound settings: per-type sliders and the insert slots
/// they occupy. The processing chain is derived from the sliders.
/// </summary>
public sealed record EssentialSound
{
    public static readonly ClosedRange TargetRange = new(-40, -5);

    public EssentialSound(SoundType type)
    {
        Type = type;
    }

    public SoundType Type { get; init; }

    public bool MatchLoudness { get; init; } = true;
    /// <summary>Loudness target, in LUFS.</summary>
    public double TargetLUFS { get; init; } = -16;

    public EssentialAmount ReduceNoise { get; init; } = new();
    public EssentialAmount ReduceRumble { get; init; } = new();
    public EssentialAmount RemoveHum { get; init; } = new();
    public int? HumFrequency { get; init; }              // 50 / 60
    public EssentialAmount Deess { get; init; } = new();
    public EssentialAmount Dynamics { get; init; } = new();
    public EssentialAmount Eq { get; init; } = new();
    public DialogueEQ EqPreset { get; init; }
    public EssentialAmount Enhance { get; init; } = new();
    public EssentialAmount Reverb { get; init; } = new();
    /// <summary>
    /// Starts from Amount 5 and overrides it to 0, so the pan begins centred.
    /// </summary>
    public EssentialAmount Panorama { get; init; } = new() { Amount = 0 };
    public bool DuckUnderDialogue { get; init; }

    /// <summary>Role raw name → slot id.</summary>
    public ImmutableSortedDictionary<string, Guid> SlotIds { get; init; } =
        ImmutableSortedDictionary<string, Guid>.Empty;

    /// <summary>A track's OWN essential-sound slots, from the record alone.</summary>
    public static System.Collections.Immutable.ImmutableHashSet<Guid> OwnedSlots(Track track) =>
        track.EssentialSound?.SlotIds.Values.ToImmutableHashSet() ?? [];

    /// <summary>Range checks the init path cannot enforce.</summary>
    public bool IsValid =>
        double.IsFinite(TargetLUFS) && TargetRange.Contains(TargetLUFS)
        && (new[] { ReduceNoise, ReduceRumble, RemoveHum, Deess, Dynamics, Eq, Enhance, Reverb })
           .All(a => double.IsFinite(a.Amount) && a.Amount >= 0 && a.Amount <= 10)
        && double.IsFinite(Panorama.Amount) && Panorama.Amount >= -10 && Panorama.Amount <= 10
        && (HumFrequency is null or 50 or 60)
        && SlotIds.Count <= EssentialSoundInfo.Roles.Count
        && SlotIds.Keys.All(k => EssentialSoundInfo.RoleFromRawName(k) is not null)
        && SlotIds.Values.Distinct().Count() == SlotIds.Count;

    /// <summary>Effects only: the pan derived from Panorama, in -1..1.</summary>
    public double? Pan => Type == SoundType.Effects && Panorama.Enabled
        ? Math.Max(-1, Math.Min(1, Panorama.Amount / 10))
        : null;

    /// <summary>
    /// DuckUnderDialogue has no effect unless the sound type allows ducking.
    /// </summary>
    public bool Ducks => EssentialSoundInfo.CanDuck(Type) && DuckUnderDialogue;

    /// <summary>
    /// The derived chain as text: role raw name, preset raw name, wet amount,
    /// in chain order.
    /// </summary>
    public IReadOnlyList<string> ChainSignature =>
        Chain.Select(c => $"{EssentialSoundInfo.RawName(c.Role)}:{Effects.EffectPresetInfo.RawName(c.Preset)}:{RoundTripText(c.Wet)}").ToList();

    /// <summary>Shortest round-trippable text; always carries a dot or exponent.</summary>
    private static string RoundTripText(double value)
    {
        // Invariant culture keeps the decimal separator a dot whatever the locale.
        var s = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // "R" prints 1 as "1", which becomes "1.0". 0.3 stays "0.3" and 1E-05 is kept as it is.
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }

    /// <summary>
    /// The derived ordered chain: each enabled processor with its wet amount.
    /// </summary>
    public IReadOnlyList<(EssentialRole Role, Effects.EffectPreset Preset, double Wet)> Chain
    {
        get
        {
            var result = new List<(EssentialRole, Effects.EffectPreset, double)>();
            // A type not listed here yields an empty chain.
            switch (Type)
            {
                case SoundType.Dialogue:
                    Add(EssentialRole.Denoise, EffectPreset.AutoDenoise, ReduceNoise);
                    Add(EssentialRole.Rumble, EffectPreset.LowCut, ReduceRumble);
                    // Any HumFrequency other than 60, including null, uses the 50 Hz preset.
                    Add(EssentialRole.Hum, HumFrequency == 60 ? EffectPreset.Dehum60 : EffectPreset.Dehum50, RemoveHum);
                    Add(EssentialRole.Deess, EffectPreset.Deesser, Deess);
                    Add(EssentialRole.Dynamics, EffectPreset.Compressor, Dynamics);
                    Add(EssentialRole.Eq, EssentialSoundInfo.Preset(EqPreset), Eq);
                    Add(EssentialRole.Enhance, EffectPreset.Bright, Enhance);
                    break;
                case SoundType.Effects:
                    Add(EssentialRole.Reverb, EffectPreset.Reverb, Reverb);
                    break;
                case SoundType.Ambience:
                    Add(EssentialRole.Reverb, EffectPreset.Hall, Reverb);
                    break;
            }
            return result;

            void Add(EssentialRole role, Effects.EffectPreset preset, EssentialAmount option)
            {
                // Only processors with a positive wet amount enter the chain. A disabled or zero
                // amount drops the processor, and Amount 3 gives Wet 0.3.
                if (option.Wet > 0) result.Add((role, preset, option.Wet));
            }
        }
    }

    /// <summary>
    /// Written by hand because record equality would compare SlotIds by reference. SequenceEqual
    /// compares the key/value pairs in sorted key order instead.
    /// </summary>
    public bool Equals(EssentialSound? other) =>
        other is not null
        && Type == other.Type
        && MatchLoudness == other.MatchLoudness
        && TargetLUFS.Equals(other.TargetLUFS)
        && ReduceNoise == other.ReduceNoise
        && ReduceRumble == other.ReduceRumble
        && RemoveHum == other.RemoveHum
        && HumFrequency == other.HumFrequency
        && Deess == other.Deess
        && Dynamics == other.Dynamics
        && Eq == other.Eq
        && EqPreset == other.EqPreset
        && Enhance == other.Enhance
        && Reverb == other.Reverb
        && Panorama == other.Panorama
        && DuckUnderDialogue == other.DuckUnderDialogue
        && SlotIds.SequenceEqual(other.SlotIds);

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal records always hash equally.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Type, TargetLUFS, EqPreset, HumFrequency, SlotIds.Count);
}
