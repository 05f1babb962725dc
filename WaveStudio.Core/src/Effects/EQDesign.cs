using System.Collections.Immutable;
using System.Runtime.InteropServices;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Effects;

/// <summary>
/// База, из которой эквалайзеры собирают биквады при каждом
/// выполнении.
/// </summary>
public static class EQDesign
{
    /// <summary>
    /// Добротность полос графического эквалайзера.
    /// </summary>
    public const double GraphicQ = 1.41;

    /// <summary>Фиксированная база параметрического эквалайзера: ФВЧ, полка, 4 пика, полка, ФНЧ.</summary>
    public static readonly ImmutableArray<EQBandSpec> ParametricBands = ImmutableCollectionsMarshal.AsImmutableArray<EQBandSpec>([
        new("hp", Loc.L("ФВЧ"), EQBandKind.HighPass, 40, 0.707, false),
        new("ls", Loc.L("НЧ-полка"), EQBandKind.LowShelf, 100, 0.707, true),
        new("p1", Loc.L("Полоса 1"), EQBandKind.Peak, 250, 1.0, true),
        new("p2", Loc.L("Полоса 2"), EQBandKind.Peak, 1000, 1.0, true),
        new("p3", Loc.L("Полоса 3"), EQBandKind.Peak, 3000, 1.0, true),
        new("p4", Loc.L("Полоса 4"), EQBandKind.Peak, 8000, 1.0, true),
        new("hs", Loc.L("ВЧ-полка"), EQBandKind.HighShelf, 10000, 0.707, true),
        new("lp", Loc.L("ФНЧ"), EQBandKind.LowPass, 18000, 0.707, false),
    ]);

    /// <summary>Частоты стандартного графического эквалайзера (10 полос).</summary>
    public static readonly ImmutableArray<double> GraphicFrequencies =
        ImmutableCollectionsMarshal.AsImmutableArray([31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000]);

    /// <summary>Подписи полос графического эквалайзера для интерфейса.</summary>
    public static readonly ImmutableArray<string> GraphicLabels =
        ImmutableCollectionsMarshal.AsImmutableArray([Loc.L("31,5 Гц"), Loc.L("63 Гц"), Loc.L("125 Гц"), Loc.L("250 Гц"), Loc.L("500 Гц"), Loc.L("1 кГц"), Loc.L("2 кГц"), Loc.L("4 кГц"), Loc.L("8 кГц"), Loc.L("16 кГц")]);

    /// <summary>Каскад биквадов эквалайзера: выключенные и нулевые полосы не создаются.</summary>
    public static Biquad[] Sections(EffectPreset preset, IReadOnlyDictionary<string, double>? parameters)
    {
        var sections = new List<Biquad>();
        switch (preset)
        {
            case EffectPreset.ParametricEQ:
                foreach (var band in ParametricBands)
                {
                    // The switch is stored as a double; anything below 0.5, including an absent
                    // key with default 0 for the pass bands, counts as off.
                    if (preset.Value(band.Key("on"), parameters) < 0.5) continue; // выключенная полоса не создаётся
                    double gain = band.Kind.HasGain() ? preset.Value(band.Key("g"), parameters) : 0;
                    // A peak or shelf at about 0 dB is flat, so it is skipped; pass bands keep
                    // gain 0 and are never skipped here.
                    if (band.Kind.HasGain() && Math.Abs(gain) < 1e-6) continue;
                    // Band order in ParametricBands sets the cascade order; every section is
                    // designed at a fixed 48 kHz.
                    sections.Add(Biquad.Design(
                        kind: band.Kind,
                        frequency: preset.Value(band.Key("f"), parameters),
                        gainDB: gain,
                        q: preset.Value(band.Key("q"), parameters),
                        sampleRate: AudioData.SampleRate));
                }
                break;
            // Band i is stored under key "g{i}", matching GraphicFrequencies[i] and
            // GraphicLabels[i]; the three arrays must keep the same length and order.
            case EffectPreset.GraphicEQ:
                // 10 полос-пиков по фиксированным частотам; каждая — пик с Q = GraphicQ
                for (int i = 0; i < GraphicFrequencies.Length; i++)
                {
                    double gain = preset.Value($"g{i}", parameters);
                    // With every gain at 0, the cascade is empty and the shown response is flat.
                    if (Math.Abs(gain) < 1e-6) continue; // нулевая полоса не создаётся
                    sections.Add(Biquad.Design(
                        kind: EQBandKind.Peak,
                        frequency: GraphicFrequencies[i],
                        gainDB: gain,
                        q: GraphicQ,
                        sampleRate: AudioData.SampleRate));
                }
                break;
        }
        // Presets other than the two equalizers reach here with no sections, so the result is an
        // empty array rather than null.
        return sections.ToArray();
    }
}

/// <summary>АЧХ эквалайзера в dB на сетке частот
/// из того же каскада, что при применении; прочие эффекты — нули.</summary>
public static class EQResponse
{
    public static double[] MagnitudeDB(EffectPreset preset, IReadOnlyDictionary<string, double>? parameters,
        IReadOnlyList<double> frequencies)
    {
        // Uses the same cascade the equalizer applies, so the curve and the sound match as long as
        // both use 48 kHz.
        var sections = EQDesign.Sections(preset, parameters); // тот же каскад, что в применении
        var magnitudes = new double[frequencies.Count];
        for (int i = 0; i < magnitudes.Length; i++)
        {
            // Cascaded sections multiply in linear gain, so their dB responses add; with no
            // sections every point is 0 dB.
            double sum = 0;
            foreach (var section in sections)
                sum += section.MagnitudeDB(frequencies[i], AudioData.SampleRate);
            magnitudes[i] = sum;
        }
        return magnitudes;
    }

    /// <summary>Логарифмическая сетка 20 Hz … 20 kHz из count точек (не меньше двух).</summary>
    public static double[] LogFrequencies(int count)
    {
        // At least two points so the divisor n - 1 is never zero.
        int n = Math.Max(2, count);
        var f = new double[n];
        for (int i = 0; i < n; i++)
            f[i] = 20 * Math.Pow(1000.0, i / (double)(n - 1));
        return f;
    }
}
