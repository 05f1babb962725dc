using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Effects;

/// <summary>
/// Non-EQ effect DSPs (EQDesign holds the EQ alone): phase, chorus, flanger,
/// and the loudness leveler. Ports front/experimental/effects.py plus the
/// preset wrappers from front/effects.py. Equalizer/Crossover chain in
/// dsp/biquad.py's biquad_bank - the one unbroken recursion in the pipeline.
/// The modulated delays read through a ring buffer - an O(n*depth)
/// np.take_along_axis copy in the original.
/// </summary>
public static class EffectsDSP
{
    /// <summary>Phase invert. front/experimental/effects.py:137</summary>
    public static AudioData Invert(AudioData audio)
    {
        var left = new float[audio.Count];
        var right = new float[audio.Count];
        for (var index = 0; index < audio.Count; index++)
        {
            left[index] = -audio.Left[index];
            right[index] = -audio.Right[index];
        }
        return new AudioData(left, right);
    }

    /// <summary>Ports front/experimental/effects.py:160. The two channels are
    /// independent (each reads only its own input) and each does n*depth
    /// float operations, so they run as two tasks - the same per-element ops
    /// in the same order, the result identical.</summary>
    public static AudioData Chorus(AudioData audio,
        IReadOnlyDictionary<string, double>? parameters = null)
    {
        double Get(string key) =>
            EffectPresetParameters.Value(EffectPreset.Chorus, key, parameters);
        var depth = Get("depth") / 1000.0;
        var rate = Get("rate");
        var mix = (float)(Get("mix") / 100.0);
        var feedback = (float)(Get("feedback") / 100.0);
        const double baseDelay = 0.018;

        var left = Array.Empty<float>();
        var right = Array.Empty<float>();
        // Each lambda writes only its own local, so the two channels share no state; Invoke
        // returns only after both finish.
        Parallel.Invoke(
            () => left = ModulatedDelay(audio.Left, baseDelay, depth, rate, 0.0, mix, feedback),
            () => right = ModulatedDelay(audio.Right, baseDelay, depth, rate, Math.PI / 2.0, mix, feedback));
        return new AudioData(left, right);
    }

    /// <summary>Ports front/experimental/effects.py:177.</summary>
    public static AudioData Flanger(AudioData audio,
        IReadOnlyDictionary<string, double>? parameters = null)
    {
        double Get(string key) =>
            EffectPresetParameters.Value(EffectPreset.Flanger, key, parameters);
        var depth = Get("depth") / 1000.0;
        var rate = Get("rate");
        var mix = (float)(Get("mix") / 100.0);
        var feedback = (float)(Get("feedback") / 100.0);
        const double baseDelay = 0.0015;

        var left = Array.Empty<float>();
        var right = Array.Empty<float>();
        Parallel.Invoke(
            () => left = ModulatedDelay(audio.Left, baseDelay, depth, rate, 0.0, mix, feedback),
            () => right = ModulatedDelay(audio.Right, baseDelay, depth, rate, 0.0, mix, feedback));
        return new AudioData(left, right);
    }

    /// <summary>The recursive IIR chain, like the EQ's. dsp/biquad.py:40</summary>
    public static AudioData Biquads(AudioData audio, ReadOnlySpan<Biquad> sections) =>
        Biquad.Process(audio, sections);

    public static AudioData Equalizer(EffectPreset preset, AudioData audio,
        IReadOnlyDictionary<string, double> parameters) =>
        Biquads(audio, EQDesign.Sections(preset, parameters));

