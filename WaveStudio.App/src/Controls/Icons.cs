/*
 * Defines a set of small vector icons and the control that draws them. Each icon name maps to path
 * strings drawn in a 16-unit square. Icons.Get parses an entry into an IconShape the first time
 * that name is asked for and reuses it on later calls. IconView looks up its Icon name on every
 * render, scales the shape to fit its bounds, and paints the fill, then the outline, then any
 * cutout, all in one transform.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WaveStudio.App.Theme;

namespace WaveStudio.App.Controls;

public static class Icons
{
    /// <summary>
    /// Parsed shapes keyed by icon name, filled on first request in Get. Names missing from paths
    /// are never stored here, so each lookup of an unknown name checks both dictionaries again.
    /// </summary>
    private static readonly Dictionary<string, IconShape> cache = new();
    /// <summary>
    /// Tuple order is (Stroke, Fill, StrokeWidth, Cutout): the first string is drawn as outline by
    /// the view and the second as solid fill. Entries whose only geometry is solid pass 0 as
    /// width since no pen uses it. A leading "F0" in path data selects even-odd filling, so an
    /// inner subpath punches a hole, as in stop.circle.fill.
    /// </summary>
    private static readonly Dictionary<string, (string? Stroke, string? Fill, double StrokeWidth, string? Cutout)> paths = new()
    {
        ["waveform"] = ("M1.5 6.5V9.5 M4 4V12 M6.5 1.5V14.5 M9 3.5V12.5 M11.5 5.5V10.5 M14 7V9", null, 1.6, null),
        ["waveform.path"] = ("M0.8 8C2.2 8 2.4 3 3.8 3S5.4 13 6.8 13S8.4 5 9.8 5S11.4 11 12.8 11S14.2 8 15.2 8", null, 1.2, null),
        ["sidebar.left"] = ("M3 2.5H13A1.5 1.5 0 0 1 14.5 4V12A1.5 1.5 0 0 1 13 13.5H3A1.5 1.5 0 0 1 1.5 12V4A1.5 1.5 0 0 1 3 2.5Z M6 2.5V13.5", "M2 4.2A1.2 1.2 0 0 1 3.2 3H5.6V13H3.2A1.2 1.2 0 0 1 2 11.8Z", 1.3, null),
        ["sidebar.right"] = ("M3 2.5H13A1.5 1.5 0 0 1 14.5 4V12A1.5 1.5 0 0 1 13 13.5H3A1.5 1.5 0 0 1 1.5 12V4A1.5 1.5 0 0 1 3 2.5Z M10 2.5V13.5", "M10.4 3H12.8A1.2 1.2 0 0 1 14 4.2V11.8A1.2 1.2 0 0 1 12.8 13H10.4Z", 1.3, null),
        ["folder"] = ("M1.5 4.3A1 1 0 0 1 2.5 3.3H6L7.5 4.8H13.5A1 1 0 0 1 14.5 5.8V12.5A1 1 0 0 1 13.5 13.5H2.5A1 1 0 0 1 1.5 12.5Z M1.5 6.8H14.5", null, 1.3, null),
        ["square.and.arrow.down"] = ("M5 6.5H3.5A1 1 0 0 0 2.5 7.5V13.5A1 1 0 0 0 3.5 14.5H12.5A1 1 0 0 0 13.5 13.5V7.5A1 1 0 0 0 12.5 6.5H11 M8 1.5V10 M5.2 7.3L8 10.1L10.8 7.3", null, 1.3, null),
        ["square.and.arrow.up"] = ("M5 6.5H3.5A1 1 0 0 0 2.5 7.5V13.5A1 1 0 0 0 3.5 14.5H12.5A1 1 0 0 0 13.5 13.5V7.5A1 1 0 0 0 12.5 6.5H11 M8 10.5V1.8 M5.2 4.6L8 1.8L10.8 4.6", null, 1.3, null),
        ["backward.end.fill"] = (null, "M2.8 3H4.6V13H2.8Z M13.4 3.3V12.7C13.4 13.1 13 13.3 12.7 13.1L5.7 8.4C5.4 8.2 5.4 7.8 5.7 7.6L12.7 2.9C13 2.7 13.4 2.9 13.4 3.3Z", 0, null),
        ["stop.fill"] = (null, "M4.2 3.2H11.8A1 1 0 0 1 12.8 4.2V11.8A1 1 0 0 1 11.8 12.8H4.2A1 1 0 0 1 3.2 11.8V4.2A1 1 0 0 1 4.2 3.2Z", 0, null),
        ["play.fill"] = (null, "M4.3 2.6C4.3 2.1 4.8 1.8 5.2 2.1L13.3 7.4C13.7 7.7 13.7 8.3 13.3 8.6L5.2 13.9C4.8 14.2 4.3 13.9 4.3 13.4Z", 0, null),
        ["pause.fill"] = (null, "M3.6 2.5H6.4V13.5H3.6Z M9.6 2.5H12.4V13.5H9.6Z", 0, null),
        ["record.circle"] = ("M1.9 8A6.1 6.1 0 1 0 14.1 8A6.1 6.1 0 1 0 1.9 8Z", "M4.9 8A3.1 3.1 0 1 0 11.1 8A3.1 3.1 0 1 0 4.9 8Z", 1.3, null),
        ["stop.circle.fill"] = (null, "F0 M1.4 8A6.6 6.6 0 1 0 14.6 8A6.6 6.6 0 1 0 1.4 8Z M5.6 5.6H10.4V10.4H5.6Z", 0, null),
        ["repeat"] = ("M2.5 7.5V6.3A2 2 0 0 1 4.5 4.3H13 M10.8 2.1L13 4.3L10.8 6.5 M13.5 8.5V9.7A2 2 0 0 1 11.5 11.7H3 M5.2 13.9L3 11.7L5.2 9.5", null, 1.3, null),
        ["arrow.uturn.backward"] = ("M5.3 2.8L2.3 5.8L5.3 8.8 M2.5 5.8H10A3.6 3.6 0 0 1 10 13H6", null, 1.4, null),
        ["arrow.uturn.forward"] = ("M10.7 2.8L13.7 5.8L10.7 8.8 M13.5 5.8H6A3.6 3.6 0 0 0 6 13H10", null, 1.4, null),
        ["scissors"] = ("M2.2 12.3A2 2 0 1 0 6.2 12.3A2 2 0 1 0 2.2 12.3Z M9.8 12.3A2 2 0 1 0 13.8 12.3A2 2 0 1 0 9.8 12.3Z M5.4 10.7L11.8 1.8 M10.6 10.7L4.2 1.8", null, 1.3, null),
        ["rectangle.split.2x1"] = ("M2.5 3H13.5A1 1 0 0 1 14.5 4V12A1 1 0 0 1 13.5 13H2.5A1 1 0 0 1 1.5 12V4A1 1 0 0 1 2.5 3Z M8 3V13", null, 1.3, null),
        ["crop"] = ("M4.3 1.2V11.7H14.8 M1.2 4.3H11.7V14.8", null, 1.4, null),
        ["square.on.square"] = ("M6.5 5.5H13A1 1 0 0 1 14 6.5V13A1 1 0 0 1 13 14H6.5A1 1 0 0 1 5.5 13V6.5A1 1 0 0 1 6.5 5.5Z M10.5 5.5V3A1 1 0 0 0 9.5 2H3A1 1 0 0 0 2 3V9.5A1 1 0 0 0 3 10.5H5.5", null, 1.3, null),
        ["doc.on.clipboard"] = ("M5.5 2.5H4A1 1 0 0 0 3 3.5V13.5A1 1 0 0 0 4 14.5H12A1 1 0 0 0 13 13.5V3.5A1 1 0 0 0 12 2.5H10.5 M6.3 1.5H9.7A0.8 0.8 0 0 1 10.5 2.3V3.2A0.8 0.8 0 0 1 9.7 4H6.3A0.8 0.8 0 0 1 5.5 3.2V2.3A0.8 0.8 0 0 1 6.3 1.5Z M5.5 7H10.5 M5.5 9.5H10.5 M5.5 12H8.5", null, 1.2, null),
        ["bookmark"] = ("M4.5 1.8H11.5A0.7 0.7 0 0 1 12.2 2.5V14.2L8 11L3.8 14.2V2.5A0.7 0.7 0 0 1 4.5 1.8Z", null, 1.3, null),
        ["bookmark.fill"] = (null, "M4.5 1.5H11.5A1 1 0 0 1 12.5 2.5V14.6L8 11.2L3.5 14.6V2.5A1 1 0 0 1 4.5 1.5Z", 0, null),
        ["bookmark.square.fill"] = (null, "F0 M3 1.5H13A1.5 1.5 0 0 1 14.5 3V13A1.5 1.5 0 0 1 13 14.5H3A1.5 1.5 0 0 1 1.5 13V3A1.5 1.5 0 0 1 3 1.5Z M5.8 4H10.2V11.3L8 9.8L5.8 11.3Z", 0, null),
        ["selection.pin.in.out"] = ("M2.5 2.3V13.7 M13.5 2.3V13.7 M4.8 4.5H6.3 M7.8 4.5H9.3 M10.8 4.5H11.3 M4.8 11.5H6.3 M7.8 11.5H9.3 M10.8 11.5H11.3 M5 8H11 M6.6 6.4L5 8L6.6 9.6 M9.4 6.4L11 8L9.4 9.6", null, 1.2, null),
        ["arrow.up.left.and.arrow.down.right"] = ("M2 6.3V2H6.3 M2.2 2.2L6.8 6.8 M14 9.7V14H9.7 M13.8 13.8L9.2 9.2", null, 1.4, null),
        ["arrow.down.right.and.arrow.up.left"] = ("M6.8 2.5V6.8H2.5 M6.6 6.6L1.8 1.8 M9.2 13.5V9.2H13.5 M9.4 9.4L14.2 14.2", null, 1.4, null),
        ["point.topleft.down.to.point.bottomright.curvepath"] = ("M3.2 4.8C3.2 12.5 12.8 3.5 12.8 11.2", "M1.4 3.2A1.8 1.8 0 1 0 5 3.2A1.8 1.8 0 1 0 1.4 3.2Z M11 12.8A1.8 1.8 0 1 0 14.6 12.8A1.8 1.8 0 1 0 11 12.8Z", 1.3, null),
        ["chart.xyaxis.line"] = ("M2 1.5V14.5H14.5 M4.3 11.2L7 7.2L9.6 9.3L13.6 3.6", null, 1.3, null),
        ["point.3.connected.trianglepath.dotted"] = ("M2.8 11.2L8 4.3L13.2 10.2", "M1.1 11.2A1.7 1.7 0 1 0 4.5 11.2A1.7 1.7 0 1 0 1.1 11.2Z M6.3 4.3A1.7 1.7 0 1 0 9.7 4.3A1.7 1.7 0 1 0 6.3 4.3Z M11.5 10.2A1.7 1.7 0 1 0 14.9 10.2A1.7 1.7 0 1 0 11.5 10.2Z", 1.3, null),
        ["minus.magnifyingglass"] = ("M2 6.7A4.7 4.7 0 1 0 11.4 6.7A4.7 4.7 0 1 0 2 6.7Z M10.2 10.2L14.5 14.5 M4.6 6.7H8.8", null, 1.4, null),
        ["plus.magnifyingglass"] = ("M2 6.7A4.7 4.7 0 1 0 11.4 6.7A4.7 4.7 0 1 0 2 6.7Z M10.2 10.2L14.5 14.5 M4.6 6.7H8.8 M6.7 4.6V8.8", null, 1.4, null),
        ["rectangle.and.arrow.up.right.and.arrow.down.left"] = ("M1.5 5.5V3.5A1 1 0 0 1 2.5 2.5H4.5 M11.5 2.5H13.5A1 1 0 0 1 14.5 3.5V5.5 M14.5 10.5V12.5A1 1 0 0 1 13.5 13.5H11.5 M4.5 13.5H2.5A1 1 0 0 1 1.5 12.5V10.5 M4.8 8H11.2 M6.6 6.2L4.8 8L6.6 9.8 M9.4 6.2L11.2 8L9.4 9.8", null, 1.3, null),
        ["arrow.left.and.right.righttriangle.left.righttriangle.right"] = ("M1.5 2.5V13.5 M14.5 2.5V13.5", "M3.2 8L6.4 5.2V10.8Z M12.8 8L9.6 5.2V10.8Z M6 7.3H10V8.7H6Z", 1.4, null),
        ["metronome"] = ("M6.4 1.5H9.6L12.8 14.5H3.2Z M8 11L11.8 3.2 M4.2 10.6H11.8", null, 1.3, null),
        ["speaker.slash.fill"] = ("M2 2L14 14", "M1.8 5.8H4.4L8.1 2.6C8.4 2.4 8.8 2.6 8.8 2.9V13.1C8.8 13.4 8.4 13.6 8.1 13.4L4.4 10.2H1.8A0.6 0.6 0 0 1 1.2 9.6V6.4A0.6 0.6 0 0 1 1.8 5.8Z", 1.5, null),
        ["speaker.slash"] = ("M1.8 5.8H4.4L8.4 2.4V13.6L4.4 10.2H1.8V5.8Z M2 2L14 14", null, 1.3, null),
        ["speaker.wave.2"] = ("M1.8 5.8H4.4L8.4 2.4V13.6L4.4 10.2H1.8V5.8Z M10.7 5.6A3.4 3.4 0 0 1 10.7 10.4 M12.6 3.6A6.2 6.2 0 0 1 12.6 12.4", null, 1.3, null),
        ["speaker.wave.1"] = ("M2.8 5.8H5.4L9.4 2.4V13.6L5.4 10.2H2.8V5.8Z M11.7 5.6A3.4 3.4 0 0 1 11.7 10.4", null, 1.3, null),
        ["headphones"] = ("M2.6 10.5V8.2A5.4 5.4 0 0 1 13.4 8.2V10.5", "M1.6 9.6H4.6V14.2H2.6A1 1 0 0 1 1.6 13.2Z M11.4 9.6H14.4V13.2A1 1 0 0 1 13.4 14.2H11.4Z", 1.4, null),
        ["ellipsis"] = (null, "M1.9 8A1.3 1.3 0 1 0 4.5 8A1.3 1.3 0 1 0 1.9 8Z M6.7 8A1.3 1.3 0 1 0 9.3 8A1.3 1.3 0 1 0 6.7 8Z M11.5 8A1.3 1.3 0 1 0 14.1 8A1.3 1.3 0 1 0 11.5 8Z", 0, null),
        ["line.3.horizontal"] = ("M2 4.2H14 M2 8H14 M2 11.8H14", null, 1.6, null),
        ["plus"] = ("M8 2.5V13.5 M2.5 8H13.5", null, 1.5, null),
        ["xmark"] = ("M3.6 3.6L12.4 12.4 M12.4 3.6L3.6 12.4", null, 1.5, null),
        ["checkmark"] = ("M2.6 8.6L6.1 12L13.4 4.2", null, 1.6, null),
        ["chevron.up"] = ("M3.5 10.2L8 5.7L12.5 10.2", null, 1.5, null),
        ["chevron.down"] = ("M3.5 5.8L8 10.3L12.5 5.8", null, 1.5, null),
        ["slider.vertical.3"] = ("M3.5 1.8V14.2 M8 1.8V14.2 M12.5 1.8V14.2", "M1.8 4.2H5.2V6.6H1.8Z M6.3 9.4H9.7V11.8H6.3Z M10.8 6.4H14.2V8.8H10.8Z", 1.2, null),
        ["slider.horizontal.3"] = ("M1.8 3.5H14.2 M1.8 8H14.2 M1.8 12.5H14.2", "M9.4 1.8V5.2H11.8V1.8Z M4.2 6.3V9.7H6.6V6.3Z M7.2 10.8V14.2H9.6V10.8Z", 1.2, null),
        ["rectangle.dashed"] = ("M1.8 5V3.6A0.8 0.8 0 0 1 2.6 2.8H4 M6.3 2.8H9.7 M12 2.8H13.4A0.8 0.8 0 0 1 14.2 3.6V5 M14.2 7.2V8.8 M14.2 11V12.4A0.8 0.8 0 0 1 13.4 13.2H12 M9.7 13.2H6.3 M4 13.2H2.6A0.8 0.8 0 0 1 1.8 12.4V11 M1.8 8.8V7.2", null, 1.3, null),
        ["paintbrush.pointed"] = ("M14 2L8.2 8.4", "M7.6 8.2C6 7.6 4.3 8.7 4.1 10.6C3.9 12 3 12.9 1.6 13.6C3.6 14.5 6.7 14.2 7.9 12.5C8.8 11.3 8.8 9.4 7.6 8.2Z", 1.8, null),
        ["lasso"] = ("M8 2.2C11.6 2.2 14.5 4 14.5 6.3S11.6 10.4 8 10.4S1.5 8.6 1.5 6.3S4.4 2.2 8 2.2Z M4.6 9.6C3.4 10.8 3.8 12.6 5.4 12.9C6.4 13.1 6.9 13.9 6.4 14.8", null, 1.3, null),
        ["clock.arrow.circlepath"] = ("M2.9 9.2A5.3 5.3 0 1 0 4.1 4.3 M1.8 2.4V5.1H4.5 M8 5V8.4L10.3 9.8", null, 1.3, null),
        ["checkmark.circle.fill"] = (null, "M1.5 8A6.5 6.5 0 1 0 14.5 8A6.5 6.5 0 1 0 1.5 8Z", 1.6, "M5 8.2L7.1 10.3L11.1 6"),
        ["circle"] = ("M2 8A6 6 0 1 0 14 8A6 6 0 1 0 2 8Z", null, 1.2, null),
        ["mic"] = ("M5.6 3.7A2.4 2.4 0 0 1 10.4 3.7V8A2.4 2.4 0 0 1 5.6 8Z M3 7.6A5 5 0 0 0 13 7.6 M8 12.6V15", null, 1.3, null),
        ["trash"] = ("M2.2 3.8H13.8 M6 3.8V2.4A0.7 0.7 0 0 1 6.7 1.7H9.3A0.7 0.7 0 0 1 10 2.4V3.8 M3.6 3.8L4.4 13.6A1 1 0 0 0 5.4 14.5H10.6A1 1 0 0 0 11.6 13.6L12.4 3.8 M6.6 6.4V11.8 M9.4 6.4V11.8", null, 1.2, null),
        ["power"] = ("M8 1.6V7.6 M4.6 3.6A5.6 5.6 0 1 0 11.4 3.6", null, 1.5, null),
        ["star"] = ("M8 1.7L9.9 5.6L14.2 6.2L11.1 9.2L11.8 13.5L8 11.5L4.2 13.5L4.9 9.2L1.8 6.2L6.1 5.6Z", null, 1.2, null),
    };

    public static IconShape? Get(string? name)
    {
        // A null Icon property reaches here from IconView.Render, which then draws nothing.
        if (name == null)
            return null;
        if (cache.TryGetValue(name, out var existing))
            return existing;
        // An unknown name returns null rather than throwing, so a misspelled Icon simply renders
        // blank.
        if (!paths.TryGetValue(name, out var d))
            return null;

        // Each of the three optional strings is parsed on its own, so an entry may have any mix of
        // outline, fill and cutout. For example, checkmark.circle.fill has no outline: its disc is
        // fill and its check mark is the cutout. Its 1.6 width is kept because the cutout pen
        // reads StrokeWidth.
        var shape = new IconShape(
            d.Stroke == null ? null : Geometry.Parse(d.Stroke),
            d.Fill == null ? null : Geometry.Parse(d.Fill),
            d.StrokeWidth,
            d.Cutout == null ? null : Geometry.Parse(d.Cutout));
        // Store the shape before returning it, so later renders of the same name skip
        // Geometry.Parse.
        cache[name] = shape;
        return shape;
    }

    /// <summary>
    /// Lists every defined name from the path table, whether or not it has been parsed yet.
    /// </summary>
    public static IEnumerable<string> Names => paths.Keys;
}

/// <summary>
/// Renders an icon name as a tinted line glyph. Foreground is the primary paint; Cutout tints interior details.
/// </summary>
public class IconView : Control
{
    /// <summary>
    /// Name looked up in Icons on each render; null or unknown names draw nothing.
    /// </summary>
    public static readonly StyledProperty<string?> IconProperty =
        AvaloniaProperty.Register<IconView, string?>(nameof(Icon));

    /// <summary>
    /// Reuses TextBlock's registered Foreground property rather than declaring a new one. Styles
    /// and setters that target that property therefore also reach this control.
    /// </summary>
    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        TextBlock.ForegroundProperty.AddOwner<IconView>();

    /// <summary>
    /// Colour for the cutout pen. When it is null, Render falls back to Paint.Background, so the
    /// detail reads as a hole in the filled shape.
    /// </summary>
    public static readonly StyledProperty<IBrush?> CutoutProperty =
        AvaloniaProperty.Register<IconView, IBrush?>(nameof(Cutout));

    /// <summary>
    /// Multiplier on the outline pen width only. Fill and cutout are unaffected. With the default
    /// 1.0 the table's width is used as is; 1.5 turns a 1.3 outline into 1.95 icon units.
    /// </summary>
    public static readonly StyledProperty<double> WeightProperty =
        AvaloniaProperty.Register<IconView, double>(nameof(Weight), 1.0);

    static IconView()
    {
        // Changing any of these four properties invalidates the visual, so Render runs again with
        // the new values.
        AffectsRender<IconView>(IconProperty, ForegroundProperty, CutoutProperty, WeightProperty);
        // Icons are decorative, so pointer input passes through to the control underneath, such as
        // a button hosting the glyph.
        IsHitTestVisibleProperty.OverrideDefaultValue<IconView>(false);
    }

    public IconView()
    {
        // A default of 16 by 16 matches the path coordinate space, giving a scale of exactly 1.
        Width = 16;
        Height = 16;
    }

    public string? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public IBrush? Cutout { get => GetValue(CutoutProperty); set => SetValue(CutoutProperty, value); }
    public double Weight { get => GetValue(WeightProperty); set => SetValue(WeightProperty, value); }

    public override void Render(DrawingContext context)
    {
        // Resolved on every render through the cache in Icons, so changing Icon needs nothing
        // beyond the invalidation set up in the static constructor.
        var shape = Icons.Get(Icon);
        if (shape == null)
            return;

        // Uses the shorter side so the square icon fits without stretching. A zero or negative
        // size would produce a degenerate transform, so drawing stops.
        double size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 0)
            return;

        // Paths are authored in a 16-unit box. A 24 by 20 bounds gives size 20 and scale 1.25.
        double scale = size / 16.0;
        var primary = Foreground ?? Brushes.White;

        // The scale is applied first and the translation after it, so the centring offset is in
        // device pixels. For 24 by 20 the offset is (2, 0), centring the 20-pixel square
        // horizontally. Pen widths scale too, so a 1.3 outline draws 1.625 pixels wide at this
        // size.
        using (context.PushTransform(
            Matrix.CreateScale(scale, scale)
            * Matrix.CreateTranslation((Bounds.Width - size) / 2, (Bounds.Height - size) / 2)))
        {
            // Fill goes first so the outline, drawn next, sits on top of any solid parts.
            if (shape.Fill != null)
                context.DrawGeometry(primary, null, shape.Fill);
            // Round caps and joins let open segments such as the waveform bars end in rounded
            // tips.
            if (shape.Stroke != null)
                context.DrawGeometry(
                    null,
                    new Pen(primary, shape.StrokeWidth * Weight, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
                    shape.Stroke);
            // The cutout is drawn last, over the fill, using the table's width without Weight.
            // This keeps the detail's thickness fixed while the outline weight changes.
            if (shape.Cutout != null)
                context.DrawGeometry(
                    null,
                    new Pen(Cutout ?? Paint.Background, shape.StrokeWidth, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
                    shape.Cutout);
        }
    }
}
