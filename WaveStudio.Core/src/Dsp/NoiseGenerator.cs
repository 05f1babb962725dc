/*
 * Produces test signals. Frames validates a duration and converts it to a frame count. Tone builds
 * one PolyBLEP-smoothed waveform peak-normalized to the requested level, and Noise builds white,
 * pink or brown noise per channel from a seeded generator, RMS-normalized. Levels above 0 dBFS are
 * rejected, and levels below -120 dB are treated as -120.
 */
using System.Threading.Tasks;

namespace WaveStudio.Core.Dsp;

/// <summary>
/// Each Next adds a fixed step to the state and scrambles it with xor-shifts and multiplies, so
/// equal seeds give equal sequences.
/// </summary>
public struct SeededGenerator(ulong seed)
{
    private ulong state = seed;
    public ulong Next()
    {
        state += 0x9e3779b97f4a7c15UL;
        var value = state;
        value = (value ^ (value >> 30)) * 0xbf58476d1ce4e5b9UL;
        value = (value ^ (value >> 27)) * 0x94d049bb133111ebUL;
        return value ^ (value >> 31);
    }
    /// <summary>
    /// The top 53 bits scaled by 2^-53 give a value in [0, 1), which is then mapped to [-1, 1).
    /// </summary>
    public double Bipolar() => (Next() >> 11) * (1.0 / 9007199254740992.0) * 2 - 1;
}

public static class SignalGenerator
{
    public static int Frames(double duration)
    {
        if (!double.IsFinite(duration) || duration <= 0)
            throw new StudioException(Loc.L("Укажите длительность больше нуля."));
        // Durations that round to zero frames are rejected, as are counts above
        // AudioMath.MaximumFrames.
        var frames = Math.Round(duration * AudioData.SampleRate, MidpointRounding.AwayFromZero);
        if (frames < 1) throw new StudioException(Loc.L("Укажите длительность больше нуля."));
        if (frames > AudioMath.MaximumFrames) throw new StudioException(Loc.L("Длительность ограничена 8 минутами."));
        return (int)frames;
    }

    public static AudioData Tone(ToneWaveform waveform, double frequency, double levelDB, double duration)
    {
        if (!double.IsFinite(frequency) || frequency < 20 || frequency > 20_000)
            throw new StudioException(Loc.L("Частота должна быть от 20 до 20 000 Гц."));
        if (!double.IsFinite(levelDB) || levelDB > 0)
            throw new StudioException(Loc.L("Уровень должен быть не выше 0 dBFS."));
        var count = Frames(duration);
        var target = Math.Pow(10, Math.Max(-120, levelDB) / 20);
        var increment = frequency / AudioData.SampleRate;
        var data = new float[count];
        double phase = 0;
        for (var i = 0; i < count; i++) {
            double value;
            switch (waveform) {
                case ToneWaveform.Sine: value = Math.Sin(2 * Math.PI * phase); break;
                // PolyBLEP smooths the jump where phase wraps. The square wave needs two
                // corrections, one at phase 0 and one at 0.5.
                case ToneWaveform.Sawtooth: value = 2 * phase - 1 - PolyBLEP(phase, increment); break;
                case ToneWaveform.Square:
                    var inverted = phase + 0.5; if (inverted >= 1) inverted -= 1;
                    value = (phase < 0.5 ? 1.0 : -1) + PolyBLEP(phase, increment) - PolyBLEP(inverted, increment); break;
                // Offset by a quarter cycle, the triangle starts at 0 and peaks at phase 0.25.
                default: var displaced = phase + .25; if (displaced >= 1) displaced -= 1;
                    value = 1 - 4 * Math.Abs(displaced - .5); break;
            }
            data[i] = (float)Math.Min(1, Math.Max(-1, value));
            phase += increment; if (phase >= 1) phase -= 1;
        }
        float peak = 0;
        foreach (var sample in data) peak = Math.Max(peak, Math.Abs(sample));
        // Scaling the peak to target makes the level a peak level. A silent buffer is left as is.
        if (peak > 0) {
            var scale = (float)target / peak;
            for (var i = 0; i < count; i++) data[i] *= scale;
        }
        // Left and right share one array, so the tone is mono.
        return new AudioData(data, data);
    }

    /// <summary>
    /// Returns a correction within one increment of the wrap: -1..0 just after it, 0..1 just before
    /// it, and 0 elsewhere.
    /// </summary>
    private static double PolyBLEP(double t, double dt)
    {
        if (t < dt) { var u = t / dt; return u + u - u * u - 1; }
        if (t > 1 - dt) { var u = (t - 1) / dt; return u * u + u + u + 1; }
        return 0;
    }

    public static AudioData Noise(NoiseColor color, double levelDB, double duration, ulong seed = 1)
    {
        if (!double.IsFinite(levelDB) || levelDB > 0)
            throw new StudioException(Loc.L("Уровень должен быть не выше 0 dBFS."));
        var count = Frames(duration);
        var target = Math.Pow(10, Math.Max(-120, levelDB) / 20);
        var channels = new float[2][];
        Parallel.For(0, 2, channel => {
            // Each channel gets its own seed, so the two channels differ yet repeat for the same
            // seed argument.
            var generator = new SeededGenerator(seed * 2685821657736338717UL + (uint)channel * 0x9e3779b9UL);
            var data = new float[count];
            double b0 = 0, b1 = 0, b2 = 0, b3 = 0, b4 = 0, b5 = 0, b6 = 0, brown = 0, energy = 0;
            for (var i = 0; i < count; i++) {
                var white = generator.Bipolar(); double value;
                switch (color) {
                    case NoiseColor.White: value = white; break;
                    case NoiseColor.Pink:
                        // Pink noise is a weighted sum of several one-pole filtered copies of the
                        // white value. b6 carries the previous sample's term.
                        b0 = .99886 * b0 + white * .0555179; b1 = .99332 * b1 + white * .0750759;
                        b2 = .969 * b2 + white * .153852; b3 = .8665 * b3 + white * .3104856;
                        b4 = .55 * b4 + white * .5329522; b5 = -.7616 * b5 - white * .016898;
                        value = b0 + b1 + b2 + b3 + b4 + b5 + b6 + white * .5362; b6 = white * .115926; break;
                    // Brown noise is a leaky running sum: brown 0 and white 1 give about 0.0196.
                    default: brown = (brown + .02 * white) / 1.02; value = brown; break;
                }
                data[i] = (float)value; energy += value * value;
            }
            var rms = Math.Sqrt(energy / count);
            // The level here is RMS, and samples are then clamped to ±1, so a clipped result ends
            // below the target RMS.
            var scale = (float)(rms > 0 ? target / rms : 0);
            for (var i = 0; i < count; i++) data[i] = Math.Min(1, Math.Max(-1, data[i] * scale));
            channels[channel] = data;
        });
        return new AudioData(channels[0], channels[1]);
    }
}
