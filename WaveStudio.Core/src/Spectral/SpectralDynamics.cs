/*
 * Reduces sibilance by attenuating a high band of the spectrum while keeping phase. Each channel
 * gets two STFT passes. The first measures the band's magnitude energy per frame and sets a
 * threshold at the mean times the sensitivity. The second scales only the band's bins by a gain
 * that drops at once when energy passes the threshold and recovers gradually, then resynthesises
 * by overlap-add.
 */
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Spectral;

/// <summary>Phase-preserving spectral sibilance reduction.</summary>
public static class SpectralDynamics
{
	private const int FftSize = 1024, Hop = 256, HalfSize = FftSize / 2, FrequencyCount = HalfSize + 1, SampleRate = AudioData.SampleRate;

	public static AudioData Deess(AudioData audio, float sensitivity = 1.6f, float floor = 0.32f,
		double lowFrequency = 4500)
	{
		float[] left = [], right = [];
		// Two independent channels share the window/FFT cache; decomposition is embarrassingly parallel.
		Parallel.Invoke(
			() => left = DeessChannel(audio.Left, sensitivity, floor, lowFrequency),
			() => right = DeessChannel(audio.Right, sensitivity, floor, lowFrequency));
		return new AudioData(left, right);
	}

	private static float[] DeessChannel(float[] samples, float sensitivity, float floor, double lowFrequency)
	{
		int count = samples.Length;
		if (count == 0) return samples;
		double hz = SampleRate / (double)FftSize;
		// The band runs from lowFrequency up to 10500 Hz, capped at HalfSize.
		int low = (int)(lowFrequency / hz), high = Math.Min(HalfSize, (int)(10500 / hz));
		var fft = FFT.Shared(FftSize);
		var window = Stft.Window(FftSize);
		// Frames are read from start − FftSize, so the output buffer is padded by FftSize on each
		// side.
		int outputLength = count + FftSize * 2, frames = outputLength < FftSize ? 0 : (outputLength - FftSize) / Hop + 1;
		var real = new float[HalfSize]; var imag = new float[HalfSize];
		var input = new float[FftSize]; var resynthesized = new float[FftSize];
		var magnitudes = new float[FrequencyCount];
		var bandEnergy = new float[frames];
		float meanEnergy = 0;
		for (int frame = 0, start = 0; frame < frames; frame++, start += Hop)
		{
			Stft.LoadPadded(samples, start - FftSize, window, input);
			fft.Forward(input, real, imag);
			fft.Magnitudes(real, imag, magnitudes);
			float energy = 0;
			for (int bin = low; bin <= high; bin++) energy += magnitudes[bin] * magnitudes[bin];
			bandEnergy[frame] = MathF.Sqrt(energy);
			meanEnergy += bandEnergy[frame];
		}
		// Example: a mean band level of 0.2 with sensitivity 1.6 gives a threshold of 0.32.
		float threshold = Math.Max(1e-6f, meanEnergy / Math.Max(1, frames)) * sensitivity;
		var output = new float[outputLength];
		float gain = 1;
		for (int frame = 0, start = 0; frame < frames; frame++, start += Hop)
		{
			Stft.LoadPadded(samples, start - FftSize, window, input);
			fft.Forward(input, real, imag);
			float excess = bandEnergy[frame];
			// A frame at 0.64 gets a target of max(floor, 0.32/0.64) = 0.5.
			float target = excess > threshold ? Math.Max(floor, threshold / excess) : 1f;
			// Attack is instant and release is smoothed; from 0.5, a unity target gives
			// 0.75·0.5+0.25 = 0.625 on the next frame.
			gain = target < gain ? target : 0.75f * gain + 0.25f * target;
			if (gain < 0.999f)
				for (int bin = low; bin <= high; bin++)
				{
					int edge = Math.Min(bin - low, high - bin);
					// The reduction is tapered at the band edges: edge bins get a third of it and
					// the next bins two thirds. At gain 0.5, an edge bin is scaled by about 0.83.
					float edgeAmount = edge >= 2 ? 1 : (edge + 1) / 3f;
					float local = 1 - edgeAmount * (1 - gain);
					real[bin] *= local; imag[bin] *= local;
				}
			fft.Inverse(real, imag, resynthesized);
			Stft.OverlapAdd(output.AsSpan(start, FftSize), resynthesized, window);
		}
		return Stft.Finish(output, count, FftSize);
	}
}
