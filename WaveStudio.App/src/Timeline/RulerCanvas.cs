/*
 * Draws a 52-pixel strip with a marker lane above a time-tick lane and turns pointer input on it
 * into controller actions. The constructor subscribes to the controller's property changes so that
 * a session or time-format change repaints the strip, and Detach removes that subscription.
 * SetScale supplies the time-to-pixel mapping used both to paint and to hit-test. A left press
 * above TimeTop jumps to the marker under the pointer, and a left press below it seeks through
 * RulerClick. Pointer moves report the x position and update the cursor and tooltip, and leaving
 * the control reports null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using WaveStudio.App.Controls;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Timeline;

/// <summary>
/// Time ruler and marker lane (52 px): markers on top, time ticks below.
/// </summary>
public sealed class RulerCanvas : Control
{
    const double MarkerTop = 1;
    /// <summary>
    /// Y boundary between the marker lane and the tick lane, which the pointer handlers also use to
    /// decide which lane was hit.
    /// </summary>
    const double TimeTop = 23;

    public RulerCanvas(StudioController controller)
    {
        this.controller = controller;
        Height = 52;
        ClipToBounds = true;
        controller.PropertyChanged += ControllerChanged;
    }

    public event Action? Pressed;
    public event Action<double?>? PointerX;

    public void SetScale(TimeScale newScale)
    {
        // Skips the repaint when the new scale equals the current one.
        if (newScale == scale) return;
        scale = newScale;
        InvalidateVisual();
    }

    public void Detach() => controller.PropertyChanged -= ControllerChanged;

    void ControllerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(StudioController.Session) or nameof(StudioController.TimeFormat)) InvalidateVisual();
    }

    // Marker lane pills in document coordinates, shared by hit-testing, painting and the tooltip.
    IEnumerable<(SessionMarker Marker, Rect Rect)> MarkerButtons()
    {
        // The rectangles are recomputed on every call from the current scale, so painting, clicks
        // and tooltips always agree on where each pill is.
        foreach (var marker in controller.Session.Markers)
        {
            var pillX = scale.X(marker.Start);
            // Each pill uses the space to the right edge but stays between 12 and 110 px: with
            // Width 900, a marker at x 850 gets 50 px, and one at x 895 still gets 12 px and is
            // clipped by ClipToBounds.
            var width = Math.Min(110, Math.Max(12, scale.Width - pillX));
            yield return (marker, new Rect(pillX, 5, width, 16));
        }
    }

    public override void Render(DrawingContext context)
    {
        var width = scale.Width;
        context.FillRectangle(WaveStudio.App.Theme.Paint.Background, new Rect(0, 0, width, TimeTop));
        foreach (var (marker, rect) in MarkerButtons())
        {
            // The clip keeps the glyph and the label inside their own pill, so they cannot spill
            // over a neighbouring marker.
            using var clip = context.PushClip(rect);
            var glyph = Icons.Get("bookmark.fill");
            using (context.PushTransform(Matrix.CreateScale(0.625, 0.625) * Matrix.CreateTranslation(rect.X, rect.Y + 2)))
                if (glyph?.Fill is not null) context.DrawGeometry(WaveStudio.App.Theme.Paint.Orange, null, glyph.Fill);
            var text = Text.Format(marker.Name, 9, WaveStudio.App.Theme.Paint.Orange);
            text.MaxLineCount = 1;
            // The label starts 13 px in, past the glyph, and Max(1) keeps the width positive when
            // a pill is only 12 px wide.
            text.MaxTextWidth = Math.Max(1, rect.Width - 13);
            text.Trimming = TextTrimming.CharacterEllipsis;
            context.DrawText(text, new Point(rect.X + 13, rect.Y + 7 - text.Height / 2));
        }
        var tickArea = new Rect(0, TimeTop, width, 29);
        context.FillRectangle(WaveStudio.App.Theme.Paint.Panel, tickArea);
        var (majors, minors) = TimelineMath.RulerTicks(scale.Duration, width, controller.TimeFormat, controller.Session.Grid);
        foreach (var minor in minors)
        {
            // Rounding and then adding 0.5 puts each 1-pixel line on a pixel centre, so the tick
            // is drawn crisp rather than smeared across two columns.
            var minorX = Math.Round(minor) + 0.5;
            context.DrawLine(minorPen, new Point(minorX, 49), new Point(minorX, tickArea.Bottom));
        }
        foreach (var major in majors)
        {
            var majorX = Math.Round(major.X) + 0.5;
            context.DrawLine(majorPen, new Point(majorX, 43), new Point(majorX, tickArea.Bottom));
            var label = Text.Format(major.Label, 9, WaveStudio.App.Theme.Paint.Gray, true);
            context.DrawText(label, new Point(major.X + 6, 35 - label.Height / 2));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Pressed fires for every press, before the left-button check.
        Pressed?.Invoke();
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed) return;     // right/middle presses must not scrub the playhead
        e.Handled = true;
        var at = point.Position;
        if (at.Y < TimeTop)
        {
            // Pills are painted in list order, so LastOrDefault picks the one drawn on top where
            // pills overlap; with no hit, the default tuple has a null Marker.
            var hit = MarkerButtons().Where(m => m.Rect.Contains(at)).LastOrDefault();
            if (hit.Marker is not null) controller.GoToMarker(hit.Marker);
            return;
        }
        // Converts the x position back to a time through the same scale used for painting.
        controller.RulerClick(scale.Time(at.X));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var at = e.GetPosition(this);
        PointerX?.Invoke(at.X);
        var markerName = at.Y < TimeTop ? MarkerButtons().Where(m => m.Rect.Contains(at)).LastOrDefault().Marker?.Name : null;
        Cursor = markerName is null ? Cursor.Default : new Cursor(StandardCursorType.Hand);
        // The tip is only reassigned when the name changes, so the tooltip is not reset on every
        // pointer move over the same pill.
        if (markerName != tip)
        {
            tip = markerName;
            ToolTip.SetTip(this, markerName);
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        PointerX?.Invoke(null);
    }

    readonly StudioController controller;
    string? tip;
    /// <summary>
    /// Scale used until SetScale is first called.
    /// </summary>
    TimeScale scale = new(10, 900);

    static readonly IPen minorPen = new Pen(WaveStudio.App.Theme.Paint.White(0.14));
    static readonly IPen majorPen = new Pen(WaveStudio.App.Theme.Paint.White(0.30));
}
