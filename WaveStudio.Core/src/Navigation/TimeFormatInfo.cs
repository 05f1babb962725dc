using System;
using System.Collections.Generic;
using System.Linq;

namespace WaveStudio.Core.Navigation;

/// <summary>
/// Форматы показа времени: список, ключи, подписи и переход к следующему.
/// </summary>
public static class TimeFormatInfo
{
    /// <summary>Все форматы в порядке объявления.</summary>
    public static IReadOnlyList<TimeFormat> All { get; } = Enum.GetValues<TimeFormat>();

    /// <summary>Ключ формата: имя в нижнем регистре.</summary>
    public static string RawName(this TimeFormat format) => format.ToString().ToLowerInvariant();

    /// <summary>Разбор ключа; неизвестный ключ — <c>null</c>.</summary>
    public static TimeFormat? FromRawName(string raw)
        => All.Cast<TimeFormat?>().FirstOrDefault(f => f!.Value.RawName() == raw);

    /// <summary>Подпись формата для показа.</summary>
    public static string Title(this TimeFormat format) => format switch
    {
        TimeFormat.Clock => Loc.L("мм:сс.мс"),
        TimeFormat.Seconds => Loc.L("Секунды"),
        TimeFormat.Samples => Loc.L("Сэмплы"),
        _ => Loc.L("Такты и доли"),
    };

    /// <summary>Следующий формат по порядку, с конца — к началу.</summary>
    public static TimeFormat Next(this TimeFormat format)
        => All[((int)format + 1) % All.Count];
}
