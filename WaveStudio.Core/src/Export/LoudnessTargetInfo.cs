namespace WaveStudio.Core.Export;

/// <summary>
/// Тексты и параметры целей громкости. RawName сохраняется в проект и стабилен,
/// поэтому локализованные тексты в нём не хранятся.
/// </summary>
public static class LoudnessTargetInfo
{
    /// <summary>
    /// Saved projects store this lowercase enum name, so renaming an enum member breaks FromRawName
    /// for old files.
    /// </summary>
    public static string RawName(this LoudnessTarget target) => target.ToString().ToLowerInvariant();

    /// <summary>
    /// Строгое обратное RawName: для неизвестного имени цели возвращает null.
    /// </summary>
    public static LoudnessTarget? FromRawName(string raw) =>
        All.Cast<LoudnessTarget?>().FirstOrDefault(t => t!.Value.RawName() == raw);

    /// <summary>Полный текст для пункта меню.</summary>
    public static string Title(this LoudnessTarget target) => target switch
    {
        LoudnessTarget.None => Loc.L("Без изменений"),
        LoudnessTarget.Peak => Loc.L("Пик −1 dBFS"),
        LoudnessTarget.Streaming => Loc.L("Стриминг −14 LUFS"),
        LoudnessTarget.Podcast => Loc.L("Подкаст −16 LUFS"),
        LoudnessTarget.Ebu => "EBU R128 −23 LUFS",
        _ => "ATSC A/85 −24 LUFS",
    };

    /// <summary>
    /// None and Peak have no LUFS level, so FaderGain handles Peak separately.
    /// </summary>
    public static double? Lufs(this LoudnessTarget target) => target switch
    {
        LoudnessTarget.Streaming => -14,
        LoudnessTarget.Podcast => -16,
        LoudnessTarget.Ebu => -23,
        LoudnessTarget.Atsc => -24,
        _ => null,
    };

    /// <summary>Потолок пика цели в dBFS.</summary>
    public static double Ceiling(this LoudnessTarget target) =>
        target == LoudnessTarget.Atsc ? -2 : -1;

    /// <summary>
    /// The order follows the enum declaration, and FromRawName takes the first match.
    /// </summary>
    public static IReadOnlyList<LoudnessTarget> All { get; } = System.Enum.GetValues<LoudnessTarget>();
}
