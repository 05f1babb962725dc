/*
 * Finds and repairs three kinds of defects in a two-channel AudioData: clicks, flat-topped digital
 * clipping and near-silence. Scan clamps the requested range and sends it to one detector, and
 * Repair sends a list of findings to the matching repair. Each detector returns a sorted list of
 * DiagnosticFinding capped at MaxFindings. Each repair copies the input arrays and returns a new
 * AudioData, so the caller's audio is never modified. Click detection and click repair both rely
 * on Lpc, which uses Dot for its autocorrelation; declipping fits a cubic with CubicFit.
 */
namespace WaveStudio.Core.Diagnostics;

using System.Numerics;

/// <summary>
/// Осмотр и ремонт дорожки: щелчки, цифровой клиппинг и тишина. Сканирование и ремонт —
/// чистые функции над <see cref="AudioData"/>. Ремонт всегда применяется к конкретному
/// списку находок, а не «сам чинит всё подряд».
/// </summary>
public static class AudioDiagnostics
{
    /// <summary>Потолок числа находок одного прохода.</summary>
    public const int MaxFindings = 5000;

    /// <summary>Длина окна оценки тишины в сэмплах (10 мс при 48 кГц).</summary>
    public const int SilenceWindow = 480;

    /// <summary>
    /// Forces both ends into [0, count] and raises end to start when they are reversed, so the
    /// result is always a valid half-open range that may be empty; e.g. Clamp(-5, 3, 10) gives (0,
    /// 3) and Clamp(8, 2, 10) gives (8, 8).
    /// </summary>
    private static (int Start, int End) Clamp(int start, int end, int count)
    {
        var lo = Math.Min(Math.Max(start, 0), count);
        var hi = Math.Min(Math.Max(end, 0), count);
        return (lo, Math.Max(lo, hi));
    }

    /// <summary>Найти в диапазоне [start, end) находки заданного вида.</summary>
    public static IReadOnlyList<DiagnosticFinding> Scan(DiagnosticKind kind, AudioData audio,
        int start, int end, DiagnosticSettings settings)
    {
        (start, end) = Clamp(start, end, audio.Count);

        // An empty or fully out-of-range request ends here, so the detectors can index the arrays
        // within [start, end) without further checks.
        if (start >= end)
        {
            return Array.Empty<DiagnosticFinding>();
        }

        // Any kind other than Clicks or Clipping is treated as Silence, both here and in Repair.
        return kind switch
        {
            DiagnosticKind.Clicks =>
                DetectClicks(audio, start, end, settings.ClickSensitivity),
            DiagnosticKind.Clipping =>
                DetectClipping(audio, start, end, settings.ClipThresholdDB, settings.ClipMinRun),
            _ => DetectSilence(audio, start, end, settings.SilenceThresholdDB, settings.SilenceMinDuration)
        };
    }

    /// <summary>Применить ремонт заданного вида по списку находок.</summary>
    public static AudioData Repair(DiagnosticKind kind, AudioData audio,
        IReadOnlyList<DiagnosticFinding> findings, DiagnosticSettings settings,
        (int Start, int End)? headroomRange = null)
    {
        // headroomRange only matters for clipping, where it limits the gain reduction to that
        // span; for silence, SilenceDelete chooses between shortening the track and zeroing the
        // regions.
        return kind switch
        {
            DiagnosticKind.Clicks => Declick(audio, findings),
            DiagnosticKind.Clipping =>
                Declip(audio, findings, settings.ClipThresholdDB, settings.DeclipHeadroomDB, headroomRange),
            _ => settings.SilenceDelete
                ? RemoveSilence(audio, findings, settings.SilenceKeepPause)
                : MuteSilence(audio, findings)
        };
    }

