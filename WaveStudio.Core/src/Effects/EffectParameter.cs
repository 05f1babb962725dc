namespace WaveStudio.Core.Effects;

/// <summary>
/// One adjustable value of a preset effect: its range, default, unit and how a slider maps onto
/// it (linear, or logarithmic for frequencies and resonance).
/// </summary>
public sealed class EffectParameter(string key, string title, double min, double max, double defaultValue,
    string unit = "", bool log = false, bool isSwitch = false)
{
    public string Key { get; } = key;
    public string Title { get; } = title;
    public double Min { get; } = min;
    public double Max { get; } = max;
    public double DefaultValue { get; } = defaultValue;
    public string Unit { get; } = unit;
    public bool Log { get; } = log && min > 0;
    /// <summary>An on/off switch rather than a slider.</summary>
    public bool Toggle { get; } = isSwitch;

    /// <summary>The value kept inside the range; absent or not finite gives the default.</summary>
    public double Clamped(double? value)
        => value is { } v && double.IsFinite(v) ? Math.Clamp(v, Min, Max) : DefaultValue;

    /// <summary>The value at a slider position from 0 to 1.</summary>
    public double ValueAt(double position)
    {
        var p = Math.Clamp(double.IsFinite(position) ? position : 0, 0, 1);
        return Log ? Min * Math.Pow(Max / Min, p) : Min + p * (Max - Min);
    }

    /// <summary>A value with its unit, as a caption shows it: whole above 10, up to two decimals below.</summary>
    public string Display(double value)
    {
        var number = Num.Rounded(value * (Math.Abs(value) < 10 ? 100 : 1)) / (Math.Abs(value) < 10 ? 100 : 1);
        var text = number.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        return Unit.Length == 0 ? text : text + " " + Unit;
    }

    /// <summary>The slider position from 0 to 1 of a value.</summary>
    public double Position(double value)
    {
        var v = Clamped(value);
        if (Max <= Min) return 0;
        return Log ? Math.Log(v / Min) / Math.Log(Max / Min) : (v - Min) / (Max - Min);
    }
}
