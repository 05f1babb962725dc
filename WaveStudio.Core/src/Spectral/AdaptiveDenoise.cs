/*
 * Builds a noise profile automatically and denoises the whole track with it. Each channel is cut
 * into non-overlapping 2048-sample frames and ranked by mean-square level, and the quietest tenth
 * is averaged into a magnitude spectrum. Each bin of that spectrum is then capped against the
 * median of its neighbourhood. The two channel spectra form a NoiseProfile that is passed to
 * NoiseReduction.Apply over the full sample range.
 */
using System.Linq;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Spectral;

/// <summary>Statistical noise estimation from the quietest frames, applied to the whole track.</summary>
public static class AdaptiveDenoise
{
	private const int FftSize = 2048, FrequencyCount = FftSize / 2 + 1, Radius = 16;
	public const double QuietFraction = 0.10, Strength = 0.70;

	public static AudioData Apply(AudioData audio, double strength = Strength)
	{
		// Tracks shorter than one frame are returned unchanged, because no noise frame could be
		// measured.
		if (audio.Count < FftSize) return audio;
		float[] left = [], right = [];
		Parallel.Invoke(
			() => left = EstimateNoise(audio.Left),
			() => right = EstimateNoise(audio.Right));
		return NoiseReduction.Apply(new NoiseProfile(left, right), audio, 0, audio.Count, strength);
	}

	public static float[] EstimateNoise(ReadOnlySpan<float> samples)
	{
		var average = new float[FrequencyCount];
		if (samples.Length < FftSize) return average;
		// Non-overlapping frames, with any tail that is shorter than a frame ignored; 10000
		// samples give (10000−2048)/2048+1 = 4 frames and leave 1808 samples unused.
		int frames = (samples.Length - FftSize) / FftSize + 1;
		var levels = new List<(int Start, float Level)>(frames);
		for (int frame = 0; frame < frames; frame++)
		{
			var values = samples.Slice(frame * FftSize, FftSize);
			float sum = 0;
			foreach (float sample in values) sum += sample * sample;
			float level = sum / FftSize;
			// Frames at or below 1e-12 are left out of the ranking, so that digital silence is not
			// taken as the noise floor.
			if (level > 1e-12f) levels.Add((frame * FftSize, level));
		}

		if (levels.Count == 0) return average;
		var ranked = levels.OrderBy(item => item.Level).ToArray();
		// At least one frame is kept; for example, 25 measured frames give ceil(2.5) = 3 quiet
		// frames.
		var quiet = ranked.Take(Math.Max(1, (int)Math.Ceiling(levels.Count * QuietFraction)));
		var fft = FFT.Shared(FftSize);
		var window = Stft.Window(FftSize);
		var real = new float[FftSize / 2];
		var imag = new float[FftSize / 2];
		var frame2048 = new float[FftSize];
		var magnitudes = new float[FrequencyCount];
		foreach (var (start, _) in quiet)
		{
			Stft.Multiply(samples.Slice(start, FftSize), window, frame2048);
			fft.Forward(frame2048, real, imag);
			fft.Magnitudes(real, imag, magnitudes);
			for (int bin = 0; bin < FrequencyCount; bin++) average[bin] += magnitudes[bin];
		}
		float inverse = 1f / quiet.Count();
		for (int bin = 0; bin < FrequencyCount; bin++) average[bin] *= inverse;
		// Cap each bin at twice the median of its neighbourhood so that a narrow noise peak
		// is not over-subtracted.
		var floor = (float[])average.Clone();
		var scratch = new float[2 * Radius + 1];
		for (int bin = 0; bin < FrequencyCount; bin++)
		{
			// The window is clipped at the spectrum edges, so bin 0 sees 17 values while an inner
			// bin sees 33.
			int first = Math.Max(0, bin - Radius), last = Math.Min(FrequencyCount, bin + Radius + 1);
			var span = scratch.AsSpan(0, last - first);
			average.AsSpan(first, last - first).CopyTo(span);
			span.Sort();
			// Index Length/2 of the sorted window is its median.
			floor[bin] = Math.Min(average[bin], 2f * span[span.Length / 2]);
		}
		return floor;
	}
}
