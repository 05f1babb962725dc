using System.Globalization;

namespace WaveStudio.Core.Navigation;

/// <summary>
/// Вывод времени в выбранном формате: такты считаются через сетку проекта,
/// clock, секунды и сэмплы — через абсолютное время.
/// </summary>
public static class TimeFormatter
{
    private static BeatGrid Resolve(BeatGrid? grid) => grid ?? new BeatGrid();

    /// <summary>
    /// Время в формате для показа; числа пишутся в инвариантной культуре,
    /// отрицательное и не конечное время считается нулём.
    /// </summary>
    public static string Format(double time, TimeFormat format, BeatGrid? grid = null)
    {
        BeatGrid g = Resolve(grid);
        double seconds = double.IsFinite(time) ? System.Math.Max(0, time) : 0;
        switch (format)
        {
            case TimeFormat.Clock:
                {
                    // Milliseconds are rounded once, so minutes, seconds and milliseconds stay
                    // consistent; e.g. 75.4567 s gives 75457 ms, "01:15.457". Minutes do not wrap
                    // at an hour.
                    long ms = (long)Num.Rounded(seconds * 1000);
                    return string.Create(CultureInfo.InvariantCulture,
                        $"{ms / 60_000:00}:{ms / 1000 % 60:00}.{ms % 1000:000}");
                }
            case TimeFormat.Seconds:
                {
                    long ms = (long)Num.Rounded(seconds * 1000);
                    return string.Create(CultureInfo.InvariantCulture,
                        $"{ms / 1000}.{ms % 1000:000}");
                }
            case TimeFormat.Samples:
                {
                    // Samples are always counted at 48000 Hz here, whatever rate the session uses.
                    long samples = (long)Num.Rounded(seconds * AudioData.SampleRate);
                    return samples.ToString(CultureInfo.InvariantCulture);
                }
            default:
                {
                    // Time is rounded to hundredths of a beat before splitting; e.g. 2.5 s at 0.5
                    // s per beat and 4 beats per bar gives 500 centibeats, "2:2.00".
                    long centiBeats = (long)Num.Rounded(seconds / g.SecondsPerBeat * 100);
                    long beats = centiBeats / 100;
                    return string.Create(CultureInfo.InvariantCulture,
                        $"{beats / g.BeatsPerBar + 1}:{beats % g.BeatsPerBar + 1}.{centiBeats % 100:00}");
                }
        }
    }

    /// <summary>
    /// Длительность (выделения) для показа: такты — те же доли сотых,
    /// но счёт тактов и долей с нуля; clock и сэмплы считаются от
    /// секунд как от точки 0:00; секунды получают подпись.
    /// </summary>
    public static string Duration(double length, TimeFormat format, BeatGrid? grid = null)
    {
        BeatGrid g = Resolve(grid);
        if (format == TimeFormat.Bars)
        {
            // Durations count bars and beats from zero, so one full bar shows as "1:0.00" rather
            // than "2:1.00".
            double seconds = double.IsFinite(length) ? System.Math.Max(0, length) : 0;
            long centiBeats = (long)Num.Rounded(seconds / g.SecondsPerBeat * 100);
            long beats = centiBeats / 100;
            return string.Create(CultureInfo.InvariantCulture,
                $"{beats / g.BeatsPerBar}:{beats % g.BeatsPerBar}.{centiBeats % 100:00}");
        }
        if (format == TimeFormat.Seconds)
        {
            // The grid is not passed because the seconds format ignores it.
            return Format(length, TimeFormat.Seconds) + Loc.L(" с");
        }
        return Format(length, format, g);
    }

    /// <summary>
    /// Подпись отметки линейки с шагом <paramref name="step"/>: сэмплы и
    /// clock — как в <see cref="Format"/>; секунды — с числом знаков по шагу;
    /// такты — полностью при шаге меньше доли, номером такта при шаге от такта
    /// на его первой доле, иначе — тактом и долей через точку.
    /// </summary>
    public static string RulerLabel(double time, double step, TimeFormat format, BeatGrid? grid = null)
    {
        BeatGrid g = Resolve(grid);
        switch (format)
        {
            case TimeFormat.Clock:
            case TimeFormat.Samples:
                return Format(time, format, g);
            case TimeFormat.Seconds:
                {
                    // Fewer decimals on coarser ruler steps: at least 1 s gives none, at least 0.1
                    // s gives one, otherwise two.
                    int decimals = step >= 1 ? 0 : step >= 0.1 ? 1 : 2;
                    return System.Math.Max(0, time).ToString("F" + decimals,
                        CultureInfo.InvariantCulture);
                }
            default:
                {
                    string beats = Format(time, TimeFormat.Bars, g);
                    // The 1e-9 tolerance keeps a step equal to one beat, apart from floating-point
                    // error, out of the full label.
                    if (step < g.SecondsPerBeat - 1e-9)
                    {
                        return beats;
                    }
                    var parts = beats.Split('.')[0].Split(':');
                    // Bar-sized steps label a bar's first beat with only the bar number; other
                    // ticks show bar.beat.
                    return step >= g.SecondsPerBar - 1e-9 && parts[1] == "1"
                        ? parts[0]
                        : parts[0] + "." + parts[1];
                }
        }
    }
}
