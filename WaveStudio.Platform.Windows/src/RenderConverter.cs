/*
 * Resamples a pull-based stereo source to the device rate by linear interpolation and writes each
 * block into a device buffer through the target format. Each Render call first drops source frames
 * that the fractional read position has passed. It then pulls enough new frames to cover the block
 * plus lookahead, interpolates every output frame and advances the position by frames times step.
 * The buffered arrays, count and position persist between calls, so interpolation stays continuous
 * across block boundaries.
 */
using System.Runtime.Versioning;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Platform.Windows;

/// <summary>Источник программы: стереосэмплы на частоте рендерера; возвращает число записанных кадров.</summary>
internal delegate int RenderSource(Span<float> left, Span<float> right);

/// <summary>
/// Линейное пересэмплирование программы до частоты устройства. Совпадение частот —
/// лишь частный случай того же прохода.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class RenderConverter
{
    /// <summary>
    /// Source frames consumed per output frame. For a 44100 Hz source on a 48000 Hz device it is
    /// 0.91875. For equal rates it is exactly 1, so every point lands on a whole frame and the
    /// fraction is zero.
    /// </summary>
    private readonly double step;
    private SampleFormat target;
    private RenderSource source;
    private bool endless;
    /// <summary>
    /// Buffered source frames. Only the first count entries are valid, and after each drop index 0
    /// holds the frame at floor(position).
    /// </summary>
    private float[] left, right;
    private float[] outLeft, outRight;
    private int count;
    /// <summary>
    /// Fractional read position, measured from index 0 of left and right.
    /// </summary>
    private double position;
    private bool sourceEnded;

    public RenderConverter(int sourceRate, SampleFormat target, RenderSource source, bool endless)
    {
        this.target = target;
        this.source = source;
        this.endless = endless;
        step = (double)sourceRate / this.target.Rate;
        left = new float[4096];
        right = new float[4096];
        outLeft = Array.Empty<float>();
        outRight = Array.Empty<float>();
    }

    /// <summary>Сколько кадров исходной последовательности получено от источника.</summary>
    public long ProgrammeFrames { get; private set; }

    /// <summary>
    /// True once the source has run dry and the read position has reached the last buffered frame,
    /// beyond which no interpolation pair remains.
    /// </summary>
    public bool Ended => sourceEnded && position >= count - 1;

    public void Render(nint buffer, int frames, float volume)
    {
        // Отбрасывает потреблённые исходные кадры, запрашивает новые и выстраивает выходные точки.
        float Sample(float[] channel, int index) => index >= count ? 0 : channel[index];
        // Сдвиг идёт целыми кадрами, поэтому дробная позиция не теряется.
        int dropable = Math.Min(count, (int)Math.Floor(position));
        if (dropable > 0)
        {
            Array.Copy(left, dropable, left, 0, count - dropable);
            Array.Copy(right, dropable, right, 0, count - dropable);
            count -= dropable;
            position -= dropable;
        }
        // The last point read is start + 1 of position + (frames - 1) * step, so this count leaves
        // a margin. Example: position 0.5, 480 frames and step 0.91875 give ceiling(441.5) + 2 =
        // 444.
        int want = (int)Math.Ceiling(position + frames * step) + 2;
        if (want > left.Length)
        {
            // Growing to twice the need avoids resizing for every slightly larger block, and
            // Array.Resize keeps the buffered frames.
            Array.Resize(ref left, want * 2);
            Array.Resize(ref right, want * 2);
        }
        // A short read from a finite source marks it ended. An endless source is padded with
        // silence up to want instead, so the loop still ends.
        while (count < want && !sourceEnded)
        {
            int needed = want - count;
            int fetched = source(left.AsSpan(count, needed), right.AsSpan(count, needed));
            ProgrammeFrames += fetched;
            count += fetched;
            if (fetched < needed && !endless)
                sourceEnded = true;
            if (fetched < needed && endless)
            {
                left.AsSpan(count, needed - fetched).Clear();
                right.AsSpan(count, needed - fetched).Clear();
                count += needed - fetched;
            }
        }
        if (outLeft.Length < frames)
        {
            outLeft = new float[frames];
            outRight = new float[frames];
        }
        // Indexes at or past count read as zero through Sample, so the tail after the source ends
        // is silence rather than old array contents.
        for (int index = 0; index < frames; ++index)
        {
            double point = position + index * step;
            int start = (int)point;
            float fraction = (float)(point - start);
            outLeft[index] = volume * (Sample(left, start) * (1 - fraction) + Sample(left, start + 1) * fraction);
            outRight[index] = volume * (Sample(right, start) * (1 - fraction) + Sample(right, start + 1) * fraction);
        }
        // Only the whole-frame part of this advance is dropped on the next call, so the fraction
        // carries into the next block.
        position += frames * step;
        target.Write(buffer, outLeft, outRight, frames);
    }
}
