using System.Globalization;
using Avalonia.Media;

namespace WaveStudio.App.Controls;

/// <summary>Laid-out text for controls that draw their own labels.</summary>
public static class Text
{
    /// <summary>
    /// One label in the default font, or the studio's monospace font when <paramref name="mono"/>
    /// is set, so figures line up.
    /// </summary>
    public static FormattedText Format(string text, double size, IBrush brush, bool mono = false,
        FontWeight weight = FontWeight.Normal) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(mono ? Theme.Paint.Mono : FontFamily.Default, weight: weight), size, brush);
}
