/*
 * Headless Avalonia tests that show a TimelineView over a harness controller loaded with three
 * tones (2 s, 1 s, 1 s) in an 800×300 window. Each test drives the controller or simulated input,
 * pumps the UI dispatcher, and then inspects the visual tree: layout per editor mode, zoom,
 * scrolling, and pointer-anchored wheel zoom. The last test needs no window and checks that
 * Palette.Track follows the order of LaneColorNames.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WaveStudio.App.Timeline;
using WaveStudio.Core.Model;
using Xunit;

namespace WaveStudio.Tests;

/// <summary>The timeline host on a real StudioController, headless.</summary>
public sealed class TimelineViewTests
{
    static (StudioHarness H, Window Window, TimelineView View) Show()
    {
        var h = new StudioHarness();
        h.Load(StudioHarness.Tone(2), StudioHarness.Tone(1), StudioHarness.Tone(1));
        var view = new TimelineView(h.C);
        var window = new Window { Content = view, Width = 800, Height = 300 };
        window.Show();
        // Running the queued jobs lets layout settle before any position or size is asserted.
        Dispatcher.UIThread.RunJobs();
        return (h, window, view);
    }

    /// <summary>
    /// Single throws unless exactly one visual of that type is in the tree.
    /// </summary>
    static T One<T>(Visual view) => view.GetVisualDescendants().OfType<T>().Single();

    /// <summary>
    /// This is the Y of the visual's origin in root's coordinates, which lets the headers and lanes
    /// be compared directly.
    /// </summary>
    static double Y(Visual visual, Visual root) => visual.TranslatePoint(default, root)!.Value.Y;

    [AvaloniaFact]
    public void ComposesItsPiecesForTheModeAndFollowsZoomAndScrolling()
    {
        var (h, _, view) = Show();
        var lanes = One<LanesCanvas>(view);
        var headers = One<LaneHeadersPanel>(view);
        Assert.False(lanes.Detailed);
        Assert.True(headers.IsVisible);
        Assert.Equal(3, headers.Children.Count);
        Assert.False(One<AmplitudeScale>(view).IsVisible);
        Assert.Equal(134, lanes.RowHeight);

        // At ×1 the timeline fills the view; zooming in through the controller doubles the lanes' scale.
        var fit = lanes.Scale.PixelsPerSecond;
        Assert.Equal(h.C.TimelineDuration, lanes.Scale.Duration);
        h.C.ZoomIn();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2 * fit, lanes.Scale.PixelsPerSecond, 6);
        Assert.Equal(lanes.Scale.Width, One<RulerCanvas>(view).Width);

        // The three lanes overflow the 300 px window: scrolling moves the headers with them.
        var rows = headers.FindAncestorOfType<ScrollViewer>()!;
        rows.Offset = new Vector(0, 100);
        Dispatcher.UIThread.RunJobs();
        // Equal Y means the headers moved with the lanes, and a negative Y means the lanes were
        // scrolled up past the top.
        Assert.Equal(Y(headers, view), Y(lanes, view));
        Assert.True(Y(lanes, view) < 0);

        // The waveform editor: one detailed row, no headers, the amplitude scale unless the spectrogram shows.
        h.C.SwitchMode(EditorMode.Waveform);
        Dispatcher.UIThread.RunJobs();
        // The canvas is looked up again after the mode switch, so the assertions read the one
        // present now.
        lanes = One<LanesCanvas>(view);
        Assert.True(lanes.Detailed);
        Assert.False(headers.IsVisible);
        Assert.True(One<AmplitudeScale>(view).IsVisible);
        h.C.SpectralView = true;
        Dispatcher.UIThread.RunJobs();
        Assert.False(One<AmplitudeScale>(view).IsVisible);
    }

    [AvaloniaFact]
    public void CtrlWheelZoomsAroundThePointerAndTheRulerScrollsWithTheLanes()
    {
        var (h, window, view) = Show();
        var lanes = One<LanesCanvas>(view);
        var ruler = One<RulerCanvas>(view);
        var at = new Point(600, 100);
        window.MouseMove(at);
        // This is the time under the pointer before the zoom, measured in the lanes' own
        // coordinates.
        var time = lanes.Scale.Time(view.TranslatePoint(at, lanes)!.Value.X);

        // One wheel notch up with Control held is expected to take the zoom from 1 to 2.
        window.MouseWheel(at, new Vector(0, 1), RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, h.C.Zoom);
        // The same time stays under the pointer to three decimals, so the zoom is anchored at the
        // pointer.
        Assert.Equal(time, lanes.Scale.Time(view.TranslatePoint(at, lanes)!.Value.X), 3);
        Assert.Equal(ruler.TranslatePoint(default, view)!.Value.X, lanes.TranslatePoint(default, view)!.Value.X);
        // The lanes' origin has moved left, which shows the zoom also scrolled the timeline.
        Assert.True(lanes.TranslatePoint(default, view)!.Value.X < 194);
    }

    [Fact]
    public void LaneColoursStandInTheOrderOfTheirNames()
    {
        // Palette.Track is indexed by a name's position in this list, so each assertion ties one
        // name to one colour.
        var names = WaveStudio.Core.Studio.StudioController.LaneColorNames.ToList();
        Assert.Equal(Avalonia.Media.Color.Parse("#FF9F0A"), WaveStudio.App.Theme.Palette.Track(names.IndexOf("Оранжевый")));
        Assert.Equal(Avalonia.Media.Color.Parse("#FF375F"), WaveStudio.App.Theme.Palette.Track(names.IndexOf("Красный")));
        Assert.Equal(Avalonia.Media.Color.Parse("#BF5AF2"), WaveStudio.App.Theme.Palette.Track(names.IndexOf("Лавандовый")));
    }
}
