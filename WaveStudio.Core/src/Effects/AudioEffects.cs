/*
 * Routes each effect preset to its processing path and adds a time-and-pitch helper. A few presets
 * hand the whole parameter dictionary to other DSP classes and return at once. The rest build a
 * list of filter bands from named parameters, run them in one filter pass, and may then apply one
 * dynamics, distortion, reverb or echo stage. TimePitch clamps its inputs, then either
 * time-stretches alone or stretches and resamples to change pitch while keeping the stretched
 * length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WaveStudio.Core.Dsp;
using WaveStudio.Core.Spectral;

namespace WaveStudio.Core.Effects;

/// <summary>Applies destructive effect presets to audio.</summary>
public static class AudioEffects
{
    /// <summary>
    /// Shared empty dictionary that stands in for a null argument, so ApplyCore never receives
    /// null.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> EmptyParameters = new Dictionary<string, double>();

    /// <summary>Apply an effect; null or empty parameters use the preset defaults.</summary>
    public static AudioData Apply(EffectPreset preset, AudioData audio,
        IReadOnlyDictionary<string, double>? parameters = null)
        => ApplyCore(preset, audio, parameters ?? EmptyParameters);

    private static AudioData ApplyCore(EffectPreset preset, AudioData audio,
                                       IReadOnlyDictionary<string, double> parameters)
    {
        // Looks up one named parameter for the current preset through
        // EffectPresetParameters.Value.
        double V(string key) => EffectPresetParameters.Value(preset, key, parameters);
        // These presets return before the empty-audio check below, so they also receive empty
        // clips.
        if (preset == EffectPreset.Invert) return EffectsDSP.Invert(audio);
        if (preset == EffectPreset.Chorus) return EffectsDSP.Chorus(audio, parameters);
        if (preset == EffectPreset.Flanger) return EffectsDSP.Flanger(audio, parameters);
        if (preset == EffectPreset.Leveler) return EffectsDSP.Leveler(audio, parameters);
        if (preset is EffectPreset.ParametricEQ or EffectPreset.GraphicEQ)
            return EffectsDSP.Equalizer(preset, audio, parameters);
        if (preset == EffectPreset.Deesser)
        {
            // Depth is in dB. Exactly 10 uses the fixed factor 0.32; any other value becomes
            // linear, so 20 dB gives 0.1. Sensitivity 50 gives 1.6, 75 gives 0.8 and 25 gives 3.2.
            var depthDb = V("depth");
            return SpectralDynamics.Deess(audio,
                (float)(1.6 * Math.Pow(2, (50 - V("sensitivity")) / 25.0)),
                depthDb == 10 ? 0.32f : (float)Math.Pow(10, -depthDb / 20),
                V("low"));
        }
        if (preset == EffectPreset.AutoDenoise)
        {
            var strength = V("strength");
            // Exactly 70 uses AdaptiveDenoise.Strength; any other percentage is scaled to a
            // fraction, so 40 becomes 0.4.
            return strength == 70 ? AdaptiveDenoise.Apply(audio, AdaptiveDenoise.Strength) : AdaptiveDenoise.Apply(audio, strength / 100);
        }
        // Only the band, dynamics and time-based presets below are skipped for empty audio.
        if (audio.Count == 0) return audio;
        var bands = new List<Biquad>();
        if (preset is EffectPreset.Voice)
        {
            bands.Add(AudioUnits.HighPass((float)V("lowCut")));
            bands.Add(AudioUnits.Parametric(3200, (float)V("presence"), 1.5));
        }
        else if (preset == EffectPreset.LowCut) bands.Add(AudioUnits.HighPass((float)V("frequency")));
        else if (preset == EffectPreset.Warm) bands.Add(AudioUnits.LowShelf((float)V("frequency"), (float)V("gain")));
        else if (preset == EffectPreset.Bright) bands.Add(AudioUnits.Parametric((float)V("frequency"), (float)V("gain"), 1.5));
        else if (preset == EffectPreset.Telephone)
        {
            bands.Add(AudioUnits.HighPass((float)V("low")));
            // Keeps the low-pass corner at least 1.5 times the high-pass corner. With low 300 and
            // high 400, the low-pass sits at 450.
            bands.Add(AudioUnits.LowPass((float)Math.Max(V("high"), V("low") * 1.5)));
        }
        else if (preset is EffectPreset.Dehum50 or EffectPreset.Dehum60)
        {
            var hum = preset == EffectPreset.Dehum50 ? 50f : 60f;
            var depth = V("depth");
            // Cuts the hum fundamental and its second and third harmonics at full, four-fifths and
            // three-fifths depth. A depth of 30 on Dehum50 gives −30, −24 and −18 dB at 50, 100
            // and 150 Hz.
            bands.Add(AudioUnits.Parametric(hum, (float)-depth, 0.08f));
            bands.Add(AudioUnits.Parametric(hum * 2, (float)(-depth * 4 / 5), 0.08f));
            bands.Add(AudioUnits.Parametric(hum * 3, (float)(-depth * 3 / 5), 0.08f));
        }

        // Every preset that gets this far passes through this call, including those that added no
        // bands.
        var processed = Biquad.Process(audio, bands.ToArray());

        if (preset is EffectPreset.Voice or EffectPreset.Compressor)
        {
            // Voice uses fixed settings: −20, 8, 5 ms, 120 ms and no makeup. Compressor uses the
            // user values, with attack and release converted from milliseconds to seconds.
            var custom = preset == EffectPreset.Compressor;
            processed = AudioUnits.Compress(processed,
                custom ? V("threshold") : -20, custom ? V("headroom") : 8,
                custom ? V("attack") / 1000 : 0.005, custom ? V("release") / 1000 : 0.12,
                custom ? V("makeup") : 0);
        }

        // The ceiling is given in dB and converted to linear, so −1 dB becomes about 0.891.
        // Release is converted from ms to seconds.
        if (preset == EffectPreset.Limiter)
            processed = AudioUnits.Limit(processed, 0.003,
                V("release") / 1000, (float)Math.Pow(10, V("ceiling") / 20));

        if (preset == EffectPreset.Distortion)
            processed = AudioUnits.Distort(processed, V("preGain"), V("mix"));

        // Reverb and any unmatched preset fall back to the Room size.
        if (preset is EffectPreset.Reverb or EffectPreset.Hall or EffectPreset.Cathedral)
            processed = AudioUnits.Reverb(processed,
                preset == EffectPreset.Hall ? AudioUnits.ReverbSize.Hall :
                preset == EffectPreset.Cathedral ? AudioUnits.ReverbSize.Cathedral : AudioUnits.ReverbSize.Room,
                V("mix"));

        if (preset == EffectPreset.Echo)
            processed = AudioUnits.Echo(processed, V("delay") / 1000,
                V("feedback"), V("mix"), V("lowPass"));
        return processed;
    }

    /// <summary>Apply independent time stretch and pitch change without altering the other axis.</summary>
    public static AudioData TimePitch(AudioData audio, double rate, double semitones)
    {
        // A non-finite rate becomes 1 and a non-finite pitch becomes 0. The rate is then clamped
        // to 0.5–2 and the pitch to ±12 semitones.
        var tempoRate = Math.Max(0.5, Math.Min(2, double.IsFinite(rate) ? rate : 1));
        var pitch = Math.Max(-12, Math.Min(12, double.IsFinite(semitones) ? semitones : 0));
        // The output length is the input length divided by the rate, so 48000 frames at rate 2
        // give 24000. An empty clip rounds to 0 and throws.
        var stretchedLength = Math.Round(audio.Count / tempoRate, MidpointRounding.AwayFromZero);
        if (stretchedLength <= 0 || stretchedLength > AudioMath.MaximumFrames)
            throw new StudioException(Loc.L("Замедление превышает предел длины клипа в 8 минут."));
        var frames = (int)stretchedLength;
        if (pitch == 0 && frames == audio.Count) return audio;
        if (pitch == 0) return TimeStretch.Stretch(audio, tempoRate, frames);
        var ratio = Math.Pow(2, pitch / 12);
        // At +12 semitones the ratio is 2. A clip is first stretched at tempoRate/2 into roughly
        // twice the target length plus 64 padding frames, then resampled with ratio 2 down to
        // exactly frames.
        var intermediateFrames = (int)Math.Ceiling(frames * ratio) + 64;
        return TimeStretch.Resample(TimeStretch.Stretch(audio, tempoRate / ratio, intermediateFrames), ratio, frames);
    }
}
