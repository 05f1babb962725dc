using WaveStudio.Core.Dsp;
using WaveStudio.Core.Export;

namespace WaveStudio.Core.Effects;

/// <summary>
/// The building blocks of the preset effects in AudioEffects: filter designs for the biquad
/// chain, and the dynamics, distortion, reverb and echo processors. Everything runs at the fixed
/// 48 kHz of AudioData; the input is never modified and the output keeps its length. Times are
/// in seconds, levels in dB unless named linear, and mixes and feedback in percent as the preset
/// ranges declare them.
/// </summary>
public static class AudioUnits
{
    /// <summary>The space the reverb models, from a small room to a long cathedral tail.</summary>
    public enum ReverbSize { Room, Hall, Cathedral }

    /// <summary>Butterworth resonance of the pass filters and the shelf slope of one.</summary>
    private const double ButterworthQ = 0.707;

    /// <summary>Second-order high-pass at the corner frequency.</summary>
    public static Biquad HighPass(float frequency)
        => Biquad.Design(EQBandKind.HighPass, frequency, 0, ButterworthQ, AudioData.SampleRate);

    /// <summary>Second-order low-pass at the corner frequency.</summary>
    public static Biquad LowPass(float frequency)
        => Biquad.Design(EQBandKind.LowPass, frequency, 0, ButterworthQ, AudioData.SampleRate);

    /// <summary>Low shelf lifting or cutting everything below the frequency by gainDB.</summary>
    public static Biquad LowShelf(float frequency, float gainDB)
        => Biquad.Design(EQBandKind.LowShelf, frequency, gainDB, ButterworthQ, AudioData.SampleRate);

    /// <summary>
    /// Peak or notch at the frequency. The width is a bandwidth in octaves, not a Q: the callers
    /// pass 1.5 for a broad presence lift and 0.08 for the narrow hum notches.
    /// </summary>
    public static Biquad Parametric(float frequency, float gainDB, double bandwidth)
        => Biquad.Design(EQBandKind.Peak, frequency, gainDB,
            Biquad.QForBandwidth(bandwidth, frequency, AudioData.SampleRate), AudioData.SampleRate);

    /// <summary>
    /// Stereo-linked compressor. Above the threshold the output level bends smoothly toward
    /// threshold + headroom, which it never passes: a small headroom limits hard at the threshold,
    /// a large one barely touches the signal. The peak detector follows rises with the attack time
    /// and falls with the release time; makeup is added after the gain reduction.
    /// </summary>
    public static AudioData Compress(AudioData audio, double threshold, double headroom, double attack, double release, double makeup)
    {
        var count = audio.Count;
        if (count == 0) return audio;
        var attackCoefficient = Math.Exp(-1 / (attack * AudioData.SampleRate));
        var releaseCoefficient = Math.Exp(-1 / (release * AudioData.SampleRate));
        var left = new float[count];
        var right = new float[count];
        var envelope = 0.0;
        for (var index = 0; index < count; index++)
        {
            // One detector for both channels keeps the stereo image from shifting.
            var level = Math.Max(Math.Abs(audio.Left[index]), Math.Abs(audio.Right[index]));
            var coefficient = level > envelope ? attackCoefficient : releaseCoefficient;
            envelope = Denormals.Flush(level + (envelope - level) * coefficient);
            var levelDb = 20 * Math.Log10(Math.Max(1e-9, envelope));
            var over = levelDb - threshold;
            // Slope 1 at the threshold, flattening to 0 as the level rises: threshold + headroom
            // is the asymptote of the output level.
            var gainDb = makeup + (over > 0 ? headroom * (1 - Math.Exp(-over / headroom)) - over : 0);
            var gain = (float)Math.Pow(10, gainDb / 20);
            left[index] = audio.Left[index] * gain;
            right[index] = audio.Right[index] * gain;
        }
        return new AudioData(left, right);
    }

    /// <summary>
    /// Peak limiter holding the output under a linear ceiling: the export's look-ahead limiter,
    /// with the attack as its look-ahead window.
    /// </summary>
    public static AudioData Limit(AudioData audio, double attack, double release, float ceiling)
        => TruePeakLimiter.Apply(audio, 20 * Math.Log10(ceiling), attack, release);

    /// <summary>
    /// Soft-clipping distortion. The pre-gain (dB) drives a tanh curve scaled so full scale stays
    /// at full scale: near -40 dB the curve is almost straight, near +20 dB almost a hard clip,
    /// which lifts quiet parts and adds odd harmonics. Mix is the wet share in percent.
    /// </summary>
    public static AudioData Distort(AudioData audio, double preGain, double mix)
    {
        var drive = Math.Pow(10, preGain / 20);
        var scale = 1 / Math.Tanh(drive);
        var wet = (float)(mix / 100);
        float Shape(float x) => x * (1 - wet) + (float)(Math.Tanh(drive * x) * scale) * wet;
        var left = new float[audio.Count];
        var right = new float[audio.Count];
        for (var index = 0; index < audio.Count; index++)
        {
            left[index] = Shape(audio.Left[index]);
            right[index] = Shape(audio.Right[index]);
        }
        return new AudioData(left, right);
    }

    /// <summary>Comb lengths of the reverb at 44.1 kHz, scaled to 48 kHz when used.</summary>
    private static readonly int[] CombTunings = [1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617];

