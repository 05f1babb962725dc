using System.Globalization;
using WaveStudio.App.Controls;
using WaveStudio.Core;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;

namespace WaveStudio.App.Logic;

/// <summary>The short texts of the panels: numbers, readings and captions.</summary>
public static class PanelText
{
    /// <summary>Up to two decimals, without trailing zeros: 1.25, 1.5, 2.</summary>
    public static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Fixed decimals.</summary>
    public static string F(double value, int digits) => Fmt.F(value, digits);

    /// <summary>Always signed, with a true minus, up to two decimals: +3, −2.5, 0.</summary>
    public static string Signed(double value)
    {
        var text = F(Math.Abs(value));
        return text == "0" ? text : (value < 0 ? "−" : "+") + text;
    }

    /// <summary>Always signed, with a true minus, fixed decimals.</summary>
    public static string Signed(double value, int digits) => Fmt.Signed(value, digits);

    /// <summary>A fraction from 0 to 1 as a whole percent: 0.734 gives "73%".</summary>
    public static string Percent(double fraction) => Fmt.F(fraction * 100, 0) + "%";

    /// <summary>A panorama amount from −10 to 10: the side and one decimal, or the centre.</summary>
    public static string Panorama(double amount) =>
        Math.Abs(amount) < 0.05 ? Loc.L("Центр") : (amount < 0 ? "L " : "R ") + Fmt.F(Math.Abs(amount), 1);

    /// <summary>What the noise reduction needs next.</summary>
    public static string NoiseHint(bool hasProfile) => hasProfile
        ? Loc.L("Профиль шума снят. Выделите фрагмент и подавите шум.")
        : Loc.L("Выделите участок, где звучит только шум, и снимите профиль.");

    /// <summary>The range and default of an effect parameter, for its tooltip.</summary>
    public static string ParameterRange(EffectParameter parameter) =>
        Loc.L("От {0} до {1} {2}, по умолчанию {3}", F(parameter.Min), F(parameter.Max), parameter.Unit,
            F(parameter.DefaultValue));

    /// <summary>A typed number, read as <see cref="NumberField.Parse"/> reads it; null when it is not one.</summary>
    public static double? ParseField(string? text) => NumberField.Parse(text ?? "");

    /// <summary>How many of the rack's effects are switched on.</summary>
    public static string RackActive(Track track) =>
        Loc.L("Активно: {0} из {1}", track.Rack.Count(s => s.Enabled), track.Rack.Length);

    /// <summary>Whether the rack plays or is bypassed.</summary>
    public static string RackMode(Track track) =>
        track.RackBypassed ? Loc.L("Обход") : Loc.L("В реальном времени");

    /// <summary>The number shown beside a rack slot, counted from 1.</summary>
    public static string SlotNumber(int index) => (index + 1).ToString(CultureInfo.InvariantCulture);
}
