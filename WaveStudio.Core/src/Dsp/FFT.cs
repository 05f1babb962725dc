/*
 * Computes spectra of real power-of-two-length signals by treating even and odd samples as the
 * real and imaginary parts of a half-length complex sequence. That sequence goes through one
 * radix-2 complex transform, and an unpack pass then separates the two halves. The constructor
 * precomputes every table the transforms read: bit-reversal swap pairs, stage twiddles and unpack
 * twiddles. These tables are only read afterwards, so one instance per size can be shared through
 * the static cache. Forward leaves the extra real-valued bin in imag[0], and Magnitudes reads it
 * back from there into the last bin.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;


namespace WaveStudio.Core.Dsp
{
    /// <summary>
    /// In-place FFT for real input, using the single-FFT N/2 packing trick and precomputed
    /// bit-reversal swap table (no runtime bit reversal).
    /// </summary>
    public sealed class FFT
    {
        /// <summary>
        /// Flat list of index pairs (i, j) with i &lt; j, consumed two at a time by Complex to
        /// apply the bit-reversal permutation.
        /// </summary>
        private readonly int[] swaps;
        /// <summary>
        /// Stage twiddles for angles 2πk/Half, for k below Half/2, indexed with a per-stage stride
        /// in Complex.
        /// </summary>
        private readonly float[] twiddleCos;
        private readonly float[] twiddleSin;
        /// <summary>
        /// Unpack twiddles for angles 2πk/N, with k from 0 to Half/2 inclusive, so the last entry
        /// is a quarter turn.
        /// </summary>
        private readonly float[] splitCos;
        private readonly float[] splitSin;

        public int N { get; }
        public int Half { get; }

        /// <summary>
        /// One instance per size; Shared callers of the same n get the same object and reuse its
        /// tables.
        /// </summary>
        private static readonly ConcurrentDictionary<int, FFT> Cache = new();

        public static FFT Shared(int n) =>
            Cache.GetOrAdd(n, static size => new FFT(size));

        public FFT(int n)
        {
            // Sizes must be powers of two above 8, so the smallest accepted n is 16, giving Half =
            // 8 and logHalf = 3.
            if (n <= 8 || !BitOperations.IsPow2(n)) throw new ArgumentOutOfRangeException(nameof(n));
            N = n;
            Half = n / 2;

            int logHalf = BitOperations.Log2((uint)Half);
            var swapPairs = new List<int>();
            for (int i = 0; i < Half; i++)
            {
                // Reverses all 32 bits, then shifts away the low ones to leave a logHalf-bit
                // reversal; with Half = 8, i = 1 (001) maps to j = 4 (100).
                int j = (int)(ReverseBits((uint)i) >>> (32 - logHalf));
                // Recording only i < j stores each swap once and skips indices that map to
                // themselves, such as 0 and 5 (101) when Half = 8.
                if (i < j) { swapPairs.Add(i); swapPairs.Add(j); }
            }
            swaps = swapPairs.ToArray();

            twiddleCos = new float[Half / 2];
            twiddleSin = new float[Half / 2];
            for (int k = 0; k < Half / 2; k++)
            {
                twiddleCos[k] = (float)Math.Cos(2 * Math.PI * k / Half);
                twiddleSin[k] = (float)Math.Sin(2 * Math.PI * k / Half);
            }

            splitCos = new float[Half / 2 + 1];
            splitSin = new float[Half / 2 + 1];
            for (int k = 0; k <= Half / 2; k++)
            {
                splitCos[k] = (float)Math.Cos(2 * Math.PI * k / n);
                splitSin[k] = (float)Math.Sin(2 * Math.PI * k / n);
            }
        }

        /// <summary>
        /// Swaps adjacent bits, then pairs, nibbles, bytes and finally the two 16-bit halves,
        /// reversing the whole word without a loop.
        /// </summary>
        private static uint ReverseBits(uint v)
        {
            v = ((v >> 1) & 0x55555555) | ((v & 0x55555555) << 1);
            v = ((v >> 2) & 0x33333333) | ((v & 0x33333333) << 2);
            v = ((v >> 4) & 0x0F0F0F0F) | ((v & 0x0F0F0F0F) << 4);
            v = ((v >> 8) & 0x00FF00FF) | ((v & 0x00FF00FF) << 8);
            return (v >> 16) | (v << 16);
        }

        /// <summary>
        /// Forward FFT of a real signal into separate real and imag arrays.
        /// Both arrays must be length N/2.
        /// Single FFT of size N/2 with unpack step — no zero-padding needed.
        /// </summary>
        public void Forward(
            ReadOnlySpan<float> input,
            Span<float> real,
            Span<float> imag)
        {
            // real and imag receive the spectrum in place, so they also serve as the scratch
            // buffers for the packed sequence.
            if (input.Length != N || real.Length != Half || imag.Length != Half)
                throw new ArgumentException("FFT buffer sizes");

            // Even samples become the real parts and odd samples the imaginary parts of Half
            // complex values.
            for (int i = 0; i < Half; i++)
            {
                real[i] = input[2 * i];
                imag[i] = input[2 * i + 1];
            }

            Complex(real, imag, inverse: false);

            // Bin 0 pairs with itself, so it is unpacked on its own: the sum goes to real[0] and
            // the difference is stored in imag[0].
            float z0Re = real[0];
            float z0Im = imag[0];
            real[0] = 2f * (z0Re + z0Im);
            imag[0] = 2f * (z0Re - z0Im);

            int half = Half / 2;
            // Each pass handles bin k and its mirror m = Half - k together, reading both originals
            // before writing either. With Half = 8, k runs 1..4 against m = 7, 6, 5, 4.
            for (int k = 1; k <= half; k++)
            {
                int m = Half - k;

                float zkRe = real[k];
                float zkIm = imag[k];

                float zmRe = real[m];
                float zmIm = -imag[m];

                float sumRe = zkRe + zmRe;
                float sumIm = zkIm + zmIm;

                float difRe = zkRe - zmRe;
                float difIm = zkIm - zmIm;

                float twCos = splitCos[k];
                float twSin = splitSin[k];

                float wkRe = twCos * difIm - twSin * difRe;
                float wkIm = twCos * difRe + twSin * difIm;

                float evenRe = sumRe + wkRe;
                float evenIm = sumIm - wkIm;

                // When k reaches Half/2, m equals k; skipping this block keeps that middle bin
                // from being written twice.
                if (k != m)
                {
                    float zmReOrig = real[m];
                    float zmImOrig = imag[m];
                    float zkReOrig = real[k];
                    float zkImNeg = -imag[k];

                    float sumReM = zmReOrig + zkReOrig;
                    float sumImM = zmImOrig + zkImNeg;
                    float difReM = zmReOrig - zkReOrig;
                    float difImM = zmImOrig - zkImNeg;

                    float wkReM = -twCos * difImM - twSin * difReM;
                    float wkImM = -twCos * difReM + twSin * difImM;

                    real[m] = sumReM + wkReM;
                    imag[m] = sumImM - wkImM;
                }

                // Written last because the mirror block above reread real[k] and imag[k] as
                // originals.
                real[k] = evenRe;
                imag[k] = evenIm;
            }
        }

        /// <summary>
        /// Inverse FFT of complex arrays (real and imag) back into a real signal.
        /// </summary>
        public void Inverse(
            Span<float> real,
            Span<float> imag,
            Span<float> output)
        {
            if (output.Length != N || real.Length != Half || imag.Length != Half)
                throw new ArgumentException("FFT buffer sizes");

            // Reverses the bin-0 packing that Forward stored, recombining real[0] and imag[0]
            // before the mirror-pair loop.
            float z0Re = real[0];
            float z0Im = imag[0];
            real[0] = z0Re + z0Im;
            imag[0] = z0Re - z0Im;

            int half = Half / 2;
            // Same mirror pairing as Forward (k with Half - k, middle bin once), using the
            // opposite rotation to rebuild the packed half-length spectrum.
            for (int k = 1; k <= half; k++)
            {
                int m = Half - k;

                float twCos = splitCos[k];
                float twSin = splitSin[k];

                float zkRe = real[k];
                float zkIm = imag[k];
                float zmRe = real[m];
                float zmIm = -imag[m];

                float sumRe = zkRe + zmRe;
                float sumIm = zkIm + zmIm;
                float difRe = zmRe - zkRe;
                float difIm = zmIm - zkIm;

                float naRe = -difRe;

                float wkRe = difIm * twCos - naRe * twSin;
                float wkIm = difIm * twSin + naRe * twCos;

                float evenRe = sumRe + wkRe;
                float evenIm = sumIm + wkIm;

                if (k != m)
                {
                    float zkReOrig = real[k];
                    float zkImNeg = -imag[k];
                    float zmReOrig = real[m];
                    float zmImOrig = imag[m];

                    float sumReM = zmReOrig + zkReOrig;
                    float sumImM = zmImOrig + zkImNeg;
                    float difReM = zkReOrig - zmReOrig;
                    float difImM = zkImNeg - zmImOrig;

                    float naReM = -difReM;

                    float wkReM = -difImM * twCos - naReM * twSin;
                    float wkImM = difImM * twSin - naReM * twCos;

                    real[m] = sumReM + wkReM;
                    imag[m] = sumImM + wkImM;
                }

                real[k] = evenRe;
                imag[k] = evenIm;
            }

            // After the inverse complex transform, real and imag hold the even and odd output
            // samples.
            Complex(real, imag, inverse: true);

            // For N = 16 this multiplies every sample by 1/32.
            float scale = 1f / (2 * N);
            for (int i = 0; i < Half; i++)
            {
                output[2 * i] = real[i] * scale;
                output[2 * i + 1] = imag[i] * scale;
            }
        }

        // -----------------------------------------------------------------
        // Magnitude
        // -----------------------------------------------------------------

        public float[] Magnitudes(
            ReadOnlySpan<float> real,
            ReadOnlySpan<float> imag)
        {
            // Half + 1 bins: 0 through Half, where the last comes from the value packed into
            // imag[0].
            var result = new float[Half + 1];
            Magnitudes(real, imag, result);
            return result;
        }

        public void Magnitudes(
            ReadOnlySpan<float> real,
            ReadOnlySpan<float> imag,
            Span<float> result)
        {
            // Needs real and imag of at least Half elements and result of at least Half + 1. The
            // two packed bins are real-valued, so only their absolute values are taken.
            result[0] = MathF.Abs(real[0]);
            result[Half] = MathF.Abs(imag[0]);

            for (int k = 1; k < Half; k++)
                result[k] = MathF.Sqrt(real[k] * real[k] + imag[k] * imag[k]);
        }

        // -----------------------------------------------------------------
        // Hann window
        // -----------------------------------------------------------------

        public static float[] Hann(int n)
        {
            // Divides by n rather than n - 1, so window[0] is 0 but the last sample is not; for n
            // = 4 the window is 0, 0.5, 1, 0.5.
            var window = new float[n];
            for (int i = 0; i < n; i++)
                window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n));
            return window;
        }

        // -----------------------------------------------------------------
        // Core DIT complex transform (Cooley-Tukey DIT radix-2)
        // -----------------------------------------------------------------

        private void Complex(
            Span<float> re,
            Span<float> im,
            bool inverse)
        {
            // Permutes real and imaginary parts together so the butterflies below can run in
            // natural order.
            for (int p = 0; p < swaps.Length; p += 2)
            {
                int i = swaps[p];
                int j = swaps[p + 1];

                ref float ri = ref re[i]; ref float rj = ref re[j];
                float tmpR = ri; ri = rj;
                rj = tmpR;

                ref float ii = ref im[i]; ref float ij = ref im[j];
                float tmpI = ii; ii = ij;
                ij = tmpI;
            }

            int N2 = Half;
            // Forward uses negative-angle twiddles and inverse positive; the magnitudes come from
            // the same table.
            float sign = inverse ? 1 : -1;

            // The first stage pairs neighbours with a twiddle of 1, so it is done without
            // multiplies.
            for (int s = 0; s + 1 < N2; s += 2)
            {
                float aR = re[s], aI = im[s];
                float bR = re[s + 1], bI = im[s + 1];
                re[s] = aR + bR; im[s] = aI + bI;
                re[s + 1] = aR - bR; im[s + 1] = aI - bI;
            }

            // Remaining stages double the butterfly span from 4 up to Half, each combining two
            // blocks of size/2.
            for (int size = 4; size <= N2; size <<= 1)
            {
                int half = size >> 1;
                // A stride of Half/size makes twIdx reach angles 2πm/size. The largest index is
                // (size/2 - 1)·(Half/size), which stays below Half/2, the table length.
                int step = N2 / size;

                for (int blockStart = 0; blockStart < N2; blockStart += size)
                {
                    // Restarts at angle zero for each block, since every block in a stage uses the
                    // same twiddle sequence.
                    int twIdx = 0;
                    for (int m = 0; m < half; m++)
                    {
                        float twCos = twiddleCos[twIdx];
                        float twSin = sign * twiddleSin[twIdx];

                        int evenIdx = blockStart + m;
                        int oddIdx = evenIdx + half;

                        float zmR = re[oddIdx] * twCos - im[oddIdx] * twSin;
                        float zmI = re[oddIdx] * twSin + im[oddIdx] * twCos;

                        float uR = re[evenIdx];
                        float uI = im[evenIdx];

                        re[evenIdx] = uR + zmR; im[evenIdx] = uI + zmI;
                        re[oddIdx] = uR - zmR; im[oddIdx] = uI - zmI;

                        twIdx += step;
                    }
                }
            }
        }
    }
}
