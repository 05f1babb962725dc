/*
 * Four Avalonia controls for the editor view: a spectrum plot drawn in Render, and three bars that
 * take a StudioController plus a Watch. Each bar builds its child controls once in its
 * constructor. It then registers delegates with watch.On under property-name keys, and those
 * delegates copy controller state into the controls. TransportBar also takes a second Watch that
 * feeds only the level meters. SpectrumGraph holds no controller link: whoever sets Values drives
 * it, and each assignment requests a redraw.
 */
using System;
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.Core.Studio;
namespace WaveStudio.App.Views;

public sealed class SpectrumGraph : Control
{
    private static readonly IPen grid = new Pen(Paint.White(0.08));
    private static readonly IPen line = new Pen(Paint.Accent, 1.5);
    private ImmutableArray<double> values = ImmutableArray<double>.Empty;
    public ImmutableArray<double> Values
    {
        get => values;
        // A default ImmutableArray throws on Length, so it is swapped for Empty; Render can then
        // read Length without a check.
        set { values = value.IsDefault ? ImmutableArray<double>.Empty : value; InvalidateVisual(); }
    }
    public override void Render(DrawingContext context)
    {
        // Plot area inside margins: 27 left and 10 right for the dB labels, 7 top and 21 bottom
        // for the frequency labels. Math.Max(1, ...) keeps the size positive when the control is
        // tiny.
        Rect r = new(27, 7, Math.Max(1, Bounds.Width - 37), Math.Max(1, Bounds.Height - 28));
        // Six horizontal lines at 0, -20 … -100 dB. With height 200, d = -40 gives y = 7 + 0.4 *
        // 200 = 87.
        for (int d = 0; d >= -100; d -= 20)
        {
            double y = r.Top + ((-d) / 100.0 * r.Height);
            // Rounding and adding .5 puts the 1-pixel line on a pixel center, so it draws sharp
            // instead of blurred over two rows.
            context.DrawLine(grid, new(r.Left, Math.Round(y) + .5), new(r.Right, Math.Round(y) + .5));
            // Below 70 pixels of height only 0, -40 and -80 are labelled, so the labels don't
            // overlap.
            if (r.Height >= 70 || d % 40 == 0)
            {
                var t = WaveStudio.App.Controls.Text.Format(d.ToString(System.Globalization.CultureInfo.InvariantCulture), 8, Paint.Gray);
                // Label is right-aligned to x = 20 and centered on its line.
                context.DrawText(t, new(20 - t.Width, y - t.Height / 2));
            }
        }
        foreach (double f in new[] { 20.0, 100.0, 1000.0, 10000.0, 20000.0 })
        {
            // Log scale over three decades: 20 Hz maps to 0 and 20000 Hz to 1. 1000 Hz gives
            // log10(50) / 3 ≈ 0.566 of the width.
            double x = r.Left + Math.Log10(f / 20.0) / 3.0 * r.Width;
            context.DrawLine(grid, new(Math.Round(x) + .5, r.Top), new(Math.Round(x) + .5, r.Bottom));
            // Frequencies of 1000 and up print in thousands, e.g. 10000 becomes "10k".
            var t = WaveStudio.App.Controls.Text.Format(f >= 1000 ? $"{(int)(f / 1000)}k" : $"{(int)f}", 8, Paint.Gray);
            context.DrawText(t, new(x - t.Width / 2, r.Bottom + 12 - t.Height / 2));
        }
        // One point can't form a line, so with fewer than two values only the grid is drawn.
        if (values.Length < 2) return;
        StreamGeometry path = new();
        using (var c = path.Open())
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Points are spaced evenly by index, not by the log frequency axis. With 5 values
                // and width 300, i = 2 lands 150 right of Left. The value is negated and clamped
                // to 0..100: 0 dB or more sits at the top, -100 or less at the bottom.
                Point p = new(r.Left + i / (double)Math.Max(1, values.Length - 1) * r.Width, r.Top + Math.Min(100, Math.Max(0, -values[i])) / 100.0 * r.Height);
                // The figure is begun unfilled and ended open, and drawn with a null brush, so
                // only the stroke appears.
                if (i == 0) c.BeginFigure(p, false); else c.LineTo(p);
            }
            c.EndFigure(false);
        }
        context.DrawGeometry(null, line, path);
    }
}
public sealed class SelectionBar : Border
{
    public SelectionBar(StudioController c, Watch watch)
    {
        Height = 38; Background = Paint.Panel; Padding = new(12, 0);
        var start = UI.Tip(new NumberField { Width = 72 }, WaveStudio.Core.Loc.L("Начало выделения, секунды"));
        var end = UI.Tip(new NumberField { Width = 72 }, WaveStudio.Core.Loc.L("Конец выделения, секунды"));
        // Each field sends only its own bound and passes null for the other one.
        start.Committed += value => c.SetSelectionBoundary(value, null);
        end.Committed += value => c.SetSelectionBoundary(null, value);
        var formatted = UI.Label("", 10, Paint.Secondary); var length = UI.Tip(UI.Label("", 10, Paint.Secondary), WaveStudio.Core.Loc.L("Длина выделения")); var frequencies = UI.Label("", 10, Paint.Accent);
        var clear = UI.Tool("xmark", WaveStudio.Core.Loc.L("Снять выделение"), c.ClearSelection);
        var selected = UI.Row(12, start, UI.Label("–", 11, Paint.Secondary), end, formatted, length, frequencies, clear);
        var none = UI.Label(WaveStudio.Core.Loc.L("Нет выделения"), 11, Paint.Secondary);
        var total = UI.Label("", 11, Paint.Secondary);
        var icon = new IconView { Icon = "selection.pin.in.out", Foreground = Paint.Secondary, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(0, 0, 12, 0) };
        // selected and none share one Panel cell. The selection handler makes exactly one of them
        // visible, so one replaces the other in place.
        Child = new DockPanel { Children = { UI.Dock(icon, Avalonia.Controls.Dock.Left), UI.Dock(total, Avalonia.Controls.Dock.Right), new Panel { Children = { selected, none } } } };
        // With no selection both number fields show 0. The right-hand total joins the length,
        // track offset and loop text.
        watch.On(delegate { start.Value = c.Selection?.Lower ?? 0; end.Value = c.Selection?.Upper ?? 0; formatted.Text = c.SelectionFormatted; length.Text = c.SelectedLength; frequencies.Text = c.FrequencySelection; selected.IsVisible = c.Selection is not null; none.IsVisible = c.Selection is null; total.Text = $"{c.TotalLength}  {c.TrackOffsetText}{c.LoopText}"; }, "Selection", "FreqSelection", "TimeFormat", "Session");
        // The whole bar, fields and clear button included, is disabled while the controller is
        // locked.
        watch.On(delegate { IsEnabled = !c.Locked; }, "Locked");
    }
}
public sealed class FooterBar : Border
{
    public FooterBar(StudioController c, Watch watch)
    {
        Height = 27; Background = Paint.Panel; Padding = new(16, 0);
        var spinner = new ActivitySpinner { VerticalAlignment = VerticalAlignment.Center };
        var dot = new Avalonia.Controls.Shapes.Ellipse { Width = 5, Height = 5, VerticalAlignment = VerticalAlignment.Center, Margin = new(2, 0) };
        var status = UI.Label("", 10); var size = UI.Label("", 10, Paint.Secondary);
        var right = UI.Row(8, size, UI.Label("•", 10, Paint.Quaternary), UI.Label(WaveStudio.Core.Loc.L("Локально"), 10, Paint.Secondary));
        // Spinner and dot overlap in one Panel. The Busy handler shows exactly one of them.
        Child = new DockPanel { Children = { UI.Dock(new Panel { Children = { spinner, dot }, Margin = new(0, 0, 8, 0) }, Avalonia.Controls.Dock.Left), UI.Dock(right, Avalonia.Controls.Dock.Right), status } };
        watch.On(delegate { spinner.IsVisible = c.Busy; dot.IsVisible = !c.Busy; }, "Busy");
        // The dot is red while the transport records and accent otherwise. It is refreshed under
        // the "Locked" key.
        watch.On(delegate { dot.Fill = c.Transport.Recording ? Paint.Red : Paint.Accent; }, "Locked");
        watch.On(delegate { status.Text = c.Status; }, "Status");
        watch.On(delegate { size.Text = c.ProjectMegabytes; }, "ProjectMegabytes");
    }
}
public sealed class TransportBar : Border
{
    /// <summary>
    /// transport is a separate Watch that drives only the level displays. popupOpen goes on to
    /// TempoControl.
    /// </summary>
    public TransportBar(StudioController c, Watch watch, Watch transport, Action<bool> popupOpen)
    {
        Height = 60; Background = Paint.Brush(Palette.Panel, .55); Padding = new(16, 0);
        var toStart = UI.Tool("backward.end.fill", WaveStudio.Core.Loc.L("В начало (Home)"), c.SeekToStart);
        var stop = UI.Tool("stop.fill", WaveStudio.Core.Loc.L("Остановить (K)"), c.Stop);
        var play = UI.Tool("play.fill", WaveStudio.Core.Loc.L("Воспроизвести"), () => c.PlayPause(), Paint.Accent);
        var record = UI.Tool("record.circle", WaveStudio.Core.Loc.L("Записать с микрофона"), () => c.Record(), Paint.Red);
        var loop = UI.Tool("repeat", WaveStudio.Core.Loc.L("Повтор"), c.ToggleLoop, Paint.Accent);
        watch.On(delegate { toStart.IsEnabled = c.CanSeekToStart; }, "CanSeekToStart");
        watch.On(delegate { stop.IsEnabled = c.CanStop; }, "CanStop");
        watch.On(delegate { play.IsEnabled = c.CanPlay; }, "CanPlay");
        watch.On(delegate { record.IsEnabled = c.CanRecord; }, "CanRecord");
        watch.On(delegate { loop.IsEnabled = c.CanToggleLoop; }, "CanToggleLoop");
        watch.On(delegate { loop.IsActive = c.Loop; }, "Loop");
        watch.On(delegate
        {
            bool playing = c.Transport.Playing;
            bool recording = c.Transport.Recording;
            play.Icon = playing ? "pause.fill" : "play.fill";
            play.Title = WaveStudio.Core.Loc.L("{0} (Пробел)", c.PlayButtonTitle);
            play.IsActive = playing;
            record.Icon = recording ? "stop.circle.fill" : "record.circle";
            record.Title = c.RecordButtonTitle;
            // The record button is highlighted while recording and also while only armed.
            record.IsActive = recording || c.RecordArmed;
        }, "PlayButtonTitle", "RecordButtonTitle", "RecordArmed");
        // The fixed width keeps the buttons after the readout from moving as the text changes. The
        // transparent background makes the whole box respond to clicks, not just the glyphs.
        var time = new TextBlock { FontSize = 25, FontWeight = FontWeight.Light, FontFamily = Paint.Mono, Width = 184, Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Background = Avalonia.Media.Brushes.Transparent, Cursor = new(Avalonia.Input.StandardCursorType.Hand) };
        time.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(time).Properties.IsLeftButtonPressed)
            {
                c.CycleTimeFormat();
                // Marking the event handled stops the click from reaching parent controls.
                e.Handled = true;
            }
        };
        watch.On(delegate { time.Text = c.TimeReadout; }, "TimeReadout");
        watch.On(delegate { ToolTip.SetTip(time, WaveStudio.Core.Loc.L("Формат времени: {0}. Щелчок — следующий формат", WaveStudio.Core.Navigation.TimeFormatInfo.Title(c.TimeFormat))); }, "TimeFormat");
        watch.On(delegate { time.Foreground = c.Transport.Recording ? Paint.Red : Avalonia.Media.Brushes.White; }, "Locked");
        var tempo = new TempoControl(c, watch, popupOpen);
        var level = new LiveMeterPanel(c.Transport, transport);
        MeterView meter = new()
        {
            Width = 180,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Meter levels are refreshed from the transport Watch, so level updates don't go through
        // the controller's watch.
        transport.On(delegate
        {
            meter.Left = c.Transport.LeftLevel;
            meter.Right = c.Transport.RightLevel;
        }, "LeftLevel", "RightLevel");
        // Fixed text, not bound to any controller value.
        var info = new TextBlock { Text = "48 kHz\nSTEREO", FontSize = 9, FontWeight = FontWeight.Medium, FontFamily = Paint.Mono, Foreground = Paint.Secondary, LineHeight = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 0, 0) };
        // The Spacer, as the last undocked child, fills the space between the left and right
        // groups.
        Child = new DockPanel { Children = { UI.Dock(UI.Row(8, toStart, stop, play, record, loop, time, tempo), Avalonia.Controls.Dock.Left), UI.Dock(UI.Row(8, level, meter, info), Avalonia.Controls.Dock.Right), UI.Spacer() } };
    }
}
