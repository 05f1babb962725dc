using System.Collections.Immutable;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;

namespace WaveStudio.Core.Export;

/// <summary>
/// Измерение и нормализация громкости трека с учётом его rack.
/// Громкость меряется по отрендеренному через rack аудио. При применении
/// результата GainDB = 0: итоговая громкость уже в пересчитанном аудио.
/// </summary>
public static class LoudnessMatch
{
    /// <summary>
    /// Что было измерено; мера относится только к состоянию трека с теми же
    /// id, ревизией, rack и bypass.
    /// </summary>
    public sealed record Entry(Guid Id, Guid Revision,
        ImmutableArray<EffectSlot> Rack, bool Bypassed, LoudnessMeasurement Measurement);

    /// <summary>
    /// The level comes from the rack render, so IsCurrent must also compare the rack and bypass,
    /// not only the revision.
    /// </summary>
    public static Entry Measure(Track track) => new(track.Id, track.Revision,
        track.Rack, track.RackBypassed, new(RackRenderer.Render(track)));

    /// <summary>
    /// Кэш уровня валиден только при совпадении id, ревизии, rack и bypass.
    /// </summary>
    public static bool IsCurrent(Entry entry, Track track) =>
        entry.Id == track.Id && entry.Revision == track.Revision
        && entry.Rack.SequenceEqual(track.Rack) && entry.Bypassed == track.RackBypassed;

    /// <summary>
    /// Рендерит трек через rack и нормализует результат к цели. Второй элемент
    /// показывает, что в рендер вошёл хотя бы один активный эффект.
    /// </summary>
    public static (AudioData Audio, bool Linearized) Process(
        Track track, LoudnessTarget target, double? measuredLoudness)
    {
        // Linearized is true only when the rack is not bypassed and at least one slot is enabled
        // with Wet above zero; Apply clears the rack only in that case.
        bool lin = !track.RackBypassed && track.Rack.Any(s => s.Enabled && s.Wet > 0);
        var rendered = RackRenderer.Render(track);
        return (Loudness.Normalize(rendered, target, measuredLoudness), lin);
    }

    /// <summary>
    /// Заменяет аудио трека результатом; GainDB сброшен (громкость уже в аудио).
    /// Если эффекты вошли в рендер, Rack и EssentialSound очищаются, чтобы не
    /// сыграть их дважды.
    /// </summary>
    public static Track Apply((AudioData Audio, bool Linearized) result, Track track)
    {
        // GainDB is reset because the normalization is already in the samples; keeping it would
        // apply the gain twice.
        var replaced = track.ReplaceAudio(result.Audio, keepingHandles: false) with { GainDB = 0 };
        if (!result.Linearized) return replaced;
        return replaced with { Rack = ImmutableArray<EffectSlot>.Empty, EssentialSound = null };
    }

    /// <summary>
    /// Усиление фейдера, выводящее трек на уровень цели. Для пика цель −1 dBFS;
    /// для LUFS — разность цели и измеренного уровня. Учитывается текущее
    /// усиление дорожки, результат ограничен диапазоном от −60 до +12 dB.
    /// </summary>
    public static double? FaderGain(LoudnessMeasurement measurement,
                                    LoudnessTarget target, double laneGainDB = 0)
    {
        double delta;
        switch (target)
        {
            case LoudnessTarget.None: return null;
            case LoudnessTarget.Peak:
                // A non-finite sample peak gives no gain instead of an infinite one.
                if (!double.IsFinite(measurement.SamplePeak)) return null;
                // For example, a sample peak of −4 dBFS gives a delta of +3 dB.
                delta = -1 - measurement.SamplePeak;
                break;
            default:
                var lufs = target.Lufs();
                // A target without a LUFS level, or a missing LUFS measurement, yields null.
                if (lufs is not { } t || measurement.Lufs is not { } m) return null;
                delta = t - m;
                break;
        }
        // The gain is relative to the current lane gain and clamped to the range −60..+12 dB. For
        // example, a target of −14 LUFS, a measurement of −20 LUFS and a lane gain of +2 give 6 −
        // 2 = 4 dB.
        return Math.Min(Lane.GainRange.Upper, Math.Max(Lane.GainRange.Lower, delta - laneGainDB));
    }
}
