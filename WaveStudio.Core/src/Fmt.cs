using System.Globalization;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;

namespace WaveStudio.Core;

/// <summary>Numbers written for people, in the invariant culture.</summary>
public static class Fmt
{
    /// <summary>Fixed decimals.</summary>
    public static string F(double value, int decimals) => value.ToString("F" + decimals, CultureInfo.InvariantCulture);

    /// <summary>Fixed decimals with a true minus sign, and a plus sign when <paramref name="signed"/>.</summary>
    public static string Minus(double value, int decimals, bool signed)
    {
        var text = F(Math.Abs(value), decimals);
        return value < 0 && F(value, decimals) != F(0, decimals) ? "−" + text : signed && value > 0 ? "+" + text : text;
    }

    /// <summary>Fixed decimals, always signed.</summary>
    public static string Signed(double value, int decimals) => Minus(value, decimals, true);
}

/// <summary>Short texts shared by panels and exports.</summary>
public static class Texts
{
    /// <summary>A position or length as a clock, mm:ss.mmm.</summary>
    public static string TimeLabel(double seconds) => TimeFormatter.Format(seconds, TimeFormat.Clock);

    /// <summary>The undo name of an edit.</summary>
    public static string EditName(EditAction action) => action.Title();
}
