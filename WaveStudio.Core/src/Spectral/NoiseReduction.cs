using System.Linq;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Spectral;

/// <summary>
/// Mean-noise-spectrum denoising based on a selected noise fragment.
/// </summary>
public static class NoiseReduction
{
	public const int Frame = 2048, Hop = 512;
	private const int FrequencyCount = Frame / 2 + 1;

	public static NoiseProfile Profile(AudioData audio)
	{
		if (audio.Count < Frame)
			throw new StudioException(Loc.L("Выделите фрагмент шума длительностью не менее 0,05 секунды."));
		return new NoiseProfile(AverageSpectrum(audio.Left), AverageSpectrum(audio.Right));
	}

	public static float[] AverageSpectrum(ReadOnlySpan<float> samples)
	{
		var fft = FFT.Shared(Frame);
		var window = Stft.Window(Frame);
		var real = new float[Frame / 2];
		var imag = new float[Frame / 2];
		var frame = new float[Frame];
		var magnitudes = new float[FrequencyCount];
		var result = new float[FrequencyCount];
		int measurements = 0;
		// Analysis frames overlap by three quarters; samples past the last full frame are not
		// measured.
		for (int start = 0; start + Frame <= samples.Length; start += Hop)
		{
			Stft.Multiply(samples.Slice(start, Frame), window, frame);
			fft.Forward(frame, real, imag);
			fft.Magnitudes(real, imag, magnitudes);
			for (int bin = 0; bin < result.Length; bin++) result[bin] += magnitudes[bin];
			measurements++;
		}
		// A span shorter than one frame gives an all-zero spectrum, and the profile then subtracts
		// nothing.
		if (measurements == 0) return result;
		float inverse = 1f / measurements;
		for (int bin = 0; bin < result.Length; bin++) result[bin] *= inverse;
		return result;
	}

	public static AudioData Apply(NoiseProfile profile, AudioData audio, int start, int end, double strength)
	{
		// An empty, reversed or out-of-range selection returns the input unchanged.
		if (start >= end || start < 0 || end > audio.Count) return audio;
		// Process a two-frame-wider window, then splice only the selected range. Every dependent hop is
		// recomputed with identical overlap-add ratios, eliminating STFT tail-window boundary error.
		int extendedStart = Math.Max(0, start - Frame), extendedEnd = Math.Min(audio.Count, end + Frame);
		float[] left = [], right = [];
		Parallel.Invoke(
			() => left = Process(audio.Left.AsSpan(extendedStart, extendedEnd - extendedStart), profile.Left, (float)strength),
			() => right = Process(audio.Right.AsSpan(extendedStart, extendedEnd - extendedStart), profile.Right, (float)strength));
		// The last argument is where the selection begins inside the processed buffers, so that
		// only start..end is replaced.
		return Stft.Splice(audio, start, end, left, right, start - extendedStart);
	}

	public static float[] Process(ReadOnlySpan<float> samples, float[] noise, float strength)
	{
		int count = samples.Length;
		if (count == 0) return [];
		float normalized = Math.Clamp(strength, 0.05f, 1f);
		// The over-subtraction factor (about 1.3–3.0) and the gain floor (about −7 to −30 dB)
		// both rise with strength.
		float factor = 1.2f + 1.8f * normalized;
		// With strength 1 the floor is 10^(-30/20), about 0.032; with the 0.05 minimum it is
		// 10^(-7.2/20), about 0.44.
		float floor = MathF.Pow(10f, -(6f + 24f * normalized) / 20f);
		// Temporal gain smoother: each bin's gain is an EMA of its recent frames,
		// against "pumping" and narrow flickering tonal peaks.
		const float alpha = 0.30f;
		var fft = FFT.Shared(Frame);
		var window = Stft.Window(Frame);
		// Output is two frames longer than the input, and frames begin one frame before the first
		// sample, so every input sample gets full overlap-add coverage.
		var output = new float[count + Frame * 2];
		var real = new float[Frame / 2];
		var imag = new float[Frame / 2];
		var frame = new float[Frame];
		var resynthesized = new float[Frame];
		var magnitudes = new float[FrequencyCount];
		var previousGain = new float[FrequencyCount];
		// The smoother starts from unity gain, so the first frame moves only 70% of the way toward
		// its target.
		Array.Fill(previousGain, 1f);
		var smoothed = new float[FrequencyCount];
		var spectralGain = new float[FrequencyCount];
		for (int start = 0; start + Frame <= output.Length; start += Hop)
		{
			Stft.LoadPadded(samples, start - Frame, window, frame);
			fft.Forward(frame, real, imag);
			fft.Magnitudes(real, imag, magnitudes);
			for (int bin = 0; bin <= Frame / 2; bin++)
			{
				// The divisor has a lower bound so that silent bins do not divide by zero; such
				// bins fall to the gain floor.
				float target = Math.Max(floor, 1f - factor * noise[bin] / Math.Max(magnitudes[bin], 1e-9f));
				smoothed[bin] = alpha * previousGain[bin] + (1f - alpha) * target;
			}
			Array.Copy(smoothed, previousGain, smoothed.Length);
			// Anti-isolated-peak pass: smooth the gain itself across frequency with a 3-tap moving
			// average. A signal spread across neighbouring bins is left nearly unchanged, while the
			// reduction of isolated bins is softened.
			Array.Copy(smoothed, spectralGain, smoothed.Length);
			// The end bins, 0 and Frame/2, keep their unsmoothed gains because they have
			// neighbours on one side only.
			for (int bin = 1; bin < Frame / 2; bin++)
				spectralGain[bin] = (smoothed[bin - 1] + smoothed[bin] + smoothed[bin + 1]) / 3f;
			real[0] *= spectralGain[0];
			// In this packed layout imag[0] holds the Nyquist bin, so it takes the gain of bin
			// Frame/2 and not bin 0.
			imag[0] *= spectralGain[Frame / 2];
			for (int bin = 1; bin < Frame / 2; bin++)
			{
				real[bin] *= spectralGain[bin];
				imag[bin] *= spectralGain[bin];
			}
			fft.Inverse(real, imag, resynthesized);
			Stft.OverlapAdd(output.AsSpan(start, Frame), resynthesized, window);
		}
		return Stft.Finish(output, count, Frame);
	}
}
