using System.Collections.Immutable;
using System.Runtime.InteropServices;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Export;
using static WaveStudio.Core.Loc;

namespace WaveStudio.Core.Model;

#if false // repeat SoundType and DialogueEQ of Model/EditorEnums.cs, EssentialRole of Model/EssentialRole.cs
/// <summary>Тип шаблона. Сырое имя — имя члена в нижнем регистре.</summary>
public enum SoundType { Dialogue, Music, Effects, Ambience }

/// <summary>Тон диалога.</summary>
public enum DialogueEQ { Telephone, Podcast, Radio, WarmVoice }

/// <summary>Эффекты шаблона.</summary>
public enum EssentialRole { Rumble, NoiseReduction, HumRemoval, Deesser, DialogueEQ,
    Reverb, Filter, Compress, LoudnessNormalization }
#endif

public static class EssentialSoundInfo
{
    public static string RawName(this SoundType type) => type.ToString().ToLowerInvariant();

    /// <summary>
    /// An unknown raw name yields null rather than a default value.
    /// </summary>
    public static SoundType? SoundTypeFromRawName(string raw)
        => SoundTypes.Cast<SoundType?>().FirstOrDefault(t => t!.Value.RawName() == raw);

    public static string Title(this SoundType type) => type switch
    {
        SoundType.Dialogue => L("Диалог"),
        SoundType.Music => L("Музыка"),
        SoundType.Effects => L("Эффекты#sfx"),
        _ => L("Атмосфера"),
    };

    /// <summary>Тумблер дакинга доступен только музыке и атмосфере.</summary>
    public static bool CanDuck(this SoundType type) => (type == SoundType.Music) || (type == SoundType.Ambience);

    /// <summary>
    /// The raw names are fixed strings, so renaming a member does not change stored values;
    /// WarmVoice keeps its camel case.
    /// </summary>
    public static string RawName(this DialogueEQ eq) => eq switch
    {
        DialogueEQ.Podcast => "podcast",
        DialogueEQ.Radio => "radio",
        DialogueEQ.WarmVoice => "warmVoice",
        _ => "telephone",
    };

    public static DialogueEQ? DialogueEQFromRawName(string raw)
        => DialogueEQs.Cast<DialogueEQ?>().FirstOrDefault(e => e!.Value.RawName() == raw);

    public static string Title(this DialogueEQ eq) => eq switch
    {
        DialogueEQ.Podcast => L("Подкаст"),
        DialogueEQ.Radio => L("Радио"),
        DialogueEQ.WarmVoice => L("Тёплый голос"),
        _ => L("Телефон"),
    };

    public static EffectPreset Preset(this DialogueEQ eq) => eq switch
    {
        DialogueEQ.Podcast => EffectPreset.Voice,
        DialogueEQ.Radio => EffectPreset.Bright,
        DialogueEQ.WarmVoice => EffectPreset.Warm,
        _ => EffectPreset.Telephone,
    };

    public static string RawName(this EssentialRole role) => role.ToString().ToLowerInvariant();

    public static EssentialRole? RoleFromRawName(string raw)
        => Roles.Cast<EssentialRole?>().FirstOrDefault(r => r!.Value.RawName() == raw);

    public static IReadOnlyList<SoundType> SoundTypes { get; } = Enum.GetValues<SoundType>();
    public static IReadOnlyList<DialogueEQ> DialogueEQs { get; } = Enum.GetValues<DialogueEQ>();
    public static IReadOnlyList<EssentialRole> Roles { get; } = Enum.GetValues<EssentialRole>();
}

/// <summary>
/// Утилиты-устройства шаблонов. Раскладывает стек клипа до <see cref="RackLimit"/> слотов: свои
/// лежат головой, чужие — хвостом в прежнем порядке. Слоты группы лежат в
/// <see cref="EssentialSound.SlotIds"/>.
/// </summary>
public static class EssentialSoundEngine
{
    /// <summary>Предел слотов в стеке клипа.</summary>
    public const int RackLimit = 8;

    /// <summary>
    /// Усиление, которое доводит интегральную громкость трека до <paramref name="target"/>,
    /// в пределах −60…+12 дБ; null, если громкость не измерена.
    /// </summary>
    public static double? MatchedGain(Track track, double target)
    {
        double? integrated = RackRenderer.Render(track).Integrated(); if (!integrated.HasValue) return null;
        // Example: a target of −16 with a measured −23 gives +7 dB, while a measured −40 would
        // give +24, which is capped at +12.
        return Math.Max(Lane.GainRange.Lower, Math.Min(Lane.GainRange.Upper, target - integrated.GetValueOrDefault()));
    }

