/*
 * Static helpers for audio editing and timeline display. EditActionInfo and WorkspaceInfo map enum
 * values to lowercase identifiers and to titles passed through Loc.L. AudioEdits applies one edit
 * to a frame range and returns new AudioData; the gain-style edits work on cloned channel arrays.
 * LaneLayout turns session lanes and pointer coordinates into clip placements, trim edges,
 * envelope hit spans and target rows. AudioOverview reduces samples to per-bin min/max pairs and
 * peaks for drawing.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace WaveStudio.Core.Model;

/// <summary>Подписи для действий с аудио.</summary>
public static class EditActionInfo
{
    public static string RawName(this EditAction action)
    {
        // Only the first character is lowercased, so FadeIn becomes "fadeIn".
        char first = char.ToLowerInvariant(action.ToString()[0]);
        return first + action.ToString()[1..];
    }

    /// <summary>
    /// Any value without its own arm, including Delete, gets the delete title.
    /// </summary>
    public static string Title(this EditAction action) => action switch
    {
        EditAction.Normalize => Loc.L("Нормализация (авто)"),
        EditAction.Peak => Loc.L("Пик до −1 dB"),
        EditAction.FadeIn => Loc.L("Плавное появление"),
        EditAction.FadeOut => Loc.L("Плавное затухание"),
        EditAction.Reverse => Loc.L("Реверс"),
        EditAction.Silence => Loc.L("Заменить тишиной"),
        EditAction.Gain => Loc.L("Усиление"),
        EditAction.Trim => Loc.L("Обрезать по выделению"),
        _ => Loc.L("Удалить фрагмент")
    };

    /// <summary>
    /// Enum.GetValues returns the values ordered by their underlying numbers, and the array serves
    /// as the read-only list.
    /// </summary>
    public static IReadOnlyList<EditAction> All { get; } = Enum.GetValues<EditAction>();
}

/// <summary>Чистые преобразования сигнала.</summary>
public static class AudioEdits
{
    public static AudioData Apply(EditAction action, AudioData audio, FrameRange range, double gainDB = 0)
    {
        // Upper is exclusive throughout: Slice takes (Lower, Upper) and the loops run while i <
        // Upper. A range with Upper equal to Count therefore reaches the last frame.
        if (range.IsEmpty || range.Lower < 0 || range.Upper > audio.Count)
            throw new StudioException(Loc.L("Выделите фрагмент внутри выбранного клипа."));

        if (action == EditAction.Trim)
            return audio.Slice(range.Lower, range.Upper);
        if (action == EditAction.Delete)
        {
            // Deleting every frame is refused, so the result of Delete always has at least one
            // frame.
            if (range.Count >= audio.Count)
                throw new StudioException(Loc.L("Чтобы удалить весь клип, используйте «Удалить клип»."));
            return new AudioData(Remove(audio.Left, range), Remove(audio.Right, range));
        }

        // The clones keep the caller's arrays unchanged for Reverse and for every gain-style edit
        // below.
        var left = (float[])audio.Left.Clone();
        var right = (float[])audio.Right.Clone();
        if (action == EditAction.Reverse)
        {
            left.AsSpan(range.Lower, range.Count).Reverse();
            right.AsSpan(range.Lower, range.Count).Reverse();
            return new AudioData(left, right);
        }

        float baseGain;
        switch (action)
        {
            case EditAction.Normalize:
                // The gain comes from the selected slice only. A null result returns the same
                // audio instance unchanged.
                if (Export.Loudness.NormalizationGain(audio.Slice(range.Lower, range.Upper)) is not { } normalization)
                    return audio;
                baseGain = normalization;
                break;
            case EditAction.Peak:
                float peak = Math.Max(MaxMagnitude(audio.Left.AsSpan(range.Lower, range.Count)),
                    MaxMagnitude(audio.Right.AsSpan(range.Lower, range.Count)));
                // 10^-0.05 is about 0.891, which is −1 dB. For a peak of 0.5 the gain is about
                // 1.78. A silent range keeps gain 1 instead of dividing by zero.
                baseGain = peak > 0 ? MathF.Pow(10f, -0.05f) / peak : 1;
                break;
            default:
                // This default arm also runs for FadeIn, FadeOut and Silence. The loop ignores
                // baseGain for those actions. For Gain, 6 dB gives about 1.995.
                baseGain = (float)Math.Pow(10, gainDB / 20.0);
                break;
        }
        // Dividing by Count − 1 makes the fade hit exactly 0 or 1 on the last frame. For 5 frames,
        // progress is 0, 0.25, 0.5, 0.75, 1. The Max keeps a single-frame range from dividing by
        // zero.
        float span = Math.Max(1, range.Count - 1);
        for (int i = range.Lower; i < range.Upper; i++)
        {
            float progress = (i - range.Lower) / span;
            float gain = action switch
            {
                EditAction.FadeIn => progress,
                EditAction.FadeOut => 1 - progress,
                EditAction.Silence => 0,
                _ => baseGain
            };
            left[i] *= gain;
            right[i] *= gain;
        }
        return new AudioData(left, right);
    }

    /// <summary>Вставка клипа в аудио в заданном кадре.</summary>
    public static AudioData Paste(AudioData clip, AudioData audio, int frame)
    {
        // The sum is computed in long so two large counts cannot overflow int before the
        // comparison.
        if ((long)audio.Count + clip.Count > AudioMath.MaximumFrames)
            throw new StudioException(Loc.L("Длина клипа ограничена 8 минутами."));
        // The insertion point is clamped to [0, Count]. A negative frame prepends the clip, and a
        // frame past the end appends it.
        int position = Math.Max(0, Math.Min(frame, audio.Count));
        return new AudioData(Insert(audio.Left, clip.Left, position), Insert(audio.Right, clip.Right, position));
    }

    internal static float MaxMagnitude(ReadOnlySpan<float> samples)
    {
        // An empty span yields 0.
        float peak = 0;
        foreach (float value in samples)
            peak = Math.Max(peak, Math.Abs(value));
        return peak;
    }

    private static float[] Remove(float[] samples, FrameRange range)
    {
        // This relies on the range already being checked against the array bounds in Apply.
        var result = new float[samples.Length - range.Count];
        samples.AsSpan(0, range.Lower).CopyTo(result);
        samples.AsSpan(range.Upper).CopyTo(result.AsSpan(range.Lower));
        return result;
    }

    private static float[] Insert(float[] samples, float[] inserted, int position)
    {
        // The result holds samples before position, then the whole inserted array, then the rest
        // of the original.
        var result = new float[samples.Length + inserted.Length];
        samples.AsSpan(0, position).CopyTo(result);
        inserted.CopyTo(result.AsSpan(position));
        samples.AsSpan(position).CopyTo(result.AsSpan(position + inserted.Length));
        return result;
    }
}

/// <summary>Геометрия дорожек и клипов на временной шкале.</summary>
public static class LaneLayout
{
    /// <summary>Ширина отдельных зон на краях клипа: за них тянут границу, а не переносят клип.</summary>
    public const double TrimZone = 6;
    /// <summary>Края клипа действуют только ниже этой отметки по высоте.</summary>
    public const double TrimTop = 24;

    /// <summary>Строки дорожек в порядке отображения. Несколько клипов в одной строке рисуются поверх друг друга.</summary>
    public static List<(Track Clip, int Lane)> Placements(Session session)
    {
        // This maps each lane Id to its row index. With duplicate Ids, the later index wins.
        var rows = new Dictionary<Guid, int>();
        for (int i = 0; i < session.Lanes.Length; i++) rows[session.Lanes[i].Id] = i;
        // Clips with no lane, or with a lane Id not in the session, are dropped. The rest are
        // ordered by Start, and ties keep their order in session.Tracks.
        return session.Tracks
            .Select((clip, order) => (clip, order))
            .Where(item => item.clip.LaneId is { } id && rows.ContainsKey(id))
            .OrderBy(item => item.clip.Start)
            .ThenBy(item => item.order)
            .Select(item => (item.clip, rows[item.clip.LaneId!.Value]))
            .ToList();
    }

    /// <summary>
    /// На сколько строк сместился клип по высоте. Некорректный ввод даёт нулевой сдвиг.
    /// </summary>
    public static int LaneOffset(double dy, double rowHeight)
    {
        if (!double.IsFinite(dy) || !(rowHeight > 0)) return 0;
        // The clamp to ±1e6 keeps the int cast in range when rowHeight is tiny compared with dy.
        return (int)Math.Clamp(Num.Rounded(dy / rowHeight), -1e6, 1e6);
    }

    /// <summary>Длина полотна во время записи: позиция плюс пять секунд, округлённая вверх до десяти; без записи — ноль.</summary>
    public static double RecordingExtent(bool recording, double position) =>
        recording && double.IsFinite(position) ? Math.Ceiling(Math.Max(0, position + 5) / 10) * 10 : 0;

    /// <summary>
    /// На какой край клипа указывает точка внутри него, или null, если ни на какой.
    /// Края действуют только ниже верхней полосы клипа.
    /// </summary>
    public static ClipEdge? TrimEdge(double x, double y, double clipWidth, double rowHeight)
    {
        // Only points between TrimTop and 9 units above the row bottom count. Horizontally, a
        // 1-unit slack is allowed outside the clip.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !(clipWidth > 0) || y < TrimTop || !(y <= rowHeight - 9) || x < -1 || x > clipWidth + 1)
            return null;
        // The edge zone is capped at a third of the width so narrow clips keep a middle part. A
        // 12-wide clip gets 4-wide zones.
        double edge = Math.Min(TrimZone, clipWidth / 3);
        // For a 100-wide clip, x = 3 gives Start, x = 97 gives End, and x = 50 gives null.
        if (x <= edge && x <= clipWidth - x) return ClipEdge.Start;
        return clipWidth - x <= edge ? ClipEdge.End : null;
    }

    /// <summary>
    /// Полоса клипа, за которую захватывается огибающая: при подрезке — между зонами краёв, иначе без ограничений.
    /// </summary>
    public static ClosedRange EnvelopeHitSpan(double clipWidth, bool trimming)
    {
        // Without trimming, or with a non-positive width, the span is unbounded.
        if (!trimming || !(clipWidth > 0)) return new ClosedRange(double.NegativeInfinity, double.PositiveInfinity);
        double edge = Math.Min(TrimZone, clipWidth / 3);
        // Both edge zones are excluded plus one unit: a 100-wide clip gives [7, 93]. The Max stops
        // the upper bound from falling below the lower one on narrow clips.
        return new ClosedRange(edge + 1, Math.Max(edge + 1, clipWidth - edge - 1));
    }

    /// <summary>Новая строка после перетаскивания по высоте, в пределах от 0 до count − 1.</summary>
    public static int ReorderTarget(int from, double dy, double rowHeight, int count) =>
        count <= 0 ? 0 : Math.Min(count - 1, Math.Max(0, from + LaneOffset(dy, rowHeight)));
}

/// <summary>Быстрые обзорные данные аудио для отрисовки.</summary>
public static class AudioOverview
{
    /// <summary>Bins of the peak overview and of each channel's envelope that a clip keeps.</summary>
    public const int VisualBins = 1800, EnvelopeBins = 2400;

    /// <summary>Огибающая амплитуды: пары min/max по равномерному числу корзин, по которому рисуется дорожка.</summary>
    public static EnvelopeBin[] Envelope(this AudioData audio, bool rightChannel, int bins = EnvelopeBins)
    {
        var samples = rightChannel ? audio.Right : audio.Left;
        if (samples.Length == 0) return [];
        int count = audio.Count;
        // Frames per bin are rounded up so there are never more than bins results. 48000 frames
        // into 2400 bins gives 20 per bin. 1000 frames gives 1 per bin and 1000 bins.
        int per = Math.Max(1, (int)Math.Ceiling(count / (double)bins));
        // This is ceiling division, so the last bin may be partial.
        var result = new EnvelopeBin[(count + per - 1) / per];
        int write = 0;
        for (int start = 0; start < count; start += per)
        {
            var window = samples.AsSpan(start, Math.Min(per, count - start));
            // Seeding with the first sample avoids sentinel values. Every window holds at least
            // one frame.
            float min = window[0], max = window[0];
            int i = 0;
            // The vector path needs at least two full vectors. Otherwise the scalar loop handles
            // the whole window.
            if (Vector.IsHardwareAccelerated && window.Length >= 2 * Vector<float>.Count)
            {
                // The cast covers only whole vectors, and any leftover floats at the end are
                // picked up by the scalar loop starting at i.
                var chunks = MemoryMarshal.Cast<float, Vector<float>>(window);
                var lowest = chunks[0];
                var highest = chunks[0];
                foreach (var chunk in chunks)
                {
                    lowest = Vector.Min(lowest, chunk);
                    highest = Vector.Max(highest, chunk);
                }
                // Each vector lane holds its own running min and max, so the lanes are folded into
                // the scalar result.
                for (int k = 0; k < Vector<float>.Count; k++)
                {
                    min = Math.Min(min, lowest[k]);
                    max = Math.Max(max, highest[k]);
                }
                i = chunks.Length * Vector<float>.Count;
            }
            for (; i < window.Length; i++)
            {
                float v = window[i];
                if (v < min) min = v;
                if (v > max) max = v;
            }
            result[write++] = new EnvelopeBin(min, max);
        }
        return result;
    }

    /// <summary>Пики по корзинам: наибольший модуль сэмпла по обоим каналам.</summary>
    public static float[] FastPeaks(this AudioData audio, int bins = VisualBins)
    {
        int count = audio.Count;
        if (count == 0) return [];
        // The binning matches Envelope, so 48000 frames into 1800 bins gives 27 per bin and 1778
        // peaks.
        int per = Math.Max(1, (int)Math.Ceiling(count / (double)bins));
        var result = new float[(count + per - 1) / per];
        int write = 0;
        for (int start = 0; start < count; start += per)
        {
            int stop = Math.Min(per, count - start);
            // Each peak is the larger of the two channels' maximum magnitudes within the bin.
            result[write++] = Math.Max(Export.Loudness.MaxMagnitude(audio.Left.AsSpan(start, stop)),
                Export.Loudness.MaxMagnitude(audio.Right.AsSpan(start, stop)));
        }
        return result;
    }
}

/// <summary>Подписи рабочих областей и инструментов.</summary>
public static class WorkspaceInfo
{
    /// <summary>
    /// Any mode besides Multitrack and Mixer maps to "waveform", matching the fallback title below.
    /// </summary>
    public static string RawName(this EditorMode mode) => mode switch
    {
        EditorMode.Multitrack => "multitrack",
        EditorMode.Mixer => "mixer",
        _ => "waveform"
    };

    public static string Title(this EditorMode mode) => mode switch
    {
        EditorMode.Multitrack => Loc.L("Мультитрек"),
        EditorMode.Mixer => Loc.L("Микшер"),
        _ => Loc.L("Волна")
    };

    /// <summary>
    /// Any tool besides Move and Razor maps to "select".
    /// </summary>
    public static string RawName(this TimelineTool tool) => tool switch
    {
        TimelineTool.Move => "move",
        TimelineTool.Razor => "razor",
        _ => "select"
    };

    public static string Title(this TimelineTool tool) => tool switch
    {
        TimelineTool.Move => Loc.L("Перемещение"),
        TimelineTool.Razor => Loc.L("Лезвие"),
        _ => Loc.L("Выделение времени")
    };
}
