/*
 * Applies stereo edits to a sample range of an AudioData, cloning only the channel arrays an edit
 * writes and sharing the rest with the input. Most edits are per-sample arithmetic on left and
 * right. Center extraction instead runs short-time Fourier frames over the range, masks each bin
 * by how alike the two channels are, and rebuilds the signal by weighted overlap-add.
 */
using System;
using System.Threading.Tasks;

namespace WaveStudio.Core.Dsp;

public static class ChannelOps
{
    public static AudioData Apply(ChannelOperation operation, AudioData audio, int start, int end)
    {
        if (start >= end || start < 0 || end > audio.Count)
            throw new StudioException(Loc.L("Выделите фрагмент внутри выбранного клипа."));

        var count = end - start;
        // These spans read the input arrays, which are never written, so swaps and mixes see
        // pre-edit values even after one channel's copy has changed.
        var originalLeft = audio.Left.AsSpan(start, count);
        var originalRight = audio.Right.AsSpan(start, count);
        float[] left = audio.Left, right = audio.Right;

        // Cloning rebinds left or right, so the result picks up the copy. Each case clones a given
        // channel at most once.
        float[] EditableLeft() => left = (float[])audio.Left.Clone();
        float[] EditableRight() => right = (float[])audio.Right.Clone();

        switch (operation) {
            case ChannelOperation.SwapChannels: originalRight.CopyTo(EditableLeft().AsSpan(start)); originalLeft.CopyTo(EditableRight().AsSpan(start)); break;
            case ChannelOperation.MonoSum:
                var l = EditableLeft();
                var r = EditableRight();
                for (var i = 0; i < count; i++) { var mono = 0.5f * (originalLeft[i] + originalRight[i]); l[start + i] = r[start + i] = mono; }
                break;
            case ChannelOperation.LeftToBothChannels: originalLeft.CopyTo(EditableRight().AsSpan(start)); break;
            case ChannelOperation.RightToBothChannels: originalRight.CopyTo(EditableLeft().AsSpan(start)); break;
            case ChannelOperation.InvertLeftChannel:
                var inverted = EditableLeft();
                for (var i = 0; i < count; i++) inverted[start + i] = -originalLeft[i];
                break;
            case ChannelOperation.Width width:
                // Width is clamped to 0..2 and a non-finite value becomes 1. A width of 1 changes
                // nothing, so the input object is returned as is.
                var amount = (float)Math.Min(2, Math.Max(0, double.IsFinite(width.Amount) ? width.Amount : 1));
                if (amount == 1f) return audio;
                var widenLeft = EditableLeft(); var widenRight = EditableRight();
                for (var i = 0; i < count; i++) {
                    var mid = 0.5f * (originalLeft[i] + originalRight[i]);
                    // With L 1, R 0 and width 2, mid is 0.5 and side is 1, giving L 1.5 and R -0.5
                    // with no clamping. Width 0 gives mono.
                    var side = 0.5f * amount * (originalLeft[i] - originalRight[i]);
                    widenLeft[start + i] = mid + side;
                    widenRight[start + i] = mid - side;
                }
                break;
            case ChannelOperation.Center center:
                var (extractedLeft, extractedRight) = CenterExtract(audio.Left, audio.Right, start, count, center.Settings);
                extractedLeft.CopyTo(EditableLeft().AsSpan(start));
                extractedRight.CopyTo(EditableRight().AsSpan(start));
                break;
        }
        // Operations the switch does not match return the original arrays unchanged.
        return new AudioData(left, right);
    }

    /// <summary>Оставляет или подавляет центральный (когерентный) сигнал по маске когерентности каналов в 4096-сэмпловых Ханновых окнах с шагом 1024.</summary>
    public static (float[] Left, float[] Right) CenterExtract(float[] left, float[] right, CenterExtractSettings settings)
        => CenterExtract(left, right, 0, left.Length, settings);

