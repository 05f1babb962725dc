/*
 * Converts one or two channels of float samples between sample rates with a precomputed polyphase
 * windowed-sinc filter. Resample checks the rates and works out the output length, then either
 * copies the samples or builds a Filter and runs it. The stereo overload does both channels at
 * once, and each channel builds its own Filter from the same rates and length. The Filter
 * constructor sets the kernel size, chooses exact or interpolated phases and fills the coefficient
 * table. Run then splits the output into blocks handled in parallel, picking for each output
 * sample a first input index and a coefficient row.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace WaveStudio.Core.IO;

/// <summary>
/// Band-limited (sinc, Kaiser-windowed) resampling for when a track is
/// exported at a rate different from its own.
///
/// Conversion ratios are almost always small (44 100 Hz against 48 000 Hz
/// reduces to 147/160), so the filter is a fixed table of phase-by-tap
/// coefficients, and when the reduced ratio needs at most 4096 phases the
/// output lands exactly on those phases.
///
/// Any other ratio uses a 4096-phase table with linear interpolation between
/// neighboring phases.
/// </summary>
public static class Resampler
{
    private const double StopbandDB = 100.0;
    /// <summary>
    /// Zero crossings on each side of the kernel at full bandwidth; it also caps the number of
    /// series terms in BesselI0.
    /// </summary>
    private const int HalfLength = 64;
    /// <summary>
    /// Passband edge as a fraction of the lower rate's Nyquist frequency.
    /// </summary>
    private const double Cutoff = 0.95;
    private const int MaxExactPhases = 4096;
    /// <summary>
    /// Number of output samples in each parallel work item.
    /// </summary>
    private const int Block = 16 * 1024;

    /// <summary>Resamples one channel. <c>real_index = output_index * from_rate / to_rate</c>.</summary>
    public static float[] Resample(float[] input, double fromRate, double toRate,
        int? outputLength = null)
    {
        // Written as !(x > 0) so that NaN rates are rejected as well.
        if (!(fromRate > 0) || !(toRate > 0)) throw new ArgumentException("Sample rates must be positive.");
        // The default length scales the input by the rate ratio: 1000 samples from 44100 to 48000
        // gives 1088.43, which rounds to 1088.
        int count = outputLength ?? (int)Math.Round(input.Length * toRate / fromRate,
            MidpointRounding.AwayFromZero);
        if (fromRate == toRate)
        {
            // Equal rates copy the samples, truncating or zero-padding them to count.
            var same = new float[count];
            Array.Copy(input, same, Math.Min(count, input.Length));
            return same;
        }
        return new Filter(fromRate, toRate).Run(input, count);
    }

    public static (float[] Left, float[] Right) Resample(float[] left, float[] right,
        double fromRate, double toRate, int? outputLength = null)
    {
        float[]? outLeft = null, outRight = null;
        // The channels are independent, so they run concurrently, and the shared outputLength
        // keeps both results the same length.
        Parallel.Invoke(
            () => outLeft = Resample(left, fromRate, toRate, outputLength),
            () => outRight = Resample(right, fromRate, toRate, outputLength));
        return (outLeft!, outRight!);
    }

    private sealed class Filter
    {
        // Step between output samples in input samples.
        private readonly double step;
        private readonly long numerator, denominator;   // reduced step when exact
        private readonly bool exact;                    // output phases are exact indices
        /// <summary>
        /// Number of taps on each side of the sample position.
        /// </summary>
        private readonly int half;
        /// <summary>
        /// taps = 2 * half coefficients per phase; stride rounds that up to whole SIMD vectors, and
        /// the padding stays zero.
        /// </summary>
        private readonly int taps, stride;
        private readonly int phases;
        private readonly float[] table;

        public Filter(double fromRate, double toRate)
        {
            // When downsampling, the cutoff falls with the output rate and the kernel widens in
            // proportion. From 48000 to 44100 gives factor 0.91875, zerosPerTap 69.66, half 70,
            // taps 140, and stride 144 when a vector holds 8 floats.
            double factor = Math.Min(1.0, toRate / fromRate);   // cutoff relative to input rate
            double zerosPerTap = HalfLength / factor;
            half = (int)Math.Ceiling(zerosPerTap);
            taps = 2 * half;
            int width = Vector<float>.Count;
            stride = (taps + width - 1) / width * width;   // each phase padded to whole vectors
            step = fromRate / toRate;

            // Reduces the rate pair by its greatest common divisor: 44100 and 48000 share 300,
            // which gives numerator 147, denominator 160 and 160 phases.
            if (IsIntegral(fromRate) && IsIntegral(toRate))
            {
                long from = (long)fromRate, to = (long)toRate;
                long divisor = (long)BigInteger.GreatestCommonDivisor((BigInteger)from, (BigInteger)to);
                long reducedTo = to / divisor;
                if (reducedTo <= MaxExactPhases)
                {
                    exact = true;
                    numerator = from / divisor;
                    denominator = reducedTo;
                }
            }
            // The interpolated table has one extra phase, at fraction 1, so row phase + 1 always
            // exists in Run.
            phases = exact ? (int)denominator : MaxExactPhases + 1;

            // Measured in cycles per input sample, for example 0.475 when upsampling.
            double cutoff = 0.5 * factor * Cutoff;
            const double beta = 10.06126;    // Kaiser window for 100 dB
            double windowNormalizer = BesselI0(beta);
            table = new float[phases * stride];

            var scratch = new double[taps];
            for (int phase = 0; phase < phases; phase++)
            {
                // How far the output position lies past input sample upper, as a fraction of one
                // input sample.
                double fraction = exact ? (double)phase / denominator : (double)phase / MaxExactPhases;
                double total = 0;
                for (int index = 0; index < taps; index++)
                {
                    // x[n - i] multiplies coefficient[i]; a convolution's time reversal is this.
                    double position = fraction + half - 1 - index;
                    double scaled = position / zerosPerTap;     // position in half-lengths
                    double value = 0;
                    // Outside the window the coefficient is zero, so taps beyond zerosPerTap add
                    // nothing.
                    if (Math.Abs(scaled) < 1)
                    {
                        // Using the sinc limit of 1 at zero avoids dividing by zero at the center
                        // tap.
                        double sinc = 2 * cutoff * position == 0 ? 1
                            : Math.Sin(Math.PI * 2 * cutoff * position) / (Math.PI * 2 * cutoff * position);
                        value = 2 * cutoff * sinc
                            * BesselI0(beta * Math.Sqrt(1 - scaled * scaled)) / windowNormalizer;
                    }
                    scratch[index] = value;
                    total += value;
                }
                // Unity gain at DC.
                for (int index = 0; index < taps; index++)
                    table[phase * stride + index] = (float)(scratch[index] / total);
            }
        }

        /// <summary>
        /// Only whole rates below 1e9 take the exact path, which keeps the long conversions and the
        /// position * numerator products in range.
        /// </summary>
        private static bool IsIntegral(double value) => value == Math.Floor(value) && value < 1e9;

        /// <summary>
        /// Modified Bessel function of order zero, computed from its power series of terms
        /// (x²/4)^k/(k!)². Each term is built from the previous one, and the loop stops when a term
        /// drops below 1e-17 of the sum or after 63 terms.
        /// </summary>
        private static double BesselI0(double x)
        {
            double sum = 1, term = 1, quarter = x * x / 4;
            for (int k = 1; k < HalfLength; k++)
            {
                term *= quarter / ((double)k * k);
                sum += term;
                if (term < sum * 1e-17) break;
            }
            return sum;
        }

        public float[] Run(float[] input, int length)
        {
            var output = new float[length];
            int blocks = (length + Block - 1) / Block;
            Parallel.For(0, blocks, block =>
            {
                int from = block * Block, to = Math.Min(length, from + Block);
                // Each block gets its own buffer for blended coefficients, so parallel blocks
                // never share it.
                var interpolated = exact ? null : new float[stride];
                for (int position = from; position < to; position++)
                {
                    long first;
                    ReadOnlySpan<float> coefficients;
                    if (exact)
                    {
                        // Integer arithmetic gives the exact position: with 147/160, output 5
                        // gives 735, so upper is 4 and phase is 95, which is 4.59375.
                        long scaled = position * numerator;
                        long upper = scaled / denominator;
                        int phase = (int)(scaled % denominator);
                        first = upper - half + 1;
                        coefficients = table.AsSpan(phase * stride, stride);
                    }
                    else
                    {
                        double real = position * step;
                        long upper = (long)Math.Floor(real);
                        // The fraction is scaled to 4096 rows, and the clamp keeps phase + 1
                        // inside the table. weight blends row phase with row phase + 1, so a
                        // fraction of 0.3 gives row 1228 with weight 0.8.
                        double scaled = (real - upper) * MaxExactPhases;
                        int phase = Math.Min(MaxExactPhases - 1, (int)scaled);
                        float weight = (float)(scaled - phase);
                        var low = table.AsSpan(phase * stride, stride);
                        var high = table.AsSpan((phase + 1) * stride, stride);
                        for (int k = 0; k < stride; k++)
                            interpolated![k] = low[k] + (high[k] - low[k]) * weight;
                        first = upper - half + 1;
                        coefficients = interpolated;
                    }

                    // The vector path reads stride samples, padding included, so all of them must
                    // lie inside the input; near either end EdgeDot is used instead.
                    if (first >= 0 && first + stride <= input.Length)
                        output[position] = Dot(input.AsSpan((int)first, stride), coefficients);
                    else
                        output[position] = EdgeDot(input, first, coefficients);
                }
            });
            return output;
        }

        /// <summary>
        /// Treats samples outside the input as zero and sums only the real taps; output 0 has first
        /// = 1 - half, so the left half of its taps sees no data.
        /// </summary>
        private float EdgeDot(float[] input, long first, ReadOnlySpan<float> coefficients)
        {
            float total = 0;
            for (int index = 0; index < taps; index++)
            {
                long sample = first + index;
                if (sample >= 0 && sample < input.Length) total += input[sample] * coefficients[index];
            }
            return total;
        }

        private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
        {
            // Reinterprets both spans as whole vectors; with stride-sized spans the scalar tail
            // loop runs zero times.
            var va = MemoryMarshal.Cast<float, Vector<float>>(a);
            var vb = MemoryMarshal.Cast<float, Vector<float>>(b);
            var sum = Vector<float>.Zero;
            for (int i = 0; i < va.Length; i++) sum += va[i] * vb[i];
            float total = Vector.Sum(sum);
            for (int i = va.Length * Vector<float>.Count; i < a.Length; i++) total += a[i] * b[i];
            return total;
        }
    }
}