    /// <summary>
    /// Перестраивает стек клипа по шаблону: слоты прежнего и нового шаблона заменяются цепочкой
    /// нового, чужие слоты идут следом. Без шаблона остаются только чужие слоты.
    /// </summary>
    public static (ImmutableArray<EffectSlot> Rack, EssentialSound? Owned) Apply(
        EssentialSound? settings, EssentialSound? previous, IReadOnlyList<EffectSlot> rack)
    {
        // Slots of both the previous and the new template count as owned, so switching templates
        // removes the old chain instead of leaving it among the foreign slots.
        var owned = new HashSet<Guid>();
        if (previous != null) owned.UnionWith(previous.SlotIds.Values);
        if (settings != null) owned.UnionWith(settings.SlotIds.Values);
        var foreign = rack.Where(s => !owned.Contains(s.Id)).ToList();
        if (settings == null) return (ImmutableCollectionsMarshal.AsImmutableArray(foreign.ToArray()), null);
        var ids = settings.SlotIds.ToBuilder();
        var own = new List<EffectSlot>();
        foreach (var (role, preset, amount) in settings.Chain)
        {
            var raw = role.RawName();
            // Reusing the stored id for a role keeps the slot identity stable across rebuilds, so
            // a user's bypass state on that slot carries over.
            var id = ids.TryGetValue(raw, out var prev) ? prev : Guid.NewGuid();
            ids[raw] = id;
            // New slots, and ids missing from the rack, start enabled.
            var enabled = rack.FirstOrDefault(s => s.Id == id)?.Enabled ?? true;
            own.Add(new EffectSlot(id, preset, enabled, amount));
        }
        // The limit is checked after the chain is built, so an oversized rack throws and the
        // caller's rack and settings stay unchanged.
        if (own.Count + foreign.Count > RackLimit) throw new StudioException(L("В цепочке эффектов не хватает слотов: удалите лишние эффекты клипа."));
        // The returned settings carry the updated role-to-id map; store them as the next
        // "previous" or later rebuilds will not recognise these slots.
        return ([.. own, .. foreign], settings with { SlotIds = ids.ToImmutable() });
    }

    /// <summary>Фронты тумблера <c>Ducks</c>: (включился, выключился).</summary>
    public static (bool On, bool Off) DuckingChange(EssentialSound? previous, EssentialSound? settings)
    {
        bool was = previous?.Ducks == true, now = settings?.Ducks == true;
        // Both flags are false when nothing changes; a null template counts as ducking off.
        return (!was && now, was && !now);
    }

    /// <summary>Частота сетевого фона (50 или 60 Гц) по первым 30 секундам: сравнивает мощность
    /// первых трёх гармоник алгоритмом Гёрцеля. Пустое аудио — 50 Гц.</summary>
    public static int DetectHum(AudioData audio)
    {
        const int sampleRate = AudioData.SampleRate;
        // Only the first 30 seconds at 48 kHz are analysed, which is 1,440,000 frames, so long
        // files cost no more than that.
        const int limit = sampleRate * 30;
        int count = Math.Min(audio.Count, limit);
        if (count <= 0) return 50;
        var mono = new float[count];
        // The channels are summed rather than averaged; scaling does not change which sum is
        // larger.
        for (int i = 0; i < count; i++) mono[i] = audio.Left[i] + audio.Right[i];
        double Power(double frequency)
        {
            double c = 2 * Math.Cos(2 * Math.PI * frequency / sampleRate), s0 = 0, s1 = 0;
            foreach (float x in mono)
            {
                double s = x + c * s0 - s1;
                s1 = s0; s0 = s;
            }
            // The Goertzel power comes from the last two filter states; its magnitude grows with
            // the sample count, so only the comparison between the two sums carries meaning.
            return (s0 * s0) + (s1 * s1) - (c * s0 * s1);
        }
        var p50 = Power(50) + Power(100) + Power(150);
        var p60 = Power(60) + Power(120) + Power(180);
        // A tie, including all-silent input, resolves to 50 Hz.
        return p60 > p50 ? 60 : 50;
    }
}
