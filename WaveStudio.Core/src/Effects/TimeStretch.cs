using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Effects;

/// <summary>
/// Waveform-similarity overlap-add tempo change that keeps pitch unchanged.
/// 2048-sample Hann grains are advanced in proportion to the tempo ratio.
/// Each read position is shifted by the small lag that best correlates with
/// the natural continuation of the output. The search first runs on a signal
/// decimated by 4, then refines on the full-rate signal.
/// </summary>
internal static class TimeStretch
{
    private const int Frame = 2048;
    private const int Hop = 1024;
    private const int Search = 512;
    private const int Decimation = 4;
    private const int Margin = 2624;

    /// <summary>
    /// Polyphase resampling kernel: a Blackman-windowed sinc with 12 zero crossings
    /// per side and 512 phase steps per crossing.
    /// </summary>
    private const int ZeroCrossings = 12;
    private const int TableResolution = 512;
    private const int ParallelChunk = 16384;

    public static AudioData Stretch(AudioData audio, double tempo, int outputLength)
    {
        int n = audio.Count;
        var window = FFT.Hann(Frame);
        // Room for a Margin-sample lead-in and lead-out, the furthest read of a grain at the given
        // tempo and two spare frames, so coarse and refine windows stay in bounds.
        int monoLength = n + 2 * Margin + (int)(Frame * System.Math.Max(1.0, tempo)) + 2 * Frame;
        var mono = new float[monoLength];
        for (int i = 0; i < monoLength; i++)
        {
            int s = Mirror(i - Margin, n);
            // Left and right are summed, so the lag search sees both channels at once and picks
            // one lag for the pair.
            mono[i] = audio.Left[s] + audio.Right[s];
        }

        // Each coarse sample sums four full-rate samples; integer division drops a trailing
        // partial group.
        var coarse = new float[monoLength / Decimation];
        for (int i = 0; i < coarse.Length; i++)
            coarse[i] = mono[i * Decimation] + mono[i * Decimation + 1]
                      + mono[i * Decimation + 2] + mono[i * Decimation + 3];

        var left = new float[outputLength];
        var right = new float[outputLength];
        int previousStart = 0;

        for (int grain = 0; ; grain++)
        {
            // Grain 0 starts one hop before the output, so the first half-window fades in before
            // sample zero and the start has no ramp.
            int outputStart = grain * Hop - Hop;
            if (outputStart >= outputLength) break;

            int rangeStart = System.Math.Max(0, -outputStart);
            int rangeEnd = System.Math.Min(Frame, outputLength - outputStart);

            // Keep the grain's reads inside the source when it fits. When it does not,
            // leave the start free and let Mirror reflect at the edges.
            int lowestStart = -rangeStart;
            int highestStart = n - rangeEnd;
            // A wide open range stands in for "unbounded" while staying far from int overflow when
            // Hop or Margin are added.
            if (lowestStart > highestStart) { lowestStart = -(1 << 30); highestStart = (1 << 30) - 1; }
            int nominal = System.Math.Clamp(
                (int)System.Math.Round(grain * (double)Hop * tempo) - Hop,
                lowestStart, highestStart);
            // The first grain has no previous output to match, so it takes the nominal position.
            int start = grain == 0
                ? nominal
                : BestStart(mono, coarse, previousStart + Hop, nominal, lowestStart, highestStart);
            previousStart = start;

            // Reads skip Mirror when the whole grain lies inside the source.
            bool inside = start + rangeStart >= 0 && start + rangeEnd <= n;
            for (int i = rangeStart; i < rangeEnd; i++)
            {
                float w = window[i];
                int s = inside ? start + i : Mirror(start + i, n);
                left[outputStart + i] += w * audio.Left[s];
                right[outputStart + i] += w * audio.Right[s];
            }
        }

        return new AudioData(left, right);
    }
    private static int Mirror(int index, int n)
    {
        // The unsigned compare covers both negative and too-large indices in one test.
        if ((uint)index < (uint)n) return index;
        // A single sample has period zero, so it returns early to avoid dividing by zero.
        if (n == 1) return 0;
        // Reflection without repeating the edge sample: for n = 4 the indices run
        // 0,1,2,3,2,1,0,1...
        int period = 2 * (n - 1);
        int q = index % period;
        // C# remainder keeps the sign of the dividend, so negative indices are moved into range.
        if (q < 0) q += period;
        return q >= n ? period - q : q;
    }