    /// <summary>All-pass lengths of the reverb at 44.1 kHz.</summary>
    private static readonly int[] AllPassTunings = [556, 441, 341, 225];

    /// <summary>Extra delay of the right channel's filters, which decorrelates the two tails.</summary>
    private const int StereoSpread = 23;

    /// <summary>
    /// Algorithmic reverb: per channel eight damped feedback combs in parallel and four all-passes
    /// in series, after a pre-delay. The size sets the comb feedback (the tail's length: about
    /// 0.7 s, 2 s and 4.5 s), the damping of the highs and the pre-delay. Mix is the wet share in
    /// percent; the tail past the end of the audio is cut, so the length stays.
    /// </summary>
    public static AudioData Reverb(AudioData audio, ReverbSize size, double mix)
    {
        if (audio.Count == 0) return audio;
        var (feedback, damping, preDelay) = size switch
        {
            ReverbSize.Hall => (0.9, 0.4, 0.02),
            ReverbSize.Cathedral => (0.955, 0.5, 0.04),
            _ => (0.75, 0.3, 0.005),
        };
        var wet = (float)(mix / 100);
        var left = Array.Empty<float>();
        var right = Array.Empty<float>();
        Parallel.Invoke(
            () => left = ReverbChannel(audio.Left, 0, feedback, damping, preDelay, wet),
            () => right = ReverbChannel(audio.Right, StereoSpread, feedback, damping, preDelay, wet));
        return new AudioData(left, right);
    }

    private static float[] ReverbChannel(float[] samples, int spread, double feedback, double damping,
        double preDelay, float wet)
    {
        const double tuningScale = AudioData.SampleRate / 44100.0;
        var combs = CombTunings.Select(t => new float[(int)((t + spread) * tuningScale)]).ToArray();
        var combFilters = new double[combs.Length];
        var allPasses = AllPassTunings.Select(t => new float[(int)((t + spread) * tuningScale)]).ToArray();
        var combHeads = new int[combs.Length];
        var allPassHeads = new int[allPasses.Length];
        var pre = new float[Math.Max(1, (int)(preDelay * AudioData.SampleRate))];
        var preHead = 0;
        // Each comb's steady gain for noise is about 1/sqrt(1 - feedback²) and the eight add up
        // in power, so this input gain brings the wet signal near the level of the dry one (the
        // damping takes the longer tails a little under it).
        var inputGain = Math.Sqrt((1 - feedback * feedback) / combs.Length);
        var output = new float[samples.Length];
        for (var index = 0; index < samples.Length; index++)
        {
            var input = pre[preHead] * inputGain;
            pre[preHead] = samples[index];
            preHead = (preHead + 1) % pre.Length;
            var sum = 0.0;
            for (var c = 0; c < combs.Length; c++)
            {
                var line = combs[c];
                var head = combHeads[c];
                double delayed = line[head];
                sum += delayed;
                // A one-pole low-pass in the loop makes the highs die away sooner than the lows.
                combFilters[c] = Denormals.Flush(delayed * (1 - damping) + combFilters[c] * damping);
                line[head] = (float)(input + combFilters[c] * feedback);
                combHeads[c] = (head + 1) % line.Length;
            }
            for (var a = 0; a < allPasses.Length; a++)
            {
                var line = allPasses[a];
                var head = allPassHeads[a];
                double delayed = line[head];
                // Schroeder all-pass with gain 0.5: it smears the echoes without colouring them.
                var stored = Denormals.Flush(sum + delayed * 0.5);
                line[head] = (float)stored;
                sum = delayed - stored * 0.5;
                allPassHeads[a] = (head + 1) % line.Length;
            }
            output[index] = samples[index] * (1 - wet) + (float)sum * wet;
        }
        return output;
    }

    /// <summary>
    /// Feedback echo. Each repeat comes delay seconds after the one before, scaled by feedback
    /// (percent) and passed once more through a low-pass at lowPass Hz, so later repeats are
    /// darker. Mix is the wet share in percent; repeats past the end of the audio are cut.
    /// </summary>
    public static AudioData Echo(AudioData audio, double delay, double feedback, double mix, double lowPass)
    {
        if (audio.Count == 0) return audio;
        var frames = Math.Max(1, (int)Math.Round(delay * AudioData.SampleRate));
        var gain = feedback / 100;
        var wet = (float)(mix / 100);
        var filter = LowPass((float)lowPass);
        var left = Array.Empty<float>();
        var right = Array.Empty<float>();
        Parallel.Invoke(
            () => left = EchoChannel(audio.Left, frames, gain, wet, filter),
            () => right = EchoChannel(audio.Right, frames, gain, wet, filter));
        return new AudioData(left, right);
    }

    private static float[] EchoChannel(float[] samples, int frames, double feedback, float wet, Biquad filter)
    {
        var line = new float[frames];
        var head = 0;
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
        var output = new float[samples.Length];
        for (var index = 0; index < samples.Length; index++)
        {
            // The slot under the head was written one delay ago: it is the repeat heard now.
            var echo = line[head];
            output[index] = samples[index] * (1 - wet) + echo * wet;
            var x = samples[index] + echo * feedback;
            var y = Denormals.Flush(filter.B0 * x + filter.B1 * x1 + filter.B2 * x2 - filter.A1 * y1 - filter.A2 * y2);
            x2 = x1; x1 = x;
            y2 = y1; y1 = y;
            line[head] = (float)y;
            head = (head + 1) % frames;
        }
        return output;
    }
}
