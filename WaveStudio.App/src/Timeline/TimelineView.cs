using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using WaveStudio.App.Theme;
using WaveStudio.App.Views;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Timeline;

/// <summary>
/// The timeline workspace: the ruler over the lanes, the lane headers beside them in the multitrack
/// view, the amplitude scale over the waveform editor's row, and the playhead across both. The lanes
/// scroll sideways under the ruler and up and down with their headers; the horizontal zoom is the
/// controller's: at ×1 the whole <see cref="StudioController.TimelineDuration"/> fills the width.
/// </summary>
public sealed class TimelineView : Grid, IWorkspace
{
    /// <summary>The width of LaneHeadersPanel and the row height its headers are made for.</summary>
    private const double HeaderWidth = 194, LaneHeight = 134;
    /// <summary>How far one notch of the wheel scrolls sideways, in pixels.</summary>
    private const double WheelStep = 50;

    private readonly Watch watch;
    private readonly RulerCanvas ruler;
    private readonly LaneHeadersPanel headers;
    private readonly AmplitudeScale amplitude = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private readonly Border corner = new() { Width = HeaderWidth, Background = Paint.Panel };
    private readonly Canvas rulerHost = new() { ClipToBounds = true };
    private readonly Canvas lanesHost = new() { ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top };
    private readonly ScrollViewer rows = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly ScrollBar bar = new() { Orientation = Orientation.Horizontal, AllowAutoHide = false };
    private readonly Border playhead = new() { Width = 1, Background = Paint.Accent, HorizontalAlignment = HorizontalAlignment.Left };
    private LanesCanvas lanes = null!;
    private TimeScale scale = new(10, 900);
    private double duration = 10, offset;

    public TimelineView(StudioController controller)
    {
        Controller = controller;
        watch = new(controller);
        Background = Paint.Background;
        ColumnDefinitions = new("Auto,*");
        RowDefinitions = new("52,*,Auto");

        ruler = new RulerCanvas(controller);
        ruler.Pressed += ClearFocus;
        ruler.PointerX += Hover;
        rulerHost.Children.Add(ruler);
        headers = new LaneHeadersPanel(controller) { VerticalAlignment = VerticalAlignment.Top };
        // Headers and lanes share one vertical scroller, so their rows stay in step.
        var body = new Grid { ColumnDefinitions = new("Auto,*") };
        body.Children.Add(headers);
        body.Children.Add(Place(lanesHost, 0, 1));
        rows.Content = body;
        var overlay = new Panel { ClipToBounds = true, IsHitTestVisible = false, Children = { playhead } };
        Children.AddRange([corner, Place(rulerHost, 0, 1), Place(rows, 1, 0, 2), Place(amplitude, 1, 1), Place(overlay, 0, 1, 1, 2), Place(bar, 2, 1)]);

        bar.ValueChanged += (_, e) => ScrollTo(e.NewValue);
        rows.SizeChanged += (_, _) => Layout();
        lanesHost.SizeChanged += (_, _) => Layout();
        AddHandler(PointerWheelChangedEvent, Wheel, RoutingStrategies.Tunnel);

        watch.On(Mode, nameof(StudioController.EditorMode), nameof(StudioController.SpectralView));
        watch.On(headers.Sync, nameof(StudioController.Session), nameof(StudioController.SelectedLaneId),
            nameof(StudioController.LaneDragOrigin), nameof(StudioController.Locked));
        watch.On(Layout, nameof(StudioController.Session), nameof(StudioController.TimelineDuration));
        watch.On(() => amplitude.Zoom = controller.AmplitudeZoom, nameof(StudioController.AmplitudeZoom));
        watch.On(Zoomed, nameof(StudioController.Zoom));
        watch.On(Focused, nameof(StudioController.ZoomFocus));
        watch.On(PlayheadMoved, nameof(StudioController.Playhead));
    }

    public StudioController Controller { get; }

    public void Detach()
    {
        watch.Dispose();
        ruler.Detach();
        lanes.Detach();
    }

    private static T Place<T>(T control, int row, int column, int columnSpan = 1, int rowSpan = 1) where T : Control
    {
        SetRow(control, row);
        SetColumn(control, column);
        SetColumnSpan(control, columnSpan);
        SetRowSpan(control, rowSpan);
        return control;
    }

