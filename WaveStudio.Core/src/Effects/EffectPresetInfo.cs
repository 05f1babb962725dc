namespace WaveStudio.Core.Effects;

/// <summary>
/// Сведения о preset-эффектах: идентификаторы, названия и списки.
/// </summary>
public static class EffectPresetInfo
{
    /// <summary>Эквалайзер-пресет: параметрический и графический; расчёт — в <c>EQDesign</c>.</summary>
    public static bool IsEqualizer(this EffectPreset preset) => preset is EffectPreset.ParametricEQ or EffectPreset.GraphicEQ;

    /// <summary>Идентификатор эффекта: имя члена enum со строчной первой буквой;
    /// для четырёх пресетов идентификаторы зафиксированы явно.</summary>
    public static string RawName(this EffectPreset preset) => preset switch
    {
        EffectPreset.Dehum50 => "dehum50",
        EffectPreset.Dehum60 => "dehum60",
        EffectPreset.ParametricEQ => "parametricEQ",
        EffectPreset.GraphicEQ => "graphicEQ",
        _ => char.ToLowerInvariant(preset.ToString()[0]) + preset.ToString()[1..],
    };

    /// <summary>Обратное отображение идентификатора в пресет; без совпадения — <c>null</c>.</summary>
    public static EffectPreset? FromRawName(string raw) =>
        All.Cast<EffectPreset?>().FirstOrDefault(p => p!.Value.RawName() == raw);

    /// <summary>Локализованное название эффекта для заголовка диалога и списка операций
    /// истории.</summary>
    public static string Title(this EffectPreset preset) => preset switch
    {
        EffectPreset.Voice => Loc.L("Чёткая речь"),
        EffectPreset.Deesser => Loc.L("Де-эссер"),
        EffectPreset.Leveler => Loc.L("Выравнивание речи"),
        EffectPreset.LowCut => Loc.L("Убрать низкий гул"),
        EffectPreset.Dehum50 => Loc.L("Убрать фон сети 50 Гц"),
        EffectPreset.Dehum60 => Loc.L("Убрать фон сети 60 Гц"),
        EffectPreset.Telephone => Loc.L("Телефон"),
        EffectPreset.Warm => Loc.L("Тёплый тембр"),
        EffectPreset.Bright => Loc.L("Больше ясности"),
        EffectPreset.Compressor => Loc.L("Компрессор"),
        EffectPreset.Limiter => Loc.L("Лимитер −1 dB"),
        EffectPreset.Reverb => Loc.L("Комната"),
        EffectPreset.Hall => Loc.L("Большой зал"),
        EffectPreset.Cathedral => Loc.L("Собор"),
        EffectPreset.Echo => Loc.L("Эхо"),
        EffectPreset.Chorus => Loc.L("Хорус"),
        EffectPreset.Flanger => Loc.L("Флэнжер"),
        EffectPreset.Distortion => Loc.L("Дисторшн"),
        EffectPreset.Invert => Loc.L("Инверсия фазы"),
        EffectPreset.AutoDenoise => Loc.L("Адаптивное шумоподавление"),
        EffectPreset.ParametricEQ => Loc.L("Параметрический эквалайзер"),
        EffectPreset.GraphicEQ => Loc.L("Графический эквалайзер (10 полос)"),
        _ => preset.ToString(),
    };

    /// <summary>Все пресеты в порядке объявления.</summary>
    public static IReadOnlyList<EffectPreset> All { get; } = Enum.GetValues<EffectPreset>();

    /// <summary>Все пресеты, кроме эквалайзеров.</summary>
    public static IReadOnlyList<EffectPreset> ProcessingCases { get; } = [.. All.Where(p => !p.IsEqualizer())];
}
