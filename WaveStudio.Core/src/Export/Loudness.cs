/*
 * Measures loudness and peaks and adjusts gain. WeightedEnergy filters each channel through two
 * cascaded biquads and sums squared output per hop. Integrated groups four hops into overlapping
 * blocks and applies absolute and relative gates. A 4x polyphase interpolator, driven chunk by
 * chunk through ForEachOversampledChunk or in parallel by TruePeakLinear, reconstructs
 * inter-sample peaks. Normalize and NormalizationGain combine these measurements into a gain. When
 * the predicted true peak would exceed the target ceiling, Normalize falls back to Limited, which
 * runs TruePeakLimiter and then trims any residual overshoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace WaveStudio.Core.Export;

/// <summary>ITU-R BS.1770 loudness analysis and normalization (WaveStudio.Core/Export).</summary>
public static class Loudness
{
    /// <summary>
    /// Default loudness target, in LUFS, for NormalizationGain.
    /// </summary>
    public const double NormalizationTarget = -16.0;

    /// <summary>
    /// Direct-form biquad holding its own two-sample input and output history. As a struct, each
    /// local copy filters independently.
    /// </summary>
    private struct Biquad(double b0, double b1, double b2, double a1, double a2)
    {
        private readonly double b0 = b0, b1 = b1, b2 = b2, a1 = a1, a2 = a2;
        private double x1, x2, y1, y2;
        public double Process(double x)
        {
            var y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = y;
            return y;
        }
    }

    /// <summary>
    /// Four output positions per input frame: the original sample plus three interpolated phases.
    /// </summary>
    public const int Oversampling = 4;
    /// <summary>
    /// Sixteen taps per phase, which makes a 64-tap prototype across the four phases.
    /// </summary>
    public const int TapsPerPhase = 16;

    // Windowed-sinc phase-1,2,3 kernels for 4x upsampling (interleaved taps of the 64-tap lowpass,
    // normalized to unity DC gain per phase).
    private static readonly float[][] phaseKernels = Enumerable.Range(1, Oversampling - 1).Select
    (phase =>
    {
        const double half = 32.0;
        var taps = Enumerable.Range(0, TapsPerPhase).Select(q =>
        {
            // The phase is 1–3, so the position is never a multiple of 4 and the sinc never
            // divides by zero. For q 0–15 at phase 1, the positions run from 29 down to −31.
            var position = Oversampling * (7 - q) + phase;
            var x = position / (double)Oversampling * Math.PI;
            var sinc = Math.Sin(x) / x;
            var window = 0.42 + 0.5 * Math.Cos(Math.PI * position / half) + 0.08 * Math.Cos(2 * Math.PI * position / half);
            return sinc * window;
        }).ToArray();
        var sum = 0.0;
        foreach (var t in taps) sum += t;
        return taps.Select(t => (float)(t / sum)).ToArray();
    }).ToArray();

    /// <summary>
    /// Each channel fills its own array in parallel. Samples after the last full hop go into tails,
    /// which count toward total but not toward any block. With a hop of 4800 and 10000 samples,
    /// there are 2 blocks and a 400-sample tail per channel. The per-channel blocks are then
    /// summed.
    /// </summary>
    private static (double[] Blocks, double Total) WeightedEnergy(AudioData audio, int hop)
    {
        var blockCount = audio.Count / hop;
        var blocks = new double[blockCount];
        var otherBlocks = new double[blockCount];
        var tails = new double[2];
        Parallel.For(0, 2, c =>
        {
            var target = c == 0 ? blocks : otherBlocks;
            var shelf = new Biquad(1.53512485958697, -2.69169618940638, 1.19839281085285, -1.69065929318241, 0.73248077421585);
            var highpass = new Biquad(1, -2, 1, -1.99004745483398, 0.99007225036621);
            double sum = 0;
            var block = 0;
            var remainingInBlock = hop;
            foreach (var sample in c == 0 ? audio.Left : audio.Right)
            {
                var weighted = highpass.Process(shelf.Process(sample));
                sum += weighted * weighted;
                if (--remainingInBlock == 0)
                {
                    remainingInBlock = hop;
                    if (block < target.Length) target[block] = sum;
                    block++;
                    sum = 0;
                }
            }
            tails[c] = sum;
        });
        var total = 0.0;
        foreach (var value in blocks) total += value;
        total += tails[0];
        foreach (var value in otherBlocks) total += value;
        total += tails[1];
        for (var index = 0; index < blockCount; index++) blocks[index] += otherBlocks[index];
        return (blocks, total);
    }

    /// <summary>
    /// The power is floored at 1e-12 so silence yields about −120.7 instead of negative infinity.
    /// </summary>
    private static double Lufs(double power) => -0.691 + 10 * Math.Log10(Math.Max(power, 1e-12));

    /// <summary>Integrated program loudness (400 ms blocks, 75 percent overlap, no residual trim).</summary>
    public static double? Integrated(AudioData audio)
    {
        if (audio.Count <= 0) return null;

        // 19200 frames, 400 ms at 48 kHz. The hop of 4800 gives the 75 percent overlap.
        const int blockSize = 480 * 40;
        const int hop = blockSize / 4;
        var (weighted, total) = WeightedEnergy(audio, hop);
        // A clip shorter than one block uses its whole mean power, tail included, with no gating.
        // Silence returns null.
        if (audio.Count < blockSize)
        {
            var power = total / audio.Count;
            return power > 1e-12 ? Lufs(power) : null;
        }

        var blockPowers = new List<double>(Math.Max(0, weighted.Length - 3));
        // Each block sums four consecutive hops. 48000 frames make 10 hops and 7 blocks; any tail
        // past the last hop is ignored.
        for (var start = 0; start + 4 <= weighted.Length; start++)
            blockPowers.Add((weighted[start] + weighted[start + 1] + weighted[start + 2] + weighted[start + 3]) / blockSize);
        // The absolute gate drops blocks at or below −70 LUFS. If nothing remains, loudness is
        // undefined and null is returned.
        var absolute = blockPowers.Where(p => Lufs(p) > -70).ToList();
        if (absolute.Count == 0) return null;
        // ITU-R BS.1770-4/5 use an absolutely gated block mean for the relative gate.
        var relativeThreshold = Lufs(Sum(absolute) / absolute.Count) - 10;
        var gated = absolute.Where(p => Lufs(p) > relativeThreshold).ToList();
        if (gated.Count == 0) return null;
        return Lufs(Sum(gated) / gated.Count);
    }

    private static double Sum(List<double> values)
    {
        var total = 0.0;
        foreach (var value in values) total += value;
        return total;
    }

    public static float? NormalizationGain(AudioData audio, double target = NormalizationTarget)
    {
        if (Integrated(audio) is not { } lufs) return null;
        // Raising −22 LUFS to −16 gives +6 dB, about ×1.995. The cap keeps the sample peak at
        // 10^−0.05, about −1 dBFS, so a peak of 0.8 limits the gain to about 1.237.
        var gain = Math.Pow(10, (target - lufs) / 20);
        var peak = audio.Peak;
        var ceiling = Math.Pow(10, -0.05);
        if (peak * gain > ceiling) gain = ceiling / peak;
        return (float)gain;
    }

    // Runs the 4x polyphase interpolator over the samples a chunk at a time; the input and the three
    // phase buffers are reused for every chunk.
    public static void ForEachOversampledChunk(float[] samples, Action<int, int, float[][]> body, int chunk = 65536)
    {
        // Buffers are sized to the smaller of the chunk and the input, so short inputs allocate
        // less. The input buffer carries 15 extra frames for the filter taps.
        var capacity = Math.Min(chunk, samples.Length);
        var input = new float[capacity + TapsPerPhase - 1];
        var phases = new float[phaseKernels.Length][];
        for (var phase = 0; phase < phases.Length; phase++) phases[phase] = new float[capacity];
        for (var start = 0; start < samples.Length; start += chunk)
        {
            var count = Math.Min(chunk, samples.Length - start);
            // Each chunk reads 7 frames before and 8 after its own range. Positions outside the
            // samples stay zero from the clear, so for the first chunk the input starts with 7
            // zeros.
            var sourceStart = start - 7;
            var copyStart = Math.Max(0, sourceStart);
            var copyEnd = Math.Min(samples.Length, sourceStart + count + TapsPerPhase - 1);
            Array.Clear(input);
            samples.AsSpan(copyStart, copyEnd - copyStart).CopyTo(input.AsSpan(copyStart - sourceStart));

            Interpolate(input, count, phases[0], phases[1], phases[2]);
            // The body receives buffers reused across chunks. Only the first count entries of each
            // phase are valid, and the contents are overwritten on the next chunk.
            body(start, count, phases);
        }
    }
    /// <summary>
    /// Each tap is broadcast across every vector lane so one multiply serves several adjacent
    /// outputs.
    /// </summary>
    private static readonly Vector<float>[][] kernelVectors = phaseKernels.Select(k => k.Select(t => new Vector<float>(t)).ToArray()).ToArray();
    /// <summary>
    /// Output q is filtered from input[q..q+15], so input must hold count+15 entries. The vector
    /// loop fills whole lane groups; the scalar loop finishes the remainder, or all outputs when
    /// there is no acceleration.
    /// </summary>
    private static void Interpolate(float[] input, int count, float[] phase1, float[] phase2, float[] phase3)
    {
        var width = Vector<float>.Count;
        var q = 0;
        if (Vector.IsHardwareAccelerated)
        {
            var k1 = kernelVectors[0]; var k2 = kernelVectors[1]; var k3 = kernelVectors[2];
            var span = input.AsSpan();
            for (; q + width <= count; q += width)
            {
                var v1 = Vector<float>.Zero; var v2 = Vector<float>.Zero; var v3 = Vector<float>.Zero;
                for (var tap = 0; tap < TapsPerPhase; tap++)
                {
                    var v = new Vector<float>(span.Slice(q + tap, width)); v1 += v * k1[tap]; v2 += v * k2[tap]; v3 += v * k3[tap];
                }
                v1.CopyTo(phase1, q); v2.CopyTo(phase2, q); v3.CopyTo(phase3, q);
            }
        }
        var kr1 = phaseKernels[0]; var kr2 = phaseKernels[1]; var kr3 = phaseKernels[2];
        for (; q < count; q++)
        {
            float s1 = 0, s2 = 0, s3 = 0;
            for (var tap = 0; tap < TapsPerPhase; tap++)
            {
                var sample = input[q + tap];
                s1 += sample * kr1[tap]; s2 += sample * kr2[tap]; s3 += sample * kr3[tap];
            }
            phase1[q] = s1; phase2[q] = s2; phase3[q] = s3;
        }
    }

    // Chunking bounds memory because the true-peak envelope is reconstructed locally and then
    // discarded a chunk at a time.
    public static float TruePeakLinear(float[] samples)
    {
        // Chunk count is a ceiling division. Each worker gets its own thread-local buffer set and
        // returns it for reuse, and each chunk writes only its own slot in peaks.
        if (samples.Length == 0) return 0;
        var chunk = 65536;
        var count = (samples.Length + chunk - 1) / chunk;
        var size = Math.Min(chunk, samples.Length);
        var peaks = new float[count];
        Parallel.For(0, count, () => (new float[size + TapsPerPhase - 1], new float[size], new float[size], new float[size]), (index, _, buffers) =>
        {
            var (input, phase1, phase2, phase3) = buffers;
            var offset = index * chunk;
            var frames = Math.Min(chunk, samples.Length - offset);
            var sourceStart = offset - 7;
            var copyStart = Math.Max(0, sourceStart);
            var copyEnd = Math.Min(samples.Length, sourceStart + frames + TapsPerPhase - 1);
            Array.Clear(input);
            samples.AsSpan(copyStart, copyEnd - copyStart).CopyTo(input.AsSpan(copyStart - sourceStart));
            Interpolate(input, frames, phase1, phase2, phase3);
            // The peak covers the original samples as well as the three interpolated phases.
            peaks[index] = Math.Max(Math.Max(MaxMagnitude(samples.AsSpan(offset, frames)), MaxMagnitude(phase1.AsSpan(0, frames))),
                Math.Max(MaxMagnitude(phase2.AsSpan(0, frames)), MaxMagnitude(phase3.AsSpan(0, frames))));
            return buffers;
        }, _ => { });
        return peaks.Max();
    }

    internal static float MaxMagnitude(ReadOnlySpan<float> samples)
    {
        var best = 0f;
        var index = 0;
        if (Vector.IsHardwareAccelerated && samples.Length >= Vector<float>.Count)
        {
            // Cast covers only whole vectors, and index then resumes the scalar loop at the
            // leftover tail.
            var vectors = MemoryMarshal.Cast<float, Vector<float>>(samples);
            var maximum = Vector<float>.Zero;
            foreach (var value in vectors) maximum = Vector.Max(maximum, Vector.Abs(value));
            for (var lane = 0; lane < Vector<float>.Count; lane++) best = Math.Max(best, maximum[lane]);
            index = vectors.Length * Vector<float>.Count;
        }
        for (; index < samples.Length; index++) best = Math.Max(best, Math.Abs(samples[index]));
        return best;
    }

    public static double TruePeak(AudioData audio)
    {
        var peaks = new float[2];
        Parallel.For(0, 2, c => peaks[c] = TruePeakLinear(c == 0 ? audio.Left : audio.Right));
        var peak = Math.Max(peaks[0], peaks[1]);
        // The result is in dB; a silent clip returns negative infinity.
        return peak > 0 ? 20 * Math.Log10(peak) : double.NegativeInfinity;
    }

    public static AudioData Normalize(AudioData audio, LoudnessTarget target, double? measuredLoudness = null)
    {
        if (audio.Count <= 0) return audio;
        if (target == LoudnessTarget.None) return audio;
        if (target == LoudnessTarget.Peak)
        {
            var peak = audio.Peak;
            // The Peak target scales the sample peak to about −1 dBFS. All-zero audio is returned
            // unchanged.
            return peak > 0 ? Scaled(audio, (float)Math.Pow(10, -0.05) / peak) : audio;
        }
        // A target without a LUFS value, or audio whose loudness is undefined, is returned
        // unchanged. A supplied measurement skips re-analysis.
        if (LoudnessTargetInfo.Lufs(target) is not { } lufsTarget ||
            (measuredLoudness ?? Integrated(audio)) is not { } lufs) return audio;
        var delta = lufsTarget - lufs;
        var gained = Scaled(audio, (float)Math.Pow(10, delta / 20));
        // Uniform gain shifts the true peak by exactly delta dB, so it is predicted from the
        // original. A true peak of −3 with delta +5 gives +2, which exceeds a −1 ceiling and
        // triggers limiting.
        if (TruePeak(audio) + delta > LoudnessTargetInfo.Ceiling(target)) gained = Limited(gained, LoudnessTargetInfo.Ceiling(target));
        return gained;
    }

    public static AudioData Limited(AudioData audio, double ceiling)
    {
        var limited = TruePeakLimiter.Apply(audio, ceiling);
        var residual = TruePeak(limited);
        // If the limiter overshoots, the output is scaled down by the excess plus 0.05 dB. A
        // residual of −0.8 against a −1 ceiling applies −0.25 dB.
        if (residual <= ceiling) return limited;

        return Scaled(limited, (float)Math.Pow(10, (ceiling - residual - 0.05) / 20));
    }

    public static AudioData Scaled(AudioData audio, float gain)
        => gain == 1 ? audio : new AudioData(Multiply(audio.Left, gain), Multiply(audio.Right, gain));

    private static float[] Multiply(float[] samples, float gain)
    {
        var result = new float[samples.Length];
        for (var index = 0; index < result.Length; index++) result[index] = samples[index] * gain;
        return result;
    }

    public static string Label(double? lufs, double truePeak)
    {
        // Values are shown to one decimal in invariant culture, with typographic minus signs. Null
        // or non-finite values show as −∞, so −14.27 and −1.03 render as "−14.3 LUFS, −1.0 dBTP".
        string Number(double value) => double.IsFinite(value) ? value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture).Replace("-", "−") : "−∞";
        return $"{(lufs is { } value ? Number(value) : "−∞")} LUFS, {Number(truePeak)} dBTP";
    }
}