    /// <summary>The waveform editor shows the selected clip in one detailed row with its amplitude scale;
    /// the multitrack view shows every lane in a compact row beside its header.</summary>
    private void Mode()
    {
        var detailed = Controller.EditorMode == EditorMode.Waveform;
        headers.IsVisible = corner.IsVisible = !detailed;
        // As the toolbar's amplitude buttons: in the spectrogram the height is the frequency band.
        amplitude.IsVisible = detailed && !Controller.SpectralView;
        if (lanes?.Detailed != detailed)
        {
            if (lanes is not null)
            {
                lanes.Detach();
                lanesHost.Children.Remove(lanes);
            }
            lanes = new LanesCanvas(Controller, detailed);
            lanes.Pressed += ClearFocus;
            lanes.PointerX += Hover;
            // The scale stays put while a clip or an edge is dragged past the end of the material, so
            // the timeline does not rescale under the pointer; it catches up once the gesture ends.
            lanes.GestureEnded += Layout;
            lanesHost.Children.Add(lanes);
        }
        Layout();
    }

    private double ViewWidth => lanesHost.Bounds.Width;

    /// <summary>Fits the scale, the canvas sizes and the scroll range to the zoom, the duration and the view.</summary>
    private void Layout()
    {
        if (lanes is null || ViewWidth <= 0) return;
        if (!lanes.Gesturing) duration = Controller.TimelineDuration;
        scale = new TimeScale(duration, ViewWidth * Controller.Zoom);
        // The waveform editor's single row fills the view's height; the multitrack rows match the headers.
        var rowHeight = lanes.Detailed ? Math.Max(1, rows.Bounds.Height) : LaneHeight;
        lanes.SetGeometry(scale, rowHeight);
        ruler.SetScale(scale);
        ruler.Width = lanes.Width = scale.Width;
        lanes.Height = lanesHost.Height = lanes.Detailed ? rowHeight : Controller.Session.Lanes.Length * rowHeight;
        amplitude.RowHeight = amplitude.Height = rowHeight;
        bar.ViewportSize = ViewWidth;
        bar.Maximum = Math.Max(0, scale.Width - ViewWidth);
        Controller.Viewport = Controller.Viewport with { BaseWidth = ViewWidth };
        ScrollTo(offset);
    }

    /// <summary>Scrolls the ruler and the lanes to a horizontal offset, kept within the timeline.</summary>
    private void ScrollTo(double x)
    {
        offset = Math.Clamp(x, 0, bar.Maximum);
        Canvas.SetLeft(ruler, -offset);
        Canvas.SetLeft(lanes, -offset);
        bar.Value = offset;
        playhead.Margin = new Thickness(Math.Round(scale.X(Controller.Playhead) - offset), 0, 0, 0);
    }

    /// <summary>While the transport runs and the settings ask for it, a playhead leaving the view turns
    /// the page so it starts at the left edge.</summary>
    private void PlayheadMoved()
    {
        var x = scale.X(Controller.Playhead);
        ScrollTo(Controller.ShouldFollowPlayhead && (x < offset || x > offset + ViewWidth) ? x : offset);
    }

    /// <summary>A new zoom keeps the time under the pointer where it was, or else the view's centre.</summary>
    private void Zoomed()
    {
        var viewport = Controller.Viewport;
        var fraction = viewport.PointerFraction ?? 0.5;
        var time = viewport.PointerTime ?? scale.Time(offset + fraction * ViewWidth);
        Layout();
        ScrollTo(scale.X(time) - fraction * ViewWidth);
    }

    /// <summary>Zoom to selection and zoom to fit pin their time at their fraction of the view.</summary>
    private void Focused()
    {
        if (Controller.ZoomFocus is not { } focus) return;
        Layout();
        ScrollTo(scale.X(focus.Time) - focus.Fraction * ViewWidth);
    }

    /// <summary>The pointer over the ruler or the lanes, in canvas pixels, kept in the controller's viewport.</summary>
    private void Hover(double? x) =>
        Controller.Viewport = Controller.Viewport with
        {
            PointerTime = x is { } at ? scale.Time(at) : null,
            PointerFraction = x is { } px && ViewWidth > 0 ? (px - offset) / ViewWidth : null,
        };

    /// <summary>A press on the timeline takes the keyboard focus off any text field, so the keys reach the editor.</summary>
    private void ClearFocus() => TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();

    /// <summary>Ctrl with the wheel zooms; Shift with the wheel, or a sideways wheel, scrolls along the timeline.</summary>
    private void Wheel(object? sender, PointerWheelEventArgs e)
    {
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (e.Delta.Y > 0) Controller.ZoomIn();
            else if (e.Delta.Y < 0) Controller.ZoomOut();
        }
        else if (e.Delta.X != 0 || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            ScrollTo(offset - (e.Delta.X != 0 ? e.Delta.X : e.Delta.Y) * WheelStep);
        else return;
        e.Handled = true;
    }
}
