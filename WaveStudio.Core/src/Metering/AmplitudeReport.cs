/*
 * Measures a stereo AudioData in one call: its peak, RMS, DC offset, clip count, optional loudness
 * and a 220-band averaged spectrum. Analyze sums power, DC and clipped samples over every sample
 * of both channels. It then runs up to 64 Hann-windowed 8192-point FFTs per channel, spread across
 * the signal and computed in parallel, and averages their bin powers. The averaged bins are folded
 * into log-spaced bands by taking the strongest bin in each band.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Metering;

/// <summary>Level statistics and averaged spectrum of a stereo signal.</summary>
/// <param name="Peak">Absolute peak in dBFS.</param>
/// <param name="Rms">RMS level in dBFS over both channels.</param>
/// <param name="ClippedSamples">Count of |sample| ≥ 1.</param>
/// <param name="Spectrum">Averaged power in dBFS over 220 log-spaced bands from 20 Hz to 20 kHz.</param>
public sealed record AmplitudeReport(
    double Peak,
    double Rms,
    double? Lufs,
    double DcOffset,
    int ClippedSamples,
    ImmutableArray<double> Spectrum)
{
    /// <summary>
    /// Spectrum is compared by contents, because ImmutableArray's own equality compares only the
    /// wrapped array reference.
    /// </summary>
    public bool Equals(AmplitudeReport? other) =>
        other is not null
        && Peak.Equals(other.Peak)
        && Rms.Equals(other.Rms)
        && Lufs.Equals(other.Lufs)
        && DcOffset.Equals(other.DcOffset)
        && ClippedSamples == other.ClippedSamples
        && Spectrum.SequenceEqual(other.Spectrum);

    /// <summary>
    /// Every field hashed here is also compared in Equals, so equal reports always get equal
    /// hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Peak, Rms, Lufs, ClippedSamples);

    /// <summary>Single-pass amplitude + averaged spectrum of both channels.</summary>
    public static AmplitudeReport Analyze(AudioData audio, Func<AudioData, double?>? integratedLoudness = null)
    {
        const int FftSize = 8192;
        // An empty signal returns -infinity levels and no spectrum, which also keeps the divisions
        // by Count below from dividing by zero.
        if (audio.Count == 0)
            return new AmplitudeReport(double.NegativeInfinity, double.NegativeInfinity, null, 0, 0,
                ImmutableArray<double>.Empty);
        double power = 0, dc = 0;
        int clipped = 0;
        for (int i = 0; i < audio.Count; i++)
        {
            double l = audio.Left[i], r = audio.Right[i];
            power += l * l + r * r;
            dc += l + r;
            if (Math.Abs(l) >= 1) clipped++;
            if (Math.Abs(r) >= 1) clipped++;
        }
        var fft = FFT.Shared(FftSize);
        var window = FFT.Hann(FftSize);
        var accum = new double[FftSize / 2 + 1];
        // One frame per half FFT length of audio, clamped to 1..64; for example, 100000 samples
        // gives 100000 / 4096 = 24 frames.
        int frames = Math.Min(64, Math.Max(1, audio.Count / (FftSize / 2)));
        // Each frame writes only its own two slots, so no locking is needed, and summing them
        // afterwards in a fixed order keeps the result independent of thread scheduling.
        var contributions = new double[frames * 2][];
        Parallel.For(0, frames, () =>
            (Re: new float[FftSize / 2], Im: new float[FftSize / 2],
             Windowed: new float[FftSize], Magnitudes: new float[FftSize / 2 + 1]),
        (frame, _, state) =>
        {
            var (re, im, windowed, magnitudes) = state;
            // Frames are spaced evenly from 0 to Count − FftSize. A single frame starts at 0, and
            // samples past the end are zero-padded.
            int start = frames == 1 ? 0 : (int)(frame / (double)(frames - 1) *
                Math.Max(0, audio.Count - FftSize));
            for (int channel = 0; channel < 2; channel++)
            {
                var source = channel == 0 ? audio.Left : audio.Right;
                for (int i = 0; i < FftSize; i++)
                    windowed[i] = start + i < source.Length ? source[start + i] * window[i] : 0f;
                fft.Forward(windowed, re, im);
                fft.Magnitudes(re, im, magnitudes);
                var contribution = contributions[frame * 2 + channel] = new double[
                    FftSize / 2 + 1];
                for (int i = 0; i < contribution.Length; i++)
                {
                    double magnitude = magnitudes[i] / (FftSize / 2.0);
                    // Dividing by frames * 2 makes the summed contributions the mean power over
                    // all frames and both channels.
                    contribution[i] = magnitude * magnitude / (frames * 2);
                }
            }
            return state;
        }, state => { });
        foreach (var contribution in contributions)
            for (int i = 0; i < accum.Length; i++) accum[i] += contribution[i];
        var spectrum = new double[220];
        for (int i = 0; i < 220; i++)
        {
            // Band edges grow geometrically from 20 Hz by a factor of 1000 over 220 bands. The
            // first bin is at least 1, which skips DC, and each band reads at least one bin.
            double lo = 20 * Math.Pow(1000, i / 220.0), hi = 20 * Math.Pow(1000, (i + 1) / 220.0);
            int first = Math.Min(FftSize / 2, Math.Max(1, (int)(lo / AudioData.SampleRate * FftSize)));
            int last = Math.Min(FftSize / 2 + 1, Math.Max(first + 1, (int)(hi / AudioData.SampleRate * FftSize)));
            double magPow = 0;
            for (int j = first; j < last; j++) magPow = Math.Max(magPow, accum[j]);
            // 1e-11 equals −110 dB, so silent bands bottom out at −110.
            spectrum[i] = Math.Max(-110, 10 * Math.Log10(Math.Max(1e-11, magPow)));
        }
        double peak = 20 * Math.Log10(Math.Max(audio.Peak, 1e-12));
        double rms = 10 * Math.Log10(Math.Max(1e-24, power / (audio.Count * 2.0)));
        // Loudness is computed only when a callback is supplied; otherwise it stays null.
        double? lufs = integratedLoudness?.Invoke(audio);
        return new AmplitudeReport(peak, rms, lufs,
            dc / (audio.Count * 2.0), clipped, [.. spectrum]);
    }
}