    private static int BestStart(float[] mono, float[] coarse,
        int natural, int nominal, int lowestStart, int highestStart)
    {
        // Window positions on the four-sample grid. They are clamped so that the coarse
        // search window always fits inside the decimated buffer.
        int naturalCenter = FloorDiv(natural + Margin, Decimation);
        int guess = FloorDiv(nominal + Margin, Decimation);
        int lo = Math.Max(0, guess - Search / 4);
        // 256 coarse samples match one 1024-sample hop at the decimation of 4.
        int hi = Math.Min(coarse.Length - 256, guess + Search / 4);
        // Narrow the search to the permitted start range.
        lo = Math.Max(lo, Math.Min(hi, -FloorDiv(-(lowestStart + Margin), Decimation)));
        hi = Math.Max(lo, Math.Min(hi, FloorDiv(Math.Min(highestStart, mono.Length) + Margin, Decimation)));

        naturalCenter = Math.Min(Math.Max(0, naturalCenter), coarse.Length - 256);
        var naturalBlock = coarse.AsSpan(naturalCenter, 256);

        // Stays in range even if no score beats negative infinity, for instance when scores are
        // NaN.
        int bestIndex = Math.Min(Math.Max(guess, lo), hi);
        double bestScore = double.NegativeInfinity;
        double energy = 0.0;
        // Window energy is found once and then updated by sliding, so each step costs two samples
        // instead of 256.
        for (int i = 0; i < 256; i++)
            energy += (double)coarse[lo + i] * coarse[lo + i];
        for (int i = lo; i <= hi; i++)
        {
            if (i > lo)
            {
                double drop = coarse[i - 1];
                double rise = coarse[i + 256 - 1];
                energy += rise * rise - drop * drop;
            }
            double score = Dot(naturalBlock, coarse.AsSpan(i, 256))
                         / Math.Sqrt(Math.Max(energy, 1e-9));
            if (score > bestScore) { bestScore = score; bestIndex = i; }
        }

        // Refine around the coarse winner on the full-rate grid. Each candidate is
        // scored by its correlation, normalised by the candidate's own energy.
        int coarseStart = bestIndex * Decimation - Margin;
        int best = coarseStart;
        bestScore = double.NegativeInfinity;
        var naturalOverlap = mono.AsSpan(
            Math.Min(Math.Max(0, natural + Margin), mono.Length - Hop), Hop);
        for (int offset = -Decimation; offset <= Decimation; offset++)
        {
            int i = coarseStart + offset + Margin;
            int candidate = coarseStart + offset;
            if (i < 0 || i + Hop > mono.Length || candidate < lowestStart || candidate > highestStart)
                continue;
            var block = mono.AsSpan(i, Hop);
            double score = Dot(naturalOverlap, block)
                         / Math.Sqrt(Math.Max(Dot(block, block), 1e-9));
            if (score > bestScore) { bestScore = score; best = candidate; }
        }

        // Final clamp, because the coarse winner can still map outside the permitted range when
        // all refine candidates are skipped.
        return Math.Min(Math.Max(best, lowestStart), highestStart);
    }

    private static int FloorDiv(int a, int b) =>
        a < 0 ? -((-a + b - 1) / b) : a / b;

    private static double Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // Callers pass equal-length spans; the SIMD part and the scalar tail both index b by a's
        // length.
        int k = 0;
        var sum = Vector<float>.Zero;
        for (; k + Vector<float>.Count <= a.Length; k += Vector<float>.Count)
            sum += new Vector<float>(a.Slice(k)) * new Vector<float>(b.Slice(k));
        double acc = Vector.Sum(sum);
        for (; k < a.Length; k++)
            acc += a[k] * b[k];
        return acc;
    }

    private static readonly float[] Kernel = BuildKernel();

    private static float[] BuildKernel()
    {
        // Two extra entries let interpolation read row + 1 at the very end of the table.
        var kernel = new float[ZeroCrossings * TableResolution + 2];
        for (int i = 0; i < kernel.Length; i++)
        {
            double x = i / (double)TableResolution;
            if (x > ZeroCrossings) { kernel[i] = 0f; continue; }
            double sinc = x == 0 ? 1.0 : Math.Sin(Math.PI * x) / (Math.PI * x);
            double blackman = 0.42 + 0.5 * Math.Cos(Math.PI * x / ZeroCrossings)
                                   + 0.08 * Math.Cos(2 * Math.PI * x / ZeroCrossings);
            kernel[i] = (float)(sinc * blackman);
        }
        return kernel;
    }

    /// <summary>
    /// Band-limited resampling. Source positions advance by <paramref name="step"/>
    /// for each output sample. Each output sample is read through the windowed-sinc
    /// kernel, and source indices past either end are mirrored back into range.
    /// </summary>
    public static AudioData Resample(AudioData audio, double step, int outputLength)
    {
        var left = new float[outputLength];
        var right = new float[outputLength];
        // When stepping faster than one source sample per output sample, lower the
        // cutoff with the step to avoid aliasing.
        double cutoff = step > 1.0 ? 0.97 / step : 1.0;
        // A lower cutoff stretches the kernel in source samples, e.g. step 2 gives cutoff 0.485
        // and radius 25.
        int radius = (int)Math.Ceiling(ZeroCrossings / cutoff);
        var srcL = audio.Left;
        var srcR = audio.Right;
        int srcLength = audio.Count;

        Parallel.For(0, (outputLength + ParallelChunk - 1) / ParallelChunk, chunk =>
        {
            int end = Math.Min(outputLength, (chunk + 1) * ParallelChunk);
            for (int n = chunk * ParallelChunk; n < end; n++)
        {
            double source = n * step;
            int first = (int)Math.Floor(source);
            int from = first - radius + 1;
            int to = first + radius;
            float sumL = 0f, sumR = 0f, gain = 0f;
            for (int s = from; s <= to; s++)
            {
                double distance = Math.Abs(source - s) * cutoff * TableResolution;
                int row = (int)distance;
                // Taps whose interpolation would run past the table have weight zero and are
                // skipped.
                if (row >= Kernel.Length - 1) continue;
                float fraction = (float)(distance - row);
                float weight = Kernel[row] + (Kernel[row + 1] - Kernel[row]) * fraction;
                gain += weight;
                int k = (uint)s < (uint)srcLength ? s : Mirror(s, srcLength);
                sumL += weight * srcL[k];
                sumR += weight * srcR[k];
            }
            // Normalise by the sum of the tap weights.
            float scale = gain > 0f ? 1f / gain : 0f;
            left[n] = sumL * scale;
            right[n] = sumR * scale;
            }
        });
        return new AudioData(left, right);
    }
}
