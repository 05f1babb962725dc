using WaveStudio.Core.IO;

namespace WaveStudio.Core.Export;

/// <summary>Результат экспорта: измерение громкости микса, отметка о клиппинге
/// выходного разрешения и число записанных кадров.</summary>
public sealed record ExportResult(LoudnessMeasurement Measurement, bool Clipped, int Frames)
{
    public string Summary => Measurement.Label;
}

/// <summary>Тракт выхода: микс → нормализация громкости → передискретизация → дизеринг →
/// кодирование. Если частота выхода отличается от 48 kHz, пиковые значения измерения
/// снимаются после передискретизации.</summary>
public static class ExportPipeline
{
    public static ExportResult Export(AudioData mix, string path, ExportOptions options)
    {
        var adjusted = Loudness.Normalize(mix, options.Loudness);
        var rate = options.EffectiveSampleRate.Value();
        var resampled = Resample(adjusted, rate);
        // A zero peak is skipped to avoid dividing by zero.
        if (options.Loudness == LoudnessTarget.Peak && rate != AudioData.SampleRate && resampled.Peak > 0f)
        {
            // пик-цель: после передискретизации пик приводится к −1 dBFS
            var nudge = (float)Math.Pow(10, -0.05) / resampled.Peak;
            // Both buffers are scaled, so the loudness measured at 48 kHz matches what is written.
            adjusted = Loudness.Scaled(adjusted, nudge);
            resampled = Loudness.Scaled(resampled, nudge);
        }
        if (LoudnessTargetInfo.Lufs(options.Loudness) is { } target && rate != AudioData.SampleRate
            && Loudness.TruePeak(resampled) > LoudnessTargetInfo.Ceiling(options.Loudness))
        {
            // LUFS-цель: истинный пик выше потолка после передискретизации ограничивается
            resampled = Loudness.Limited(resampled, LoudnessTargetInfo.Ceiling(options.Loudness));
        }
        // Loudness is measured on the 48 kHz buffer. At other rates, only the peak fields are
        // replaced from the output buffer.
        var measurement = new LoudnessMeasurement(adjusted);
        if (rate != AudioData.SampleRate)                // при 48 kHz Resample возвращает буфер без изменений
        {
            var post = resampled.Peak;
            measurement = measurement with
            {
                TruePeak = Loudness.TruePeak(resampled),
                SamplePeak = post > 0f ? 20 * Math.Log10(post) : double.NegativeInfinity,
            };
        }
        // Checked before dithering. 32-bit float keeps values above 1.0, so it is never flagged.
        var clipped = options.Format != ExportFormat.Wav32f && resampled.Peak > 1f;
        if (options.Dithers)
            resampled = Dither16(resampled);
        Write(resampled, rate, path, options.Format);
        // Frames are counted at the output rate, so 96 kHz gives about twice the 48 kHz count.
        return new ExportResult(measurement, clipped, resampled.Count);
    }

    /// <summary>Передискретизация 48 kHz → rate (<c>WaveStudio.Core.IO.Resampler</c>).
    /// При rate = 48 kHz или пустом буфере буфер возвращается как есть.</summary>
    public static AudioData Resample(AudioData audio, double rate)
    {
        if (rate == AudioData.SampleRate || audio.Count <= 0) return audio;
        var (left, right) = WaveStudio.Core.IO.Resampler.Resample(audio.Left, audio.Right, AudioData.SampleRate, rate);
        return new AudioData(left, right);
    }

    /// <summary>Дизеринг WAV/16: треугольный шум (разность двух равномерных величин, ±1 LSB)
    /// перед квантованием. Детерминировано: одинаковый seed даёт одинаковый результат.</summary>
    public static AudioData Dither16(AudioData audio, ulong seed = 0x9E3779B97F4A7C15UL)
    {
        // State carries on from Left into Right, so the two channels get different noise.
        var state = seed;
        float Uniform()
        {
            state += 0x9E3779B97F4A7C15UL;
            var z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            // The top 24 bits are scaled by 2^-24, giving a value in [0, 1).
            return (float)((z ^ (z >> 31)) >> 40) * (1f / (1 << 24));
        }
        float[] Quantize(float[] samples)
        {
            var output = new float[samples.Length];
            for (var i = 0; i < output.Length; i++)
            {
                // The difference of two uniforms gives triangular noise in (−1, 1) LSB, added at
                // 16-bit scale.
                var index = MathF.Round(samples[i] * 32768f + Uniform() - Uniform(),
                    MidpointRounding.AwayFromZero);
                // Clamped to the 16-bit range, so 1.0 becomes 32767/32768.
                output[i] = Math.Min(32767f, Math.Max(-32768f, index)) / 32768f;
            }
            return output;
        }
        return new AudioData(Quantize(audio.Left), Quantize(audio.Right));
    }

    /// <summary>Запись файла в заданном формате через IO.AudioIO.Write.</summary>
    public static void Write(AudioData audio, double sampleRate, string path, ExportFormat format)
        => WaveStudio.Core.IO.AudioIO.Write(audio, sampleRate, path, format);
}
