/*
 * Defines the adjustable parameters of every effect preset and reads their values from a user
 * dictionary. Build lists each preset's parameters with range, default, unit and log flag. Static
 * initialization turns those lists into the frozen Table and then derives Defaults from it, once
 * for each preset in EffectPresetInfo.All. Parameters and DefaultParams only look up those maps,
 * and effect code such as EQDesign.Sections calls Value to read a setting, so the keys here must
 * match the strings passed to Value.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Effects;

/// <summary>
/// Параметры preset-эффекта: диапазоны и значения по умолчанию.
/// Владелец диапазонов — Core: редактор только рисует ползунки по ним, формула
/// эффекта только ограничивает через них.
/// </summary>
public static partial class EffectPresetParameters
{
    /// <summary>Параметры preset — владелец диапазонов, редактор только рисует ползунки по ним.</summary>
    public static IReadOnlyList<EffectParameter> Parameters(this EffectPreset preset)
        => Table[preset];

    /// <summary>Значения по умолчанию по ключам.</summary>
    public static ImmutableSortedDictionary<string, double> DefaultParams(this EffectPreset preset)
        => Defaults[preset];

    /// <summary>Значение параметра: из словаря с ограничением диапазоном владельца.</summary>
    public static double Value(this EffectPreset preset, string key, IReadOnlyDictionary<string, double>? parameters)
    {
        // A null dictionary and a missing key both give null rather than 0, so the declared
        // parameter's Clamped decides what an absent value becomes.
        double? value = parameters is not null && parameters.TryGetValue(key, out double v) ? v : null;
        // A key declared for this preset goes through that parameter's Clamped. An undeclared key
        // returns the raw value, or 0 when absent, with no range applied. For example, Compressor
        // "threshold" = -80 is passed to Clamped of the -60..0 parameter, while an undeclared
        // "foo" = 5 comes back as 5.
        return Parameter(preset, key) is { } p ? p.Clamped(value) : value ?? 0;
    }

    /// <summary>
    /// This helper keeps Build's lists short. Switch parameters use the constructor directly
    /// because they need isSwitch.
    /// </summary>
    private static EffectParameter P(string key, string title, double min, double max, double value,
        string unit = "", bool log = false) => new(key, title, min, max, value, unit, log);

    /// <summary>
    /// Every preset in All gets an entry, and a preset without a case in Build maps to an empty
    /// array, so Parameters does not throw for any enum member.
    /// </summary>
    private static readonly FrozenDictionary<EffectPreset, ImmutableArray<EffectParameter>> Table =
        EffectPresetInfo.All.ToFrozenDictionary(p => p, p => Build(p).ToImmutableArray());

    /// <summary>
    /// This initializer reads Table, so it must stay declared after Table: static fields initialize
    /// in textual order, and a swap would make it find Table null. Each map holds one ordinally
    /// sorted key per parameter.
    /// </summary>
    private static readonly FrozenDictionary<EffectPreset, ImmutableSortedDictionary<string, double>> Defaults =
        EffectPresetInfo.All.ToFrozenDictionary(
            p => p,
            p => Table[p].ToImmutableSortedDictionary(x => x.Key, x => x.DefaultValue, StringComparer.Ordinal));

    /// <summary>
    /// Value clamps against the keys and ranges declared here, so renaming a key changes which
    /// dictionary entry the effect code reads.
    /// </summary>
    private static EffectParameter[] Build(EffectPreset preset) => preset switch
    {
        EffectPreset.Voice =>
        [
            P("lowCut", Loc.L("Срез НЧ"), 40, 300, 85, "Hz", log: true),
            P("presence", Loc.L("Подъём присутствия"), 0, 8, 2.5, "dB"),
        ],
        EffectPreset.Compressor =>
        [
            P("threshold", Loc.L("Порог"), -60, 0, -20, "dB"),
            P("headroom", Loc.L("Запас"), 0.1, 40, 8, "dB"),
            P("attack", Loc.L("Атака"), 0.1, 200, 5, "ms", log: true),
            P("release", Loc.L("Восстановление"), 10, 3000, 120, "ms", log: true),
            P("makeup", Loc.L("Усиление на выходе"), -20, 20, 0, "dB"),
        ],
        EffectPreset.Limiter =>
        [
            P("ceiling", Loc.L("Потолок"), -12, 0, -1, "dB"),
            P("release", Loc.L("Восстановление"), 10, 1000, 50, "ms", log: true),
        ],
        EffectPreset.Reverb => [P("mix", Loc.L("Микс"), 0, 100, 18, "%")],
        EffectPreset.Hall => [P("mix", Loc.L("Микс"), 0, 100, 28, "%")],
        EffectPreset.Cathedral => [P("mix", Loc.L("Микс"), 0, 100, 34, "%")],
        EffectPreset.Echo =>
        [
            P("delay", Loc.L("Задержка"), 20, 2000, 270, "ms", log: true),
            P("feedback", Loc.L("Обратная связь"), 0, 90, 32, "%"),
            P("mix", Loc.L("Микс"), 0, 100, 26, "%"),
            P("lowPass", Loc.L("ФНЧ"), 1000, 20000, 9500, "Hz", log: true),
        ],
        EffectPreset.Chorus =>
        [
            P("rate", Loc.L("Частота#rate"), 0.1, 5, 0.7, "Hz", log: true),
            P("depth", Loc.L("Глубина"), 1, 15, 6, "ms"),
            P("feedback", Loc.L("Обратная связь"), 0, 70, 0, "%"),
            P("mix", Loc.L("Микс"), 0, 100, 35, "%"),
        ],
        EffectPreset.Flanger =>
        [
            P("rate", Loc.L("Частота#rate"), 0.05, 5, 0.25, "Hz", log: true),
            P("depth", Loc.L("Глубина"), 0.1, 1.4, 1.2, "ms"),
            P("feedback", Loc.L("Обратная связь"), 0, 90, 35, "%"),
            P("mix", Loc.L("Микс"), 0, 100, 50, "%"),
        ],
        EffectPreset.Distortion =>
        [
            P("preGain", Loc.L("Предусиление"), -40, 20, -6, "dB"),
            P("mix", Loc.L("Микс"), 0, 100, 45, "%"),
        ],
        EffectPreset.LowCut =>
        [
            P("frequency", Loc.L("Частота среза"), 20, 500, 100, "Hz", log: true),
        ],
        EffectPreset.Dehum50 or EffectPreset.Dehum60 =>
        [
            P("depth", Loc.L("Глубина"), 0, 40, 30, "dB"),
        ],
        EffectPreset.Telephone =>
        [
            P("low", Loc.L("Нижняя граница"), 100, 1000, 300, "Hz", log: true),
            P("high", Loc.L("Верхняя граница"), 1500, 8000, 3400, "Hz", log: true),
        ],
        EffectPreset.Warm =>
        [
            P("frequency", Loc.L("Частота"), 60, 500, 180, "Hz", log: true),
            P("gain", Loc.L("Усиление"), -6, 9, 3, "dB"),
        ],
        EffectPreset.Bright =>
        [
            P("frequency", Loc.L("Частота"), 1000, 10000, 3200, "Hz", log: true),
            P("gain", Loc.L("Усиление"), -6, 9, 2.5, "dB"),
        ],
        EffectPreset.Deesser =>
        [
            P("sensitivity", Loc.L("Чувствительность"), 0, 100, 50, "%"),
            P("depth", Loc.L("Глубина"), 1, 24, 10, "dB"),
            P("low", Loc.L("Нижняя граница полосы"), 2000, 9000, 4500, "Hz", log: true),
        ],
        EffectPreset.Leveler =>
        [
            P("target", Loc.L("Целевой уровень"), -30, -6, -18, "dB"),
            P("maxGain", Loc.L("Максимальное усиление"), 1, 24, 12, "dB"),
        ],
        EffectPreset.ParametricEQ =>
        [
            .. EQDesign.ParametricBands.SelectMany(band =>
            {
                // Each band's keys come from band.Key and match the ones Sections passes to Value.
                // The on-switch ranges 0..1 and takes its default from Enabled, and Sections
                // treats a value below 0.5 as off.
                var parameters = new List<EffectParameter>
                {
                    new(band.Key("on"), Loc.L("{0}: вкл", band.Title), 0, 1, band.Enabled ? 1 : 0, isSwitch: true),
                    P(band.Key("f"), Loc.L("{0}: частота", band.Title), 20, 20000, band.Frequency, "Hz", log: true),
                };
                // Gain exists only for kinds where HasGain is true, and Sections reads "g" only
                // for those kinds. Its default of 0 means Sections skips such a band until the
                // gain moves beyond 1e-6.
                if (EQBandKindInfo.HasGain(band.Kind))
                    parameters.Add(P(band.Key("g"), Loc.L("{0}: усиление", band.Title), -18, 18, 0, "dB"));
                // The default Q comes from the band spec, for example 1.0 for the peaks and 0.707
                // for the shelves and filters.
                parameters.Add(P(band.Key("q"), Loc.L("{0}: добротность", band.Title), 0.1, 10, band.Q, log: true));
                // List order (switch, frequency, gain, Q) is the order in which each band's
                // parameters appear in Parameters and so in the editor.
                return parameters;
            }),
        ],
        EffectPreset.GraphicEQ =>
        [
            .. EQDesign.GraphicFrequencies.Select((_, i) =>
                P($"g{i}", EQDesign.GraphicLabels[i], -12, 12, 0, "dB")),
        ],
        EffectPreset.AutoDenoise =>
        [
            P("strength", Loc.L("Сила подавления"), 0, 100, 70, "%"),
        ],
        _ => [],
    };
}