    /// <summary>
    /// Returns new arrays of count samples taken from start. An empty range gives two empty arrays.
    /// </summary>
    private static (float[] Left, float[] Right) CenterExtract(float[] left, float[] right, int start, int count, CenterExtractSettings settings)
    {
        if (count == 0) return ([], []);
        var low = Math.Min(23_000.0, Math.Max(20.0, double.IsFinite(settings.LowHz) ? settings.LowHz : 20.0));
        var high = Math.Min(24_000.0, Math.Max(low, double.IsFinite(settings.HighHz) ? settings.HighHz : 24_000.0));
        // Hertz map to bins by f / SampleRate × 4096, rounded half away from zero. Bin 0 is never
        // touched, and bins stop at 2047.
        var firstBin = Math.Max(1, (int)Math.Round(low / AudioData.SampleRate * 4096, MidpointRounding.AwayFromZero));
        var lastBin = Math.Min(2047, (int)Math.Round(high / AudioData.SampleRate * 4096, MidpointRounding.AwayFromZero));
        var fft = FFT.Shared(4096);
        var window = FFT.Hann(4096);
        const int hop = 1024;
        // For each phase within a hop, this sums the squared window values over the four
        // overlapping frames. The window-squared weights of the frames covering any sample then
        // add to 1.
        var normalization = new float[hop];
        for (var i = 0; i < hop; i++)
            for (var j = i; j < 4096; j += hop)
                normalization[i] += window[j] * window[j];
        var outLeft = new float[count];
        var outRight = new float[count];
        bool keep = settings.Mode == CenterMode.Keep;
        // Frames start at -3 × hop and advance by hop, so the first and last samples also lie in
        // four frames. For example, count 1 needs 4 frames, starting at -3072, -2048, -1024 and 0.
        var windowCount = (count + 4096 - hop - 1) / hop + 1;
        const int batch = 32;
        var batchLeft = new float[batch][];
        var batchRight = new float[batch][];
        for (var i = 0; i < batch; i++) { batchLeft[i] = new float[4096]; batchRight[i] = new float[4096]; }
        // Up to 32 frames are transformed in parallel into their own slots. They are then
        // overlap-added one by one, because neighbouring frames write the same output samples.
        for (var first = 0; first < windowCount; first += batch) {
            var active = Math.Min(batch, windowCount - first);
            Parallel.For(0, active,
                () => (new float[2048], new float[2048], new float[2048], new float[2048]),
                (b, _, buffers) => {
                    var (re0, im0, re1, im1) = buffers;
                    // Frame parts before sample 0 or past count stay zero. o is where the in-range
                    // samples begin inside the frame.
                    var blockStart = -3 * hop + (first + b) * hop;
                    var copyStart = Math.Max(0, blockStart);
                    var copyEnd = Math.Min(count, blockStart + 4096);
                    var o = copyStart - blockStart;
                    var l = batchLeft[b]; var r = batchRight[b];
                    Array.Clear(l);
                    Array.Clear(r);
                    var copyCount = copyEnd - copyStart;
                    for (var i = 0; i < copyCount; i++) {
                        l[o + i] = left[start + copyStart + i] * window[o + i];
                        r[o + i] = right[start + copyStart + i] * window[o + i];
                    }
                    fft.Forward(l, re0, im0);
                    fft.Forward(r, re1, im1);
                    for (var bin = firstBin; bin <= lastBin; bin++) {
                        var cross = re0[bin] * re1[bin] + im0[bin] * im1[bin];
                        var energy = re0[bin] * re0[bin] + im0[bin] * im0[bin] + re1[bin] * re1[bin] + im1[bin] * im1[bin];
                        // Coherence 2·Re(L·conj R) / (|L|² + |R|²) is 1 for identical bins and at
                        // most 1 otherwise. It is clamped to 0 for anti-phase, and near-silent
                        // bins get 0.
                        var coherence = energy > 1e-20f ? Math.Max(0, 2 * cross / energy) : 0;
                        // Three squarings raise coherence to the eighth power, so 0.9 becomes
                        // about 0.43.
                        var mask = coherence * coherence;
                        mask = mask * mask;
                        mask = mask * mask;
                        var centerReal = mask * .5f * (re0[bin] + re1[bin]);
                        var centerImaginary = mask * .5f * (im0[bin] + im1[bin]);
                        // Keep sets both channels to the masked average and remove subtracts it,
                        // so identical L and R cancel. Bins outside the band pass through
                        // unchanged in either mode.
                        if (keep) {
                            re0[bin] = centerReal; im0[bin] = centerImaginary;
                            re1[bin] = centerReal; im1[bin] = centerImaginary;
                        } else { re0[bin] -= centerReal; im0[bin] -= centerImaginary; re1[bin] -= centerReal; im1[bin] -= centerImaginary; }
                    }
                    fft.Inverse(re0, im0, l);
                    fft.Inverse(re1, im1, r);
                    return buffers;
                }, _ => { });
            for (var i = 0; i < active; i++) {
                var blockStart = -3 * hop + (first + i) * hop;
                var copyStart = Math.Max(0, blockStart);
                var copyEnd = Math.Min(count, blockStart + 4096);
                var o = copyStart - blockStart;
                var l = batchLeft[i]; var r = batchRight[i];
                for (var n = 0; n < copyEnd - copyStart; n++) {
                    var sampleIndex = o + n;
                    var outputIndex = copyStart + n;
                    // sampleIndex and outputIndex differ by a multiple of hop, so outputIndex %
                    // hop finds the normalization for this window position.
                    var weight = window[sampleIndex] / normalization[outputIndex % hop];
                    outLeft[outputIndex] += l[sampleIndex] * weight;
                    outRight[outputIndex] += r[sampleIndex] * weight;
                }
            }
        }
        return (outLeft, outRight);
    }
}
