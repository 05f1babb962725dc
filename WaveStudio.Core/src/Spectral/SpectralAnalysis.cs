/*
 * Renders a mono spectrogram as an RGBA image. The channels are averaged, and hop-spaced
 * 1024-point frames give one column each. Each image row is a frequency band taken from
 * SpectralScaleInfo for the chosen scale. Columns are transformed in parallel and store each
 * band's peak level in dB. Levels are mapped to 0–1 over the dynamic range below the loudest
 * level, then coloured through a 256-entry table.
 */
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Spectral;

/// <summary>Spectrogram rendering based on a 1024-point FFT.</summary>
public static class SpectralAnalysis
{
	private const int FftSize = 1024, HalfSize = FftSize / 2, FrequencyCount = HalfSize + 1, SampleRate = AudioData.SampleRate;
	private static readonly (byte R, byte G, byte B)[] Lut = ColorTable();
	public const double LowFrequency = 45, HighFrequency = 22000;

	public static SpectrogramImage? Spectrogram(AudioData audio, int height = 224,
		int maxColumns = 2200, SpectralDisplay? display = null)
	{
		var settings = display ?? new SpectralDisplay();
		if (audio.Count == 0 || height < 2) return null;
		// Mono magnitude spectrum. The hop is chosen so that no more than maxColumns columns are computed.
		var samples = new float[Math.Max(FftSize, audio.Count)];
		for (int i = 0; i < audio.Count; i++) samples[i] = (audio.Left[i] + audio.Right[i]) * 0.5f;
		// The hop is at least 256. For 1,000,000 samples and 2200 columns, 998976/2200+1 gives a
		// hop of 455, and the next line gives 2196 columns.
		int hop = Math.Max(256, (samples.Length - FftSize) / Math.Max(1, maxColumns) + 1);
		int columns = Math.Max(1, (samples.Length - FftSize) / hop + 1);
		double binHz = SampleRate / (double)FftSize;
		var rowBins = new (int First, int Last)[height];
		for (int row = 0; row < height; row++)
		{
			// Image rows are frequency bands, not FFT bins. Each row takes the strongest bin inside its band.
			double y = (height - 1 - row) / (double)(height - 1);
			double lowFrequency = SpectralScaleInfo.Frequency(settings.Scale, y);
			double highFrequency = SpectralScaleInfo.Frequency(settings.Scale, Math.Min(1.0, y + 1.0 / (height - 1)));
			// Every row covers at least one bin, because high is at least low+1. The top bin,
			// HalfSize, is never read, since the loop stops before high.
			int low = Math.Min(HalfSize - 1, Math.Max(0, (int)(lowFrequency / binHz)));
			int high = Math.Min(HalfSize, Math.Max(low + 1, (int)Math.Ceiling(highFrequency / binHz)));
			rowBins[row] = (low, high);
		}
		var levels = new float[columns * height];
		float maxLevel = -160;
		object gate = new();
		// Scratch buffers stay worker-local; the shared FFT instance is reused by all workers.
		Parallel.For(
			0, columns,
			() => (Real: new float[HalfSize], Imag: new float[HalfSize], Windowed: new float[FftSize],
				Magnitudes: new float[FrequencyCount], MaxLevel: -160f),
			(column, _, state) =>
			{
				Stft.Multiply(samples.AsSpan(column * hop, FftSize), Stft.Window(FftSize), state.Windowed);
				FFT.Shared(FftSize).Forward(state.Windowed, state.Real, state.Imag);
				FFT.Shared(FftSize).Magnitudes(state.Real, state.Imag, state.Magnitudes);
				var magnitudes = state.Magnitudes;
				for (int row = 0; row < height; row++)
				{
					(int low, int high) = rowBins[row];
					float peak = 0;
					for (int bin = low; bin < high; bin++) peak = Math.Max(peak, magnitudes[bin]);
					float dB = 20 * MathF.Log10(peak + 1e-8f);
					// Each column writes only its own cells, so the shared levels array needs no
					// lock; only the maximum is merged under the gate.
					levels[row * columns + column] = dB;
					state.MaxLevel = Math.Max(state.MaxLevel, dB);
				}
				return state;
			}, state =>
			{
				lock (gate) maxLevel = Math.Max(maxLevel, state.MaxLevel);
			});
		// The range is clamped to 20–160 dB, and a non-finite setting falls back to 66.
		float dynamicRange = (float)Math.Max(20, Math.Min(160, double.IsFinite(settings.DynamicRange) ? settings.DynamicRange : 66));
		// For near-silent input, the reference becomes 0 dB, so silence renders dark instead of
		// being stretched to full brightness.
		float whiteLevel = maxLevel <= -150 ? 0 : maxLevel;
		var rgba = new byte[columns * height * 4];
		for (int i = 0; i < columns * height; i++)
		{
			// Example: with a white level of −10 and a range of 66, a level of −43 gives
			// (−43+76)/66 = 0.5, which is table index 127.
			float normalized = Math.Max(0, Math.Min(1, (levels[i] - (whiteLevel - dynamicRange)) / dynamicRange));
			var (r, g, b) = Lut[(int)(normalized * 255)];
			// The bytes are written in r, g, b, a order.
			rgba[i * 4] = r;
			rgba[i * 4 + 1] = g;
			rgba[i * 4 + 2] = b;
			rgba[i * 4 + 3] = 255;
		}
		return new SpectrogramImage(columns, height, rgba);
	}

	private static (byte R, byte G, byte B)[] ColorTable()
	{
		var anchors = new (double T, double R, double G, double B)[]
		{
			(0.00, 9, 11, 13), (0.30, 24, 48, 96), (0.55, 38, 148, 158),
			(0.75, 96, 208, 120), (0.88, 238, 208, 96), (1.00, 255, 250, 235),
		};
		var result = new (byte, byte, byte)[256];
		for (int i = 0; i < 256; i++)
		{
			double t = i / 255.0;
			// The first anchor at or above t bounds the segment, and the previous anchor starts
			// it.
			int k = Array.FindIndex(anchors, x => x.T >= t);
			if (k < 0) k = anchors.Length - 1;
			if (k == 0) { result[i] = ((byte)anchors[0].R, (byte)anchors[0].G, (byte)anchors[0].B); continue; }
			var a = anchors[k - 1]; var b = anchors[k];
			// Linear interpolation with truncating byte casts. For i = 128, t≈0.502 lies between
			// 0.30 and 0.55, so u≈0.81 and R = 24+14·0.81 ≈ 35.
			double u = (t - a.T) / Math.Max(1e-4, b.T - a.T);
			result[i] = ((byte)(a.R + (b.R - a.R) * u), (byte)(a.G + (b.G - a.G) * u),
				(byte)(a.B + (b.B - a.B) * u));
		}
		return result;
	}
}
