/*
 * Maps EQ parameters onto a plot whose x axis is logarithmic from 20 Hz to 20 kHz and whose y axis
 * spans ±18 dB, and turns pointer input back into parameter values. Nodes builds the draggable
 * points from a preset's current values, and Hit picks the one under the pointer. Origin records
 * that node's starting frequency, gain and Q. Drag then applies pointer offsets measured from that
 * origin, not from the last move, to produce a new value set.
 */
using System.Collections.Immutable;
using WaveStudio.Core.Dsp;
using WaveStudio.Core.Effects;

namespace WaveStudio.App.Logic;

public static class EqCurveGeometry
{
    public static readonly ImmutableArray<double> GridFrequencies = ImmutableArray.Create(
        20.0, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000);
    public static readonly ImmutableArray<double> GridGains = ImmutableArray.Create(
        -18.0, -12, -6, 0, 6, 12, 18);
    public const double Range = 18;
    public const double HitRadius = 16;

    /// <summary>
    /// 20 Hz lands at 0 and 20 kHz at width; for width 600, 2000 Hz gives log(100)/log(1000)*600 =
    /// 400.
    /// </summary>
    public static double X(double frequency, double width) => Math.Log(Math.Max(20, frequency) / 20.0) / Math.Log(1000) * width;
    /// <summary>
    /// Inverse of X, with x clamped to the plot so results stay within 20 Hz to 20 kHz.
    /// </summary>
    public static double Frequency(double x, double width) => 20 * Math.Pow(1000, Math.Min(1, Math.Max(0, x / Math.Max(1, width))));
    /// <summary>
    /// +18 dB maps to the top (0), 0 dB to height/2 and −18 dB to the bottom; gains beyond the
    /// range are pinned to the edge.
    /// </summary>
    public static double Y(double gain, double height) => (Range - Math.Min(Range, Math.Max(-Range, gain))) / (2 * Range) * height;
    public static string FrequencyLabel(double frequency) => frequency >= 1000 ? $"{(int)(frequency / 1000)}k" : $"{(int)frequency}";
    public static int SampleCount(double width) => Math.Max(64, (int)(width / 2));

    public static IReadOnlyList<EqNode> Nodes(EffectPreset preset, IReadOnlyDictionary<string, double> values)
    {
        double V(string key) => EffectPresetParameters.Value(preset, key, values);
        // Graphic bands are always enabled and only their gain key is set, so dragging them
        // changes gain alone.
        if (preset == EffectPreset.GraphicEQ)
        {
            var rows = new List<EqNode>();
            rows.AddRange(EQDesign.GraphicFrequencies.Select((f, i) => new EqNode($"g{i}", EQDesign.GraphicLabels[i], f,
                V($"g{i}"), true, null, $"g{i}", null, null)));
            return rows;
        }
        // Presets other than the two EQs yield no nodes.
        if (preset != EffectPreset.ParametricEQ) return Array.Empty<EqNode>();
        var parametric = new List<EqNode>();
        parametric.AddRange(EQDesign.ParametricBands.Select(band => new EqNode(band.Id, band.Title, V(band.Key("f")),
            EQBandKindInfo.HasGain(band.Kind) ? V(band.Key("g")) : 0, V(band.Key("on")) >= 0.5, band.Key("f"),
            EQBandKindInfo.HasGain(band.Kind) ? band.Key("g") : null, band.Key("q"), band.Key("on"))));
        return parametric;
    }
    public static double Distance(EqNode node, double x, double y, double width, double height)
        => Math.Sqrt(Math.Pow(X(node.Frequency, width) - x, 2) + Math.Pow(Y(node.Gain, height) - y, 2));
    public static EqNode? Hit(IReadOnlyList<EqNode> nodes, double x, double y, double width, double height)
    {
        EqNode? best = null;
        double bestDistance = double.PositiveInfinity;
        // The strict comparison keeps the earlier node when two are equally close.
        foreach (var node in nodes) { var d = Distance(node, x, y, width, height); if (d < bestDistance) { best = node; bestDistance = d; } }
        return bestDistance < HitRadius ? best : null;
    }
    public static EqDragOrigin Origin(EffectPreset preset, EqNode node, IReadOnlyDictionary<string, double> values)
        => new(node.Frequency, node.Gain, node.QKey is null ? 1 : EffectPresetParameters.Value(preset, node.QKey, values));
    public static ImmutableSortedDictionary<string, double> Drag(EffectPreset preset, IReadOnlyDictionary<string, double> values,
        EqNode node, EqDragOrigin origin, double dx, double dy, bool adjustQ, double width, double height)
    {
        var result = new Dictionary<string, double>(values);
        // Dragging a parametric band switches it on.
        if (node.OnKey is not null) result[node.OnKey] = 1;
        if (adjustQ && node.QKey is not null)
            result[node.QKey] = origin.Q * Math.Pow(2, -dy / 40);
        else
        {
            // The offset is applied in pixel space, so equal dx moves by equal frequency ratios.
            if (node.FrequencyKey is not null) result[node.FrequencyKey] = Frequency(X(origin.Frequency, width) + dx, width);
            // The full height spans 36 dB; with height 360, dy = −50 adds 5 dB, and the result is
            // rounded to 0.1 dB.
            if (node.GainKey is not null) result[node.GainKey] = Math.Round((origin.Gain - dy / Math.Max(1, height) * 2 * Range) * 10, MidpointRounding.AwayFromZero) / 10;
        }
        return EffectPresetParameters.Sanitized(preset, result);
    }
}
