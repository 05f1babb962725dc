/*
 * Removes or rebuilds sound inside a chosen time and frequency region by working on short-time
 * spectra of 2048-sample frames taken every 512 samples. One Repair takes a sample range and a
 * frequency band. The other takes a SpectralMask, rasterizes it onto the frame and bin grid and
 * softens its edges. Both process the left and right channels in parallel over a segment that
 * reaches three frames past the region on each side, so the frames near the edges see real
 * neighbouring audio. Each frame is transformed, its selected bins are either scaled down or
 * scaled toward magnitudes taken from nearby untouched frames, and the frames are overlap-added
 * back before the changed samples are put back into a copy of the audio.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Spectral;

public static class SpectralRepair
{
    public const int Frame = 2048;
    public const int Hop = 512;

    /// <summary>
    /// Returns the input unchanged for an empty or reversed range or one that leaves the audio;
    /// heal chooses between pulling bins toward nearby reference spectra and attenuating them.
    /// </summary>
    public static AudioData Repair(AudioData audio, int start, int end,
        double lowFrequency, double highFrequency, bool heal)
    {
        if (start >= end || start < 0 || end > audio.Count)
        {
            return audio;
        }

        // Three frames (6144 samples) of context on each side, clamped to the audio. For example,
        // start 1000 gives extendedStart 0 and localStart 1000.
        var extendedStart = Math.Max(0, start - 3 * Frame);
        var extendedEnd = Math.Min(audio.Count, end + 3 * Frame);
        var localStart = start - extendedStart;
        var localEnd = end - extendedStart;
        var left = Array.Empty<float>();
        var right = Array.Empty<float>();
        // Each lambda writes only its own variable, and Parallel.Invoke returns only after both
        // finish, so both arrays are ready for Splice.
        Parallel.Invoke(
            () => left = ProcessRectangle(audio.Left.AsSpan(extendedStart, extendedEnd - extendedStart),
                localStart, localEnd, lowFrequency, highFrequency, heal),
            () => right = ProcessRectangle(audio.Right.AsSpan(extendedStart, extendedEnd - extendedStart),
                localStart, localEnd, lowFrequency, highFrequency, heal));
        return Stft.Splice(audio, start, end, left, right, start - extendedStart);
    }

    private static float[] ProcessRectangle(ReadOnlySpan<float> samples, int affectedStart, int affectedEnd,
        double lowFrequency, double highFrequency, bool heal)
    {
        var length = samples.Length;
        if (length == 0) return [];
        // Bins are found by dividing by this fixed width: low 1000 Hz gives bin 42 (floor of
        // 42.67), high 2000 Hz gives bin 86 (ceiling of 85.33). Both are clamped to 0..1024, and
        // high is never below low.
        const double hzPerBin = 23.4375;
        var low = Math.Max(0, Math.Min(1024, (int)(lowFrequency / hzPerBin)));
        var high = Math.Max(low, Math.Min(1024, (int)Math.Ceiling(highFrequency / hzPerBin)));
        var fft = FFT.Shared(Frame);
        var window = Stft.Window(Frame);
        // One frame of zero margin on each side, so the frame at padded position p reads samples
        // from p - Frame. paddedStart and paddedEnd are the span moved into these padded
        // coordinates.
        var paddedCount = length + 2 * Frame;
        var padded = new float[paddedCount];
        var real = new float[Frame / 2]; var imag = new float[Frame / 2];
        var windowed = new float[Frame]; var output = new float[Frame];
        var magnitudes = new float[Frame / 2 + 1];
        var paddedStart = affectedStart + Frame; var paddedEnd = affectedEnd + Frame;
        var before = new float[Frame / 2 + 1]; var after = new float[Frame / 2 + 1];

        // Shares windowed, real and imag with the main loop, so every reference is taken before
        // that loop reuses the buffers. The clamp keeps the frame inside the padded buffer near
        // the ends.
        float[] ReferenceMagnitudes(ReadOnlySpan<float> source, int frameStart)
        {
            var clamped = Math.Max(0, Math.Min(paddedCount - Frame, frameStart));
            Stft.LoadPadded(source, clamped - Frame, window, windowed);
            fft.Forward(windowed, real, imag);
            return fft.Magnitudes(real, imag);
        }

        if (heal)
        {
            // The first two reference frames are centred 2048 and 3072 samples before the span,
            // and the last two are centred 1024 and 2048 samples after it. Each pair is averaged
            // bin by bin into before and after.
            var la0 = ReferenceMagnitudes(samples, paddedStart - Frame / 2 - Frame);
            var la1 = ReferenceMagnitudes(samples, paddedStart - Frame / 2 - Frame - Frame / 2);
            var lb0 = ReferenceMagnitudes(samples, paddedEnd - Frame / 2 + Frame / 2);
            var lb1 = ReferenceMagnitudes(samples, paddedEnd - Frame / 2 + Frame);
            for (var i = 0; i <= Frame / 2; ++i) { before[i] = (la0[i] + la1[i]) / 2; after[i] = (lb0[i] + lb1[i]) / 2; }
        }
        for (var p = 0; p + Frame <= paddedCount; p += Hop)
        {
            Stft.LoadPadded(samples, p - Frame, window, windowed);
            fft.Forward(windowed, real, imag);
            var center = p + Frame / 2;
            // Frames centred up to one hop outside the span are also changed. Strength rises over
            // 1024 samples from those outer edges, so a centre 512 samples inside gives 0.5.
            if (center >= paddedStart - Hop && center < paddedEnd + Hop)
            {
                var distance = (double)Math.Min(center - (paddedStart - Hop), paddedEnd + Hop - center) / 1024;
                var strength = (float)Math.Clamp(distance, 0, 1);
                fft.Magnitudes(real, imag, magnitudes);
                var interiorLength = Math.Max(1, paddedEnd - paddedStart);
                // Sets how much the reference leans toward the one after the span: 0 at the span
                // start, 1 at the end. This crossfades from the before reference to the after one.
                var afterWeight = (float)Math.Clamp((center - paddedStart) / (double)interiorLength, 0, 1);
                for (var bin = low; bin <= high; ++bin)
                {
                    var edge = Math.Min(bin - low, high - bin);
                    // Band-edge tapering: the outermost bins get 1/3, the next ones 2/3 and the
                    // inner ones full strength.
                    var coefficient = edge >= 2 ? 1f : (edge + 1) / 3f;
                    var blend = strength * coefficient;
                    float factor;
                    if (heal)
                    {
                        var reference = before[bin] * (1 - afterWeight) + after[bin] * afterWeight;
                        // At full blend the magnitude becomes the reference and the phase is kept.
                        // The 1e-9 floor avoids dividing by zero on silent bins.
                        factor = 1 - blend + blend * (reference / Math.Max(magnitudes[bin], 1e-9f));
                    }
                    else
                    {
                        // At full blend the bin keeps 2% of its amplitude, about -34 dB.
                        factor = 1 - blend * 0.98f;
                    }
                    ScaleBin(real, imag, bin, factor);
                }
            }
            // Every frame is resynthesized, including unchanged ones, because the result replaces
            // the whole processed segment.
            fft.Inverse(real, imag, output);
            Stft.OverlapAdd(padded.AsSpan(p, Frame), output, window);
        }
        return Stft.Finish(padded, length, Frame);
    }

    /// <summary>DC содержит только действительную часть, Nyquist — только мнимую часть packed block.</summary>
    private static void ScaleBin(Span<float> real, Span<float> imag, int bin, float gain)
    {
        // bin equal to real.Length (1024) is the Nyquist bin, which the clamp to 1024 in the band
        // limits can reach.
        if (bin == 0) real[0] *= gain;
        else if (bin == real.Length) imag[0] *= gain;
        else { real[bin] *= gain; imag[bin] *= gain; }
    }

    /// <summary>
    /// Mask-driven variant: mode selects heal or attenuation by AttenuationDB. It returns the input
    /// for empty audio, an empty mask, non-finite extents or a region that falls outside the audio
    /// or the 0 to Nyquist band.
    /// </summary>
    public static AudioData Repair(AudioData audio, SpectralMask mask, SpectralRepairMode mode)
    {
        const double sampleRate = AudioData.SampleRate;
        if (audio.Count == 0 || mask.Extent is not { } extent)
        {
            return audio;
        }

        var ((timeStart, timeEnd), (frequencyLow, frequencyHigh)) = extent;
        if (!double.IsFinite(timeStart) || !double.IsFinite(timeEnd)
            || !double.IsFinite(frequencyLow) || !double.IsFinite(frequencyHigh))
        {
            return audio;
        }

        // Times are clamped to -1 and 100000 seconds before scaling, so the cast to int cannot
        // overflow. Negative starts then become sample 0.
        var startSample = Math.Max(0, (int)Math.Floor(Math.Max(-1, timeStart) * sampleRate));
        var endSample = Math.Min(audio.Count, (int)Math.Ceiling(Math.Min(100000, timeEnd) * sampleRate));
        var hzPerBin = sampleRate / Frame;
        if (startSample >= endSample || frequencyHigh < 0 || frequencyLow > sampleRate / 2)
        {
            return audio;
        }

        var firstBin = Math.Max(0, (int)Math.Floor(frequencyLow / hzPerBin));
        var lastBin = Math.Min(Frame / 2, (int)Math.Ceiling(frequencyHigh / hzPerBin));
        if (firstBin > lastBin)
        {
            return audio;
        }

        var segmentStart = Math.Max(0, startSample - 3 * Frame);
        var segmentEnd = Math.Min(audio.Count, endSample + 3 * Frame);
        var segmentCount = segmentEnd - segmentStart;
        // Enough frames to cover the segment plus one frame of padding. For example, 10000 samples
        // give 12048 / 512 + 1 = 24 frames.
        var frames = (segmentCount + Frame) / Hop + 1;
        var frameCenters = new int[frames];
        var frameTimes = new double[frames];
        for (var frame = 0; frame < frames; ++frame)
        {
            // Frame f reads local samples f*Hop - 2048 up to f*Hop, so its centre is f*Hop - 1024
            // from segmentStart. This is the same layout ProcessMask uses.
            frameCenters[frame] = segmentStart + frame * Hop - Frame / 2;
            frameTimes[frame] = frameCenters[frame] / sampleRate;
        }

        var bins = lastBin - firstBin + 1;
        var frequencies = new double[bins];
        for (var bin = 0; bin < bins; ++bin)
        {
            frequencies[bin] = (firstBin + bin) * hzPerBin;
        }

        // Weights are laid out as frame * bins + bin, and a frame is active if any of its bins has
        // non-zero weight.
        var weights = Feather(mask.Rasterize(frameTimes, frequencies), frames, bins);
        var active = new bool[frames];
        var firstActive = -1;
        var lastActive = -1;
        for (var frame = 0; frame < frames; ++frame)
        {
            active[frame] = weights.AsSpan(frame * bins, bins).ContainsAnyExcept(0f);
            if (active[frame])
            {
                if (firstActive < 0) firstActive = frame;
                lastActive = frame;
            }
        }
        if (firstActive < 0)
        {
            return audio;
        }

        // Frames whose centres lie in the audio. Only these can act as clean references in
        // HealTargets, and if none exist validStart is frames and nothing qualifies.
        var validStart = Array.FindIndex(frameCenters, center => center >= 0);
        if (validStart < 0) validStart = frames;
        var validEnd = Array.FindLastIndex(frameCenters, center => center < audio.Count) + 1;
        var grid = new Grid(frames, firstBin, bins, weights, active, validStart, validEnd);

        var left = Array.Empty<float>();
        var right = Array.Empty<float>();
        Parallel.Invoke(
            () => left = ProcessMask(audio.Left.AsSpan(segmentStart, segmentCount), grid, mode),
            () => right = ProcessMask(audio.Right.AsSpan(segmentStart, segmentCount), grid, mode));

        // Only the samples covered by active frames are copied back. This runs from the start of
        // the first active frame to the end of the last one, clamped to the segment, so audio
        // outside keeps its original values.
        var copyStart = Math.Max(segmentStart, segmentStart + firstActive * Hop - Frame);
        var copyEnd = Math.Min(segmentEnd, segmentStart + lastActive * Hop);
        if (copyStart >= copyEnd)
        {
            return audio;
        }

        var newLeft = (float[])audio.Left.Clone();
        var newRight = (float[])audio.Right.Clone();
        Array.Copy(left, copyStart - segmentStart, newLeft, copyStart, copyEnd - copyStart);
        Array.Copy(right, copyStart - segmentStart, newRight, copyStart, copyEnd - copyStart);
        return new AudioData(newLeft, newRight);
    }

    /// <summary>
    /// Only cells already above zero get a value, so the mask never grows. Each one becomes the 3x3
    /// neighbourhood sum over 9, where bins beyond the band count as 1 and frames beyond the ends
    /// count as 0. The result is at least 0.5. For example, an isolated cell becomes 1/9, raised to
    /// 0.5, while a fully surrounded cell stays 1.
    /// </summary>
    private static float[] Feather(float[] hard, int frames, int bins)
    {
        var soft = new float[hard.Length];
        for (var frame = 0; frame < frames; ++frame)
        {
            for (var bin = 0; bin < bins; ++bin)
            {
                if (hard[frame * bins + bin] <= 0) continue;
                var sum = 0f;
                for (var frameOffset = -1; frameOffset <= 1; ++frameOffset)
                {
                    var neighbourFrame = frame + frameOffset;
                    if (neighbourFrame < 0 || neighbourFrame >= frames) continue;
                    for (var binOffset = -1; binOffset <= 1; ++binOffset)
                    {
                        var neighbourBin = bin + binOffset;
                        sum += neighbourBin >= 0 && neighbourBin < bins ? hard[neighbourFrame * bins + neighbourBin] : 1f;
                    }
                }
                soft[frame * bins + bin] = Math.Max(0.5f, sum / 9f);
            }
        }
        return soft;
    }

    private static float[] ProcessMask(ReadOnlySpan<float> samples, Grid grid, SpectralRepairMode mode)
    {
        var length = samples.Length;
        var fft = FFT.Shared(Frame);
        var window = Stft.Window(Frame);
        var paddedCount = length + 2 * Frame;
        var padded = new float[paddedCount];
        var real = new float[Frame / 2];
        var imag = new float[Frame / 2];

        // DC and Nyquist each have a single packed component, so their magnitude is an absolute
        // value.
        float Magnitude(int bin)
        {
            if (bin == 0) return Math.Abs(real[0]);
            if (bin == Frame / 2) return Math.Abs(imag[0]);
            return MathF.Sqrt(real[bin] * real[bin] + imag[bin] * imag[bin]);
        }

        var windowed = new float[Frame];
        var output = new float[Frame];
        var bins = grid.Bins;
        // Gives the same count as the frames formula in Repair, since paddedCount - Frame equals
        // length + Frame.
        var frames = Math.Min(grid.Frames, (paddedCount - Frame) / Hop + 1);
        var magnitudes = Array.Empty<float>();
        var targets = Array.Empty<float>();
        // Healing needs every frame's band magnitudes before any frame is changed, so there are
        // two passes, and the second transforms each frame again.
        if (mode.IsHeal)
        {
            magnitudes = new float[frames * bins];
            for (var frame = 0; frame < frames; ++frame)
            {
                Stft.LoadPadded(samples, frame * Hop - Frame, window, windowed);
                fft.Forward(windowed, real, imag);
                for (var bin = 0; bin < bins; ++bin)
                {
                    magnitudes[frame * bins + bin] = Magnitude(grid.FirstBin + bin);
                }
            }
            targets = HealTargets(magnitudes, grid, frames);
        }

        var floor = 0f;
        if (!mode.IsHeal)
        {
            var attenuation = double.IsFinite(mode.AttenuationDB) ? mode.AttenuationDB : 40;
            var clamped = Math.Min(SpectralRepairMode.MaxAttenuation, Math.Max(SpectralRepairMode.MinAttenuation, attenuation));
            // The attenuation is 40 dB when not finite and is clamped to the mode's limits. For
            // example, 40 dB gives a floor of 0.01, so weight 1 scales a bin to 0.01 and weight
            // 0.5 scales it to 0.505.
            floor = (float)Math.Pow(10, -clamped / 20);
        }

        for (var frame = 0; frame < frames; ++frame)
        {
            Stft.LoadPadded(samples, frame * Hop - Frame, window, windowed);
            fft.Forward(windowed, real, imag);
            if (grid.Active[frame])
            {
                for (var bin = 0; bin < bins; ++bin)
                {
                    var weight = grid.Weights[frame * bins + bin];
                    if (weight <= 0) continue;
                    float factor;
                    if (mode.IsHeal)
                    {
                        var magnitude = Math.Max(magnitudes[frame * bins + bin], 1e-9f);
                        // Gain toward the target is capped at 8 so that quiet bins are not blown
                        // up.
                        factor = 1 - weight + weight * Math.Min(8f, targets[frame * bins + bin] / magnitude);
                    }
                    else
                    {
                        factor = 1 - weight * (1 - floor);
                    }
                    ScaleBin(real, imag, grid.FirstBin + bin, factor);
                }
            }
            fft.Inverse(real, imag, output);
            Stft.OverlapAdd(padded.AsSpan(frame * Hop, Frame), output, window);
        }
        return Stft.Finish(padded, length, Frame);
    }

    private static float[] HealTargets(float[] magnitudes, Grid grid, int frames)
    {
        var bins = grid.Bins;
        var targets = new float[frames * bins];
        // A prefix count of masked frames for the current bin, refilled for each bin before Clean
        // reads it.
        var masked = new int[frames + 1];

        bool Clean(int frame)
        {
            if (frame < grid.ValidStart || frame >= grid.ValidEnd) return false;
            // A frame is clean when it lies in the valid range and none of frames frame-2 to
            // frame+2 is masked in this bin. The difference masked[f+3] - masked[f-2] counts
            // exactly those five.
            return masked[Math.Min(frames, frame + 2 + 1)] - masked[Math.Max(0, frame - 2)] == 0;
        }

        var previousClean = new int[frames];
        var nextClean = new int[frames];
        for (var bin = 0; bin < bins; ++bin)
        {
            // Averages a clean frame with its outward neighbour when that neighbour is also clean,
            // otherwise it uses the frame alone.
            float Reference(int frame, int neighbour)
            {
                var value = magnitudes[frame * bins + bin];
                if (neighbour < 0 || neighbour >= frames || !Clean(neighbour)) return value;
                return (value + magnitudes[neighbour * bins + bin]) / 2;
            }

            for (var frame = 0; frame < frames; ++frame)
            {
                masked[frame + 1] = masked[frame] + (grid.Weights[frame * bins + bin] > 0 ? 1 : 0);
            }
            if (masked[frames] == 0) continue;

            var found = -1;
            for (var frame = 0; frame < frames; ++frame)
            {
                if (Clean(frame)) found = frame;
                previousClean[frame] = found;
            }
            found = -1;
            for (var frame = frames - 1; frame >= 0; --frame)
            {
                if (Clean(frame)) found = frame;
                nextClean[frame] = found;
            }

            for (var frame = 0; frame < frames; ++frame)
            {
                if (grid.Weights[frame * bins + bin] <= 0) continue;
                var before = previousClean[frame];
                var after = nextClean[frame];
                float target;
                if (before >= 0 && after >= 0)
                {
                    // Linear crossfade between the nearest clean frames. For example, with before
                    // 10 and after 20, frame 13 has position 0.3.
                    var position = (float)(frame - before) / Math.Max(1, after - before);
                    target = Reference(before, before - 1) * (1 - position) + Reference(after, after + 1) * position;
                }
                else if (before >= 0)
                {
                    target = Reference(before, before - 1);
                }
                else if (after >= 0)
                {
                    target = Reference(after, after + 1);
                }
                else
                {
                    // With no clean frame in this bin the target is 0, so full weight silences the
                    // bin.
                    target = 0;
                }
                targets[frame * bins + bin] = target;
            }
        }
        return targets;
    }

    /// <summary>
    /// Weights and Active hold one row per frame. ValidStart and ValidEnd bound the frames usable
    /// as clean references.
    /// </summary>
    private sealed record Grid(int Frames, int FirstBin, int Bins, float[] Weights, bool[] Active, int ValidStart, int ValidEnd);
}
