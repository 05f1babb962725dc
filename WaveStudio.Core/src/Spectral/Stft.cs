/*
 * Provides helpers for short-time Fourier resynthesis. Frames are cut from a track with a Hann
 * window (LoadPadded), and processed frames are windowed again and summed into an output buffer
 * (OverlapAdd). The buffer is then scaled and trimmed (Finish) and stitched into a copy of the
 * track (Splice). Windows are cached per length in a concurrent dictionary shared by all callers,
 * so every caller gets the same array for a given size.
 */
using System.Collections.Concurrent;
using System.Numerics;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Spectral;

internal static class Stft
{
    static readonly ConcurrentDictionary<int, float[]> Windows = new();

    public static float[] Window(int n) => Windows.GetOrAdd(n, FFT.Hann);

    /// <summary>result[i] = a[i] * b[i], vectorized.</summary>
    public static void Multiply(ReadOnlySpan<float> a, ReadOnlySpan<float> b, Span<float> result)
    {
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            int vl = Vector<float>.Count;
            // The vector loop stops when fewer than one vector's width of samples remains, and the
            // scalar loop finishes the tail. With 8 lanes and 20 samples, the vector loop covers
            // 0..15 and the scalar loop covers 16..19. Both a and b must be at least as long as
            // result.
            for (; i + vl <= result.Length; i += vl)
                (new Vector<float>(a.Slice(i)) * new Vector<float>(b.Slice(i))).CopyTo(result.Slice(i));
        }
        for (; i < result.Length; i++) result[i] = a[i] * b[i];
    }

    /// <summary>Copies a windowed frame: window[i]*samples[start+i], zero outside the track.</summary>
    public static void LoadPadded(ReadOnlySpan<float> samples, int start, ReadOnlySpan<float> window, Span<float> windowed)
    {
        int size = windowed.Length;
        // This is the fast path, used when the whole frame lies inside the track. Otherwise each
        // sample is checked, so start = -3 gives three leading zeros.
        if (start >= 0 && start + size <= samples.Length)
        {
            Multiply(samples.Slice(start, size), window, windowed);
            return;
        }
        for (int i = 0; i < size; i++)
        {
            int index = start + i;
            windowed[i] = index < 0 || index >= samples.Length ? 0 : samples[index] * window[i];
        }
    }

    /// <summary>output[i] += chunk[i] * window[i], vectorized.</summary>
    public static void OverlapAdd(Span<float> output, ReadOnlySpan<float> chunk, ReadOnlySpan<float> window)
    {
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            int vl = Vector<float>.Count;
            for (; i + vl <= output.Length; i += vl)
                (new Vector<float>(output.Slice(i)) + new Vector<float>(chunk.Slice(i)) * new Vector<float>(window.Slice(i)))
                    .CopyTo(output.Slice(i));
        }
        for (; i < output.Length; i++) output[i] += chunk[i] * window[i];
    }

    /// <summary>Copies count accumulated samples starting at frame, scaled by 2/3.</summary>
    public static float[] Finish(float[] output, int count, int frame)
    {
        var result = new float[count];
        float scale = 2f / 3f;
        for (int i = 0; i < count; i++) result[i] = output[frame + i] * scale;
        return result;
    }

    /// <summary>Selects resynthesized samples across [start, end), crossfading over up to 256 samples
    /// at the edges of the range unless the edge is a track bound.</summary>
    public static AudioData Splice(AudioData audio, int start, int end, float[] left, float[] right, int offset)
    {
        float[] outLeft = (float[])audio.Left.Clone();
        float[] outRight = (float[])audio.Right.Clone();
        int span = end - start;
        // The edge is a quarter of the span, capped at 256, so span 400 gives an edge of 100.
        // Since the edge is at most span/4, the two fades never overlap. A span under 4 gives an
        // edge of 0, which skips both fades and avoids dividing by zero.
        int edge = Math.Min(256, span / 4);
        for (int i = 0; i < span; i++)
        {
            // left and right must hold span samples starting at offset.
            float l = left[offset + i];
            float r = right[offset + i];
            if (start > 0 && i < edge)
            {
                float t = (float)i / edge;
                l = audio.Left[start + i] * (1 - t) + l * t;
                r = audio.Right[start + i] * (1 - t) + r * t;
            }
            if (end < audio.Count && i >= span - edge)
            {
                // t falls to 0 at the last sample, so the final sample equals the original and
                // joins it without a step.
                float t = (float)(span - 1 - i) / edge;
                l = audio.Left[start + i] * (1 - t) + l * t;
                r = audio.Right[start + i] * (1 - t) + r * t;
            }
            outLeft[start + i] = l;
            outRight[start + i] = r;
        }
        return new(outLeft, outRight);
    }
}