    /// <summary>Коэффициенты линейного предсказания заданного порядка.</summary>
    public static float[] Lpc(ReadOnlySpan<float> samples, int order)
    {
        var n = samples.Length;

        // Too short a signal for a stable fit (n must exceed twice the order) gives all-zero taps,
        // which predict zero; a non-positive order gives an empty array.
        if (order <= 0 || n <= order * 2)
        {
            return new float[Math.Max(0, order)];
        }

        // Окно Хэннинга, с нормировкой до той же мощности, что у сигнала.
        var w = new float[n];

        for (var i = 0; i < n; i++)
        {
            // A Hann window has mean square 3/8, so multiplying by sqrt(8/3) restores the signal's
            // original power.
            w[i] = samples[i]
                * (float)(Math.Sqrt(8.0 / 3.0) * 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / n)));
        }

        var r = new double[order + 1];

        for (var k = 0; k <= order; k++)
        {
            // r[k] is the autocorrelation at lag k, the dot product of the windowed block with
            // itself shifted by k samples.
            r[k] = Dot(w.AsSpan(0, n - k), w.AsSpan(k, n - k));
        }

        // Written as a negated comparison so that NaN energy, as well as silence, returns zero
        // taps instead of dividing by zero in the recursion.
        if (!(r[0] > 1e-20))
        {
            return new float[order];
        }

        // Белая добавка на уровне -40 дБ, чтобы рекурсия не разваливалась на вырожденном сигнале.
        r[0] *= 1.0001;

        // Рекурсия Левинсона–Дурбина.
        var a = new double[order + 1];
        a[0] = 1.0;
        var error = r[0];
        var prev = new double[order + 1];

        for (var m = 1; m <= order; m++)
        {
            var sum = r[m];

            for (var j = 1; j < m; j++)
            {
                sum += a[j] * r[m - j];
            }

            // k is the reflection coefficient for step m; the copy into prev is needed because the
            // update below reads old values a[m - j] while writing a[j].
            var k = -sum / error;
            Array.Copy(a, prev, a.Length);

            for (var j = 1; j < m; j++)
            {
                a[j] = prev[j] + k * prev[m - j];
            }

            a[m] = k;
            // The prediction error shrinks by (1 - k²) at each order; if it reaches zero or below,
            // the remaining coefficients stay zero.
            error *= 1.0 - k * k;

            if (error <= 0.0)
            {
                break;
            }
        }

        var result = new float[order];

        for (var i = 0; i < order; i++)
        {
            // Signs are flipped so that callers can predict directly as x[t] ≈ Σ
            // result[k]·x[t-1-k], as ClickRuns and Interpolate do.
            result[i] = (float)(-a[i + 1]);
        }

        return result;
    }

    private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var i = 0;
        var acc = Vector<float>.Zero;
        var width = Vector<float>.Count;

        // Multiplies full SIMD-width slices, then the scalar loop below adds the tail that does
        // not fill a vector.
        for (; i + width <= a.Length; i += width)
        {
            acc += new Vector<float>(a.Slice(i)) * new Vector<float>(b.Slice(i));
        }

        var sum = Vector.Sum(acc);

        for (; i < a.Length; i++)
        {
            sum += a[i] * b[i];
        }

        return sum;
    }

    // -------------------------------------------------------------------------
    // Щелчки
    // -------------------------------------------------------------------------

    /// <summary>
    /// Щелчки: сэмпл, сильно отличающийся и от прямого, и от обратного LPC-прогноза,
    /// считается выбросом; близкие выбросы обоих каналов сливаются в один щелчок.
    /// </summary>
    public static IReadOnlyList<DiagnosticFinding> DetectClicks(AudioData audio, int start, int end, double sensitivity)
    {
        // Sensitivity is clamped to [0, 1], with 0.5 used for NaN or infinity. It sets the
        // residual multiple and absolute floor: 0 gives factor 30 and floor 0.005, 0.5 gives 17
        // and 0.003, 1 gives 4 and 0.001.
        var clamped = double.IsFinite(sensitivity) ? Math.Min(1.0, Math.Max(0.0, sensitivity)) : 0.5;
        var factor = (float)(30.0 - 26.0 * clamped);
        var floor = (float)(0.004 * (1.25 - clamped));

        // Sixteen samples are kept on each side because ClickRuns runs a 16-tap predictor forward
        // and backward around each tested sample.
        var validStart = Math.Max(start, 16);
        var validEnd = Math.Min(end, audio.Count - 16);

        if (validEnd <= validStart)
        {
            return Array.Empty<DiagnosticFinding>();
        }

        var perChannel = new List<(int Start, int End, float Amount)>[2];

        // Each channel writes only its own slot of perChannel, so the two iterations share no
        // mutable state.
        Parallel.For(0, 2, channel =>
        {
            perChannel[channel] = ClickRuns(channel == 0 ? audio.Left : audio.Right,
                validStart, validEnd, factor, floor, 16, 2048);
        });

        // Runs from both channels are sorted together, so a click present in either channel
        // produces a single finding that covers both.
        var merged = perChannel[0].Concat(perChannel[1]).OrderBy(it => it.Start).ToList();
        var findings = new List<DiagnosticFinding>();
        (int Start, int End, float Amount)? current = null;

        void Close()
        {
            // Clusters longer than 256 samples are dropped as not being clicks. Severity is
            // log10(amount)/2 clamped to [0.05, 1], so a peak at 10× the threshold gives 0.5 and
            // at 100× gives 1.
            if (current is (var a, var b, var amount) && b - a <= 256 && findings.Count < MaxFindings)
            {
                findings.Add(new DiagnosticFinding(DiagnosticKind.Clicks, a, b,
                    Math.Min(1.0, Math.Max(0.05, Math.Log10(Math.Max(1.0, amount)) / 2.0))));
            }
        }

        foreach (var it in merged)
        {
            // Runs that start within 8 samples after the current cluster's end are absorbed into
            // it, keeping the widest extent and the largest amount.
            if (current is (var ca, var cb, var camount) && it.Start <= cb + 8)
            {
                current = (ca, Math.Max(cb, it.End), Math.Max(camount, it.Amount));
                continue;
            }

            Close();
            current = it;
        }

        Close();
        return findings;
    }

    private static List<(int Start, int End, float Amount)> ClickRuns(float[] x, int validStart, int validEnd,
        float factor, float floor, int order, int block)
    {
        var list = new List<(int Start, int End, float Amount)>();
        var fwd = new float[block];
        var bwd = new float[block];
        var total = x.Length;

        for (var chunk = validStart; chunk < validEnd; chunk += block)
        {
            var end = Math.Min(validEnd, chunk + block);
            var n = end - chunk;
            // The LPC fit block is moved left near the end of the track so that it still spans
            // block samples whenever the track is that long.
            var chunkStart = Math.Max(0, Math.Min(chunk, total - block));
            var chunkEnd = Math.Min(total, chunkStart + block);
            var chunkN = chunkEnd - chunkStart;

            var taps = Lpc(x.AsSpan(chunkStart, chunkN), order);

            var meanResidual = 0f;
            for (var i = 0; i < n; i++)
            {
                var t = chunk + i;
                var p = 0f;
                var s = 0f;

                for (var k = 0; k < order; k++)
                {
                    p += taps[k] * x[t - 1 - k];
                    s += taps[k] * x[t + 1 + k];
                }

                fwd[i] = Math.Abs(x[t] - p);
                bwd[i] = Math.Abs(x[t] - s);
                // meanResidual here first holds the sum of forward residuals and becomes their mean
                // after the division below.
                meanResidual += fwd[i];
            }

            meanResidual /= n;

            var sum = 0f;
            var count = 0;
            for (var i = 0; i < n; i++)
            {
                // Residuals of 4× the plain mean or more are left out, so that the clicks
                // themselves do not inflate the baseline the threshold is built from.
                if (fwd[i] < 4 * meanResidual)
                {
                    sum += fwd[i];
                    count++;
                }
            }

            // For example, a robust mean residual of 0.001 with factor 17 gives a threshold of
            // 0.017; the floor keeps very quiet passages from flagging noise.
            var threshold = Math.Max(floor, factor * (count > 0 ? sum / count : meanResidual));
            var open = -1;
            float amount = 0;

            // The extra pass at i == n closes any run still open at the end of the chunk, so runs
            // never cross chunk boundaries; DetectClicks joins them again.
            for (var i = 0; i <= n; i++)
            {
                // A sample counts only if both the forward and the backward prediction miss it,
                // which rejects sharp but genuine onsets that only one direction fails to predict.
                if (i < n && fwd[i] > threshold && bwd[i] > threshold)
                {
                    if (open < 0)
                    {
                        open = i;
                        amount = 0f;
                    }

                    amount = Math.Max(amount, Math.Min(fwd[i], bwd[i]) / threshold);
                }
                else if (open >= 0)
                {
                    list.Add((chunk + open, chunk + i, amount));
                    open = -1;
                }
            }
        }

        return list;
    }

    // -------------------------------------------------------------------------
    // Ремонт щелчков: интерполяция по прямому и обратному LPC-предсказанию
    // -------------------------------------------------------------------------

    /// <summary>Ремонт щелчков по списку находок.</summary>
    public static AudioData Declick(AudioData audio, IReadOnlyList<DiagnosticFinding> findings)
    {
        var left = (float[])audio.Left.Clone();
        var right = (float[])audio.Right.Clone();

        foreach (var f in findings)
        {
            // Widening by one sample on each side also rebuilds the transition samples next to the
            // click. Both channels are repaired even if only one triggered the finding.
            var start = Math.Max(0, f.Start - 1);
            var end = Math.Min(audio.Count, f.End + 1);

            if (start < end)
            {
                Interpolate(left, start, end);
                Interpolate(right, start, end);
            }
        }

        return new AudioData(left, right);
    }

    /// <summary>
    /// Заполнить отрезок [start, end) смесью прямого и обратного предсказания; при коротком
    /// контексте — линейно между краями.
    /// </summary>
    public static void Interpolate(float[] x, int start, int end)
    {
        var length = end - start;

        if (length <= 0 || start < 0 || end > x.Length)
        {
            return;
        }

        // Длинный in-painting.
        var context = Math.Min(2048, Math.Max(256, length * 16));
        // The context is length × 16 clamped to [256, 2048] samples, further cut by the track
        // edges; e.g. a 4-sample gap gets 256 samples on each side.
        var leftLen = start - Math.Max(0, start - context);
        var rightLen = Math.Min(x.Length, end + context) - end;

        // The order is an eighth of the shorter context, clamped to [4, 32]; with 256 samples on
        // both sides it is 32.
        var order = Math.Min(32, Math.Max(4, Math.Min(leftLen, rightLen) / 8));

        var edgeLeft = start > 0 ? x[start - 1] : end < x.Length ? x[end] : 0f;
        var edgeRight = end < x.Length ? x[end] : edgeLeft;

        // When either side is too short for a fit, the gap becomes a straight line that excludes
        // the edge samples themselves; for length 3, t is 1/4, 2/4 and 3/4.
        if (leftLen <= order * 2 || rightLen <= order * 2)
        {
            for (var i = 0; i < length; i++)
            {
                var t = (i + 1) / (float)(length + 1);
                x[start + i] = edgeLeft + (edgeRight - edgeLeft) * t;
            }

            return;
        }

        var lFwd = Lpc(x.AsSpan(start - leftLen, leftLen), order);
        var lBwd = Lpc(x.AsSpan(end, rightLen), order);

        // Прямое предсказание
        var forward = new float[length];
        var bufL = new float[order + length];
        // leftLen > 2·order here, so start ≥ order and the seed of the last order samples before
        // the gap stays inside the array.
        Array.Copy(x, start - order, bufL, 0, order);

        for (var i = 0; i < length; i++)
        {
            var p = 0f;
            var pos = order + i - 1;

            for (var k = 0; k < order; k++)
            {
                p += lFwd[k] * bufL[pos - k];
            }

            forward[i] = p;
            // Each prediction is fed back as history, so later samples in the gap are extrapolated
            // from earlier predictions.
            bufL[order + i] = p;
        }

        // Обратное предсказание
        var backward = new float[length];
        var bufR = new float[order + length];

        for (var k = 0; k < order; k++)
        {
            // The right context is stored reversed, with x[end] in the last seed slot.
            // Autocorrelation LPC is symmetric in time, so the taps fitted on the right side
            // predict backwards as well.
            bufR[k] = x[end + order - 1 - k];
        }

        for (var i = length - 1; i >= 0; i--)
        {
            var p = 0f;
            var pos = order + length - 1 - i;

            for (var k = 0; k < order; k++)
            {
                p += lBwd[k] * bufR[pos - 1 - k];
            }

            backward[i] = p;
            bufR[pos] = p;
        }

        for (var i = 0; i < length; i++)
        {
            var t = (i + 1) / (float)(length + 1);
            // The crossfade moves the weight from the forward prediction at the left end to the
            // backward prediction at the right end, so each side dominates near its own context.
            x[start + i] = forward[i] * (1f - t) + backward[i] * t;
        }
    }

    /// <summary>Линейный уровень клиппинга по порогу в дБ, чуть ниже самого порога.</summary>
    public static float ClipLevel(double thresholdDB)
    {
        // The threshold is clamped to [-24, 0] dB, with -0.1 dB used when it is not finite. The
        // 0.999 factor puts the level just below it: 0 dB gives 0.999.
        var db = double.IsFinite(thresholdDB) ? Math.Min(0.0, Math.Max(-24.0, thresholdDB)) : -0.1;
        return (float)Math.Pow(10, db / 20) * 0.999f;
    }

    /// <summary>Осмотр цифровых изломов.</summary>
    public static IReadOnlyList<DiagnosticFinding> DetectClipping(AudioData audio, int start, int end,
        double thresholdDB, int minRun)
    {
        var level = ClipLevel(thresholdDB);
        // A run must be at least one sample long even if minRun is zero or negative.
        var minimum = Math.Max(1, minRun);
        var ranges = new List<(int Start, int End)>();

        foreach (var channel in new[] { audio.Left, audio.Right })
        {
            var open = -1;

            // i == end acts as a sentinel that closes a run reaching the end of the range; start
            // and end are expected to be inside the track, as Scan ensures.
            for (var i = start; i <= end; i++)
            {
                if (i < end && Math.Abs(channel[i]) >= level)
                {
                    if (open < 0)
                    {
                        open = i;
                    }
                }
                else if (open >= 0)
                {
                    if (i - open >= minimum)
                    {
                        ranges.Add((open, i));
                    }

                    open = -1;
                }
            }
        }

        ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
        var merged = new List<(int Start, int End)>();

        foreach (var item in ranges)
        {
            // Ranges that touch or overlap, including the same clip seen in both channels, merge
            // into one.
            if (merged.Count > 0 && item.Start <= merged[merged.Count - 1].End)
            {
                merged[merged.Count - 1] = (merged[merged.Count - 1].Start, Math.Max(merged[merged.Count - 1].End, item.End));
            }
            else
            {
                merged.Add(item);
            }
        }

        // Severity grows with length and saturates at 64 samples, so a 32-sample flat top scores
        // 0.5.
        return merged
            .Take(MaxFindings)
            .Select(r => new DiagnosticFinding(DiagnosticKind.Clipping, r.Start, r.End,
                Math.Min(1.0, (r.End - r.Start) / 64.0)))
            .ToList();
    }

    /// <summary>
    /// Ремонт изломов: срезанные вершины восстанавливаются кубической аппроксимацией по соседним
    /// сэмплам, затем громкость при необходимости понижается на gainDB (во всём звуке или в gainRange),
    /// чтобы восстановленные пики не выходили за предел.
    /// </summary>
    public static AudioData Declip(AudioData audio, IReadOnlyList<DiagnosticFinding> findings, double thresholdDB,
        double gainDB = 0.0, (int Start, int End)? gainRange = null)
    {
        var level = ClipLevel(thresholdDB);
        var left = (float[])audio.Left.Clone();
        var right = (float[])audio.Right.Clone();

        foreach (var f in findings)
        {
            var (start, end) = Clamp(f.Start, f.End, audio.Count);
            // Samples are read from the untouched original, so overlapping findings rewrite the
            // same values and earlier repairs never hide later clipped runs.
            ReconstructClipped(left, audio.Left, start, end, level);
            ReconstructClipped(right, audio.Right, start, end, level);
        }

        // gainDB is clamped to [-24, 0] dB, so it can only lower the level; -6 dB gives a factor
        // of about 0.501. It is skipped entirely at 0 dB.
        var pad = (float)Math.Pow(10, Math.Min(0.0, Math.Max(-24.0, double.IsFinite(gainDB) ? gainDB : 0.0)) / 20);

        if (pad < 1)
        {
            var (from, to) = gainRange.HasValue ? Clamp(gainRange.Value.Start, gainRange.Value.End, audio.Count) : (0, audio.Count);

            for (var i = from; i < to; i++)
            {
                left[i] *= pad;
                right[i] *= pad;
            }
        }

        return new AudioData(left, right);
    }

    private static void ReconstructClipped(float[] x, float[] original, int spanStart, int spanEnd, float level)
    {
        var start = spanStart;

        while (start < spanEnd)
        {
            // Only the start of a run must lie in the span; the loops below extend it in both
            // directions over the whole run above level, even past the span.
            if (Math.Abs(original[start]) < level)
            {
                start++;
                continue;
            }

            var end = start;

            while (end < original.Length && Math.Abs(original[end]) >= level)
            {
                end++;
            }

            var left = start;

            while (left > 0 && Math.Abs(original[left - 1]) >= level)
            {
                left--;
            }

            var span = end - left;
            // The fitting window is a quarter of the run length, clamped to [4, 32] samples on
            // each side.
            var window = Math.Min(32, Math.Max(4, span / 4));

            var pts = new List<(double X, double Y)>();

            // Points are collected outwards from the run and stop at the track edge, after window
            // samples, or at another clipped sample, so the fit uses only unclipped neighbours.
            for (var i = left - 1; i >= 0 && left - i <= window && Math.Abs(original[i]) < level; i--)
            {
                pts.Add((i, original[i]));
            }

            for (var i = end; i < original.Length && i - end < window && Math.Abs(original[i]) < level; i++)
            {
                pts.Add((i, original[i]));
            }

            // Кубическая аппроксимация по соседним неклиппированным сэмплам; восстановленная вершина
            // ограничена между уровнем клиппинга и его четырёхкратным значением.
            if (pts.Count >= 4)
            {
                // The center is the middle of the run and the scale is half of the run plus both
                // windows, so the fitted points and the run map to roughly u ∈ [-1, 1].
                var fit = CubicFit(pts, center: (left + end - 1) / 2d, scale: (span + 2d * window) / 2d);

                if (fit is not null)
                {
                    var (c0, c1, c2, c3, center, scale) = fit.Value;

                    for (var i = left; i < end; i++)
                    {
                        var sign = original[i] < 0 ? -1f : 1f;
                        var u = (i - center) / scale;
                        var value = (float)(c0 + u * (c1 + u * (c2 + u * c3)));
                        // The original sign is kept and the magnitude is held between level and 4
                        // × level; with level 0.9876 the peak may reach about 3.95. With fewer
                        // than four points or a singular fit, the run keeps its clipped values.
                        x[i] = sign * Math.Min(level * 4, Math.Max(level, value * sign));
                    }
                }
            }

            // The next search resumes after this run, which guarantees progress even when the run
            // extended beyond spanEnd.
            start = end;
        }
    }

    // Кубическая аппроксимация методом наименьших квадратов; абсцисса нормируется
    // (центр и масштаб), чтобы система оставалась хорошо обусловленной.
    private static (double c0, double c1, double c2, double c3, double center, double scale)? CubicFit(
        List<(double X, double Y)> points, double center, double scale)
    {
        // A 4×5 augmented matrix of the normal equations, with the 4×4 Gram matrix of the basis 1,
        // u, u², u³ and the right-hand side in column 4.
        var a = new double[4, 5];

        Span<double> basis = stackalloc double[4];

        foreach (var (x, y) in points)
        {
            var u = (x - center) / scale;
            basis[0] = 1.0;
            basis[1] = u;
            basis[2] = u * u;
            basis[3] = u * u * u;

            for (var i = 0; i < 4; i++)
            {
                for (var j = 0; j < 4; j++)
                {
                    a[i, j] += basis[i] * basis[j];
                }

                a[i, 4] += basis[i] * y;
            }
        }

        // Исключение по Гауссу с частичным опорным элементом.
        for (var col = 0; col < 4; col++)
        {
            var pivot = col;

            for (var row = col + 1; row < 4; row++)
            {
                if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col]))
                {
                    pivot = row;
                }
            }

            // The negated test also rejects NaN pivots; a singular system returns null and the
            // caller leaves the samples unchanged.
            if (!(Math.Abs(a[pivot, col]) > 1e-12))
            {
                return null;
            }

            if (pivot != col)
            {
                for (var j = 0; j < 5; j++)
                {
                    (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
                }
            }

            // Every other row is eliminated, not just the rows below, so the matrix ends diagonal
            // and each coefficient is its right-hand side divided by the pivot.
            for (var row = 0; row < 4; row++)
            {
                if (row == col)
                {
                    continue;
                }

                var f = a[row, col] / a[col, col];

                for (var j = col; j < 5; j++)
                {
                    a[row, j] -= f * a[col, j];
                }
            }
        }

        return (a[0, 4] / a[0, 0], a[1, 4] / a[1, 1], a[2, 4] / a[2, 2], a[3, 4] / a[3, 3], center, scale);
    }

    // -------------------------------------------------------------------------
    // Тишина
    // -------------------------------------------------------------------------

    /// <summary>Осмотр отрезков почти-тишины не короче minDuration секунд.</summary>
    public static IReadOnlyList<DiagnosticFinding> DetectSilence(AudioData audio, int start, int end,
        double thresholdDB, double minDuration)
    {
        var db = double.IsFinite(thresholdDB) ? Math.Min(0.0, Math.Max(-120.0, thresholdDB)) : -50.0;
        // Dividing by 10 gives a power ratio that is compared with the mean square; -50 dB, also
        // the default for non-finite input, gives 1e-5, an RMS of about 0.0032.
        var level = Math.Pow(10, db / 10.0);
        // minDuration defaults to 0.5 s and is at least 0.01 s, and the result is never shorter
        // than one window; at a rate of 48000, 0.5 s gives 24000 samples.
        var minimum = Math.Max(SilenceWindow, (int)(Math.Max(0.01, double.IsFinite(minDuration) ? minDuration : 0.5) * AudioData.SampleRate));
        var window = SilenceWindow;
        var findings = new List<DiagnosticFinding>();
        var runStart = -1;

        void Close(int at)
        {
            // Severity is length over eight times the minimum, so a run of exactly the minimum
            // length scores 0.125 and eight times longer saturates at 1.
            if (runStart >= 0 && at - runStart >= minimum && findings.Count < MaxFindings)
            {
                findings.Add(new DiagnosticFinding(DiagnosticKind.Silence, runStart, at,
                    Math.Min(1.0, (at - runStart) / (minimum * 8.0))));
            }

            runStart = -1;
        }

        for (var c = start; c < end; c += window)
        {
            var e = Math.Min(end, c + window);
            // Taking the louder channel means a window is quiet only if both channels are below
            // the level; the last window may be shorter than SilenceWindow.
            var quiet = Math.Max(
                MeanSquare(audio.Left.AsSpan(c, e - c)),
                MeanSquare(audio.Right.AsSpan(c, e - c))) <= level;

            if (quiet)
            {
                if (runStart < 0)
                {
                    runStart = c;
                }
            }
            else
            {
                // Runs begin and end on window boundaries, so a reported region can be up to one
                // window shorter than the true quiet stretch.
                Close(c);
            }
        }

        Close(end);
        return findings;
    }

    private static double MeanSquare(ReadOnlySpan<float> samples)
    {
        var sum = 0f;

        foreach (var s in samples)
        {
            sum += s * s;
        }

        // An empty span counts as silent (0) instead of dividing by zero.
        return samples.IsEmpty ? 0 : sum / samples.Length;
    }

    /// <summary>
    /// Вырезаемые участки: от каждой находки тишины по краям остаётся по половине паузы keepPause,
    /// пересекающиеся участки сливаются.
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> SilenceCuts(int count, IReadOnlyList<DiagnosticFinding> findings, double keepPause)
    {
        // keepPause is clamped to [0, 10] s and half of it is kept at each edge; with 0.5 s at a
        // rate of 48000, half is 12000, and a finding of [0, 60000) is cut to [12000, 48000).
        var half = (int)(Math.Max(0, Math.Min(10.0, double.IsFinite(keepPause) ? keepPause : 0.0)) * AudioData.SampleRate / 2);
        // Findings whose Count does not exceed the whole kept pause produce no cut.
        var cuts = findings
            .Where(f => f.Count > half * 2)
            .Select(f => Clamp(f.Start + half, f.End - half, count))
            .Where(c => c.Start < c.End)
            .OrderBy(c => c.Start)
            .ToList();
        var merged = new List<(int Start, int End)>();

        foreach (var c in cuts)
        {
            if (merged.Count > 0 && c.Start <= merged[merged.Count - 1].End)
            {
                merged[merged.Count - 1] = (merged[merged.Count - 1].Start, Math.Max(merged[merged.Count - 1].End, c.End));
            }
            else
            {
                merged.Add(c);
            }
        }

        return merged;
    }

    /// <summary>Вырезать участки почти-тишины по ремонту.</summary>
    public static AudioData RemoveSilence(AudioData audio, IReadOnlyList<DiagnosticFinding> findings, double keepPause)
    {
        var cuts = SilenceCuts(audio.Count, findings, keepPause);
        var removed = cuts.Sum(c => c.End - c.Start);

        // Removing every sample would leave an empty track, so that case throws instead.
        if (removed >= audio.Count)
        {
            throw new StudioException(Loc.L("Дорожка целиком состоит из тишины."));
        }

        var left = new float[audio.Count - removed];
        var right = new float[audio.Count - removed];
        var src = 0;
        var dst = 0;

        // The sentinel cut at (Count, Count) copies the tail after the last cut. The copy depends
        // on the cuts being sorted and non-overlapping, as SilenceCuts returns them.
        foreach (var (start, end) in cuts.Append((audio.Count, audio.Count)))
        {
            var span = start - src;
            Array.Copy(audio.Left, src, left, dst, span);
            Array.Copy(audio.Right, src, right, dst, span);
            dst += span;
            src = end;
        }

        return new AudioData(left, right);
    }

    /// <summary>Заглушить участки почти-тишины в нули.</summary>
    public static AudioData MuteSilence(AudioData audio, IReadOnlyList<DiagnosticFinding> findings)
    {
        var left = (float[])audio.Left.Clone();
        var right = (float[])audio.Right.Clone();

        foreach (var f in findings)
        {
            // Findings are clamped to the track, and empty ones are skipped.
            var (start, end) = Clamp(f.Start, f.End, audio.Count);

            if (start < end)
            {
                Array.Clear(left, start, end - start);
                Array.Clear(right, start, end - start);
            }
        }

        return new AudioData(left, right);
    }
}
