using WaveStudio.Core.Model;

namespace WaveStudio.Core.Export;

/// <summary>Итог одного замера громкости для панели проекта.</summary>
public sealed record LoudnessMeasurement
{
    public LoudnessMeasurement(AudioData audio)
    {
        Lufs = Loudness.Integrated(audio);
        TruePeak = Loudness.TruePeak(audio);
        var peak = audio.Peak;
        // Zero or a negative peak gives −∞ instead of the log of a non-positive number. A peak of
        // 0.5 gives about −6.02 dB.
        SamplePeak = peak > 0 ? 20 * Math.Log10(peak) : double.NegativeInfinity;
    }

    /// <summary>Интегральная громкость, LUFS.</summary>
    public double? Lufs { get; init; }

    /// <summary>True Peak, dB.</summary>
    public double TruePeak { get; init; }

    /// <summary>Семпловый пик, dB; −∞ — тишина.</summary>
    public double SamplePeak { get; init; }

    /// <summary>Строка для панели: <see cref="Loudness.Label"/> по громкости и True Peak.</summary>
    public string Label => Loudness.Label(Lufs, TruePeak);
}