    /// <summary>Ports effects.py modulate_delay. Per-sample ring writes
    /// replace np.take_along_axis's n*depth element copy.</summary>
    private static float[] ModulatedDelay(float[] samples, double baseDelay,
        double depth, double rate, double phase, float mix, float feedback)
    {
        var n = samples.Length;
        // An empty channel is returned as is, which also avoids a zero-length ring and a modulo by
        // zero below.
        if (n == 0) return samples;
        // The ring holds the longest possible delay in samples at 48 kHz plus four spare; chorus
        // at 18 ms with 5 ms depth gives (0.023*48000)+4 = 1108 slots.
        var maxDelay = (int)((baseDelay + depth) * AudioData.SampleRate) + 4;
        var buffer = new float[maxDelay];
        var head = 0;
        var output = new float[n];
        var step = 2.0 * Math.PI * rate / AudioData.SampleRate;

        for (var index = 0; index < n; index++)
        {
            var delayed = (baseDelay + depth * Math.Sin(step * index + phase))
                * AudioData.SampleRate;
            var whole = (int)delayed;
            var fraction = (float)(delayed - whole);
            // Adding two ring lengths keeps the dividend positive, so % never yields a negative
            // index while whole stays below maxDelay.
            var read = (head - whole + maxDelay * 2) % maxDelay;
            var previous = (read - 1 + maxDelay) % maxDelay;
            // Linear interpolation between the two neighbouring stored samples gives a fractional
            // delay, so the swept delay glides instead of stepping.
            var echo = buffer[read] * (1 - fraction) + buffer[previous] * fraction;
            // The echo is fed back into the ring before the head advances; Flush keeps the
            // decaying feedback tail out of denormal range.
            buffer[head] = Denormals.Flush(samples[index] + echo * feedback);
            head = (head + 1) % maxDelay;
            output[index] = samples[index] * (1 - mix) + echo * mix;
        }
        return output;
    }

    /// <summary>Speech leveler: a short-window RMS-tracking gain,
    /// heavily smoothed so it never pumps. Evens out level without
    /// pushing the peak into clipping (Audacity's Leveller family). A
    /// 0.4 s window is enough to ride consonant/vowel level
    /// differences; the smoother attack/release asymmetry (fast to
    /// duck, slow to re-bloom) avoids the volume-contour "breathing"
    /// of a symmetric AGC. Window sums are updated with two moving
    /// cursors instead of a per-sample convolution/squared-sum pass.
    /// </summary>
    public static AudioData Leveler(
        AudioData audio,
        IReadOnlyDictionary<string, double>? parameters = null)
    {
        var count = audio.Count;
        if (count == 0) return audio;
        const int window = 19200;
        var targetDb = EffectPresetParameters.Value(
            EffectPreset.Leveler,
            "target",
            parameters);
        var maximumGainDb = EffectPresetParameters.Value(
            EffectPreset.Leveler,
            "maxGain",
            parameters);
        // The default targets are mapped to fixed linear values; -18 dB is taken as 0.125 and 12
        // dB as 4.0 rather than computed.
        var target = targetDb == -18.0 ? 0.125 : Math.Pow(10.0, targetDb / 20.0);
        var maxGain = maximumGainDb == 12.0 ? 4.0 : Math.Pow(10.0, maximumGainDb / 20.0);
        var inL = audio.Left;
        var inR = audio.Right;
        // Mid-mono energy for the RMS estimate, using original samples.
        // A local helper captures inL/inR once; the two cursors maintain the
        // exact [index-half, index+half) support of the previous cumulative sum.
        double Energy(int y)
        {
            var mid = (inL[y] + inR[y]) * 0.5;
            return mid * mid;
        }
        var outL = new float[count];
        var outR = new float[count];
        double trailingSum = 0, leadingSum = 0;
        int firstIndex = 0, nextIndex = 0;
        double gain = 1;
        const double attack = 0.0020;   // fast duck toward target
        const double release = 0.00012; // slow bloom back up toward unity
        for (var index = 0; index < count; index++)
        {
            // The window is centred on the sample and clipped at both ends, so near the edges the
            // mean divides by fewer samples.
            var firstClosed = Math.Max(0, index - window / 2);
            var endOpen = Math.Min(count, index + window / 2);
            // Both cursors only move forward, so each sample's energy is added once to each
            // running sum; their difference is the window's energy.
            while (nextIndex < endOpen)
                leadingSum += Energy(nextIndex++);
            while (firstIndex < firstClosed)
                trailingSum += Energy(firstIndex++);
            var rms = Math.Sqrt((leadingSum - trailingSum) / (endOpen - firstClosed));
            // Below an RMS of 0.001 the gain is held, so silence and room noise are not boosted up
            // to maxGain.
            var desired = rms < 1e-3
                ? gain
                : Math.Min(maxGain, Math.Max(1 / maxGain, target / rms));
            // A smaller desired gain uses the faster attack coefficient, a larger one the slower
            // release.
            var coefficient = desired < gain ? attack : release;
            gain += (desired - gain) * coefficient;
            var gainF = (float)gain;
            // The output is hard-clamped to [-1, 1] after gain is applied.
            outL[index] = Math.Clamp(inL[index] * gainF, -1f, 1f);
            outR[index] = Math.Clamp(inR[index] * gainF, -1f, 1f);
        }
        return new AudioData(outL, outR);
    }
}
