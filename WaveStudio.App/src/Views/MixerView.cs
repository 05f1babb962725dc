/*
 * Builds a horizontally scrolling mixer with one strip per session lane, followed by a fixed
 * master panel holding a level meter and a fader. Two Watch subscriptions drive it: one on the
 * controller resyncs the strips when the session, selected lane or lock state changes and shows
 * the master dB, and one on the transport feeds the meter's left and right levels. Sync reuses
 * strips across calls by lane id, so the strip controls persist while lanes remain. Detach must
 * dispose both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;
using static WaveStudio.Core.Loc;

namespace WaveStudio.App.Views;

public sealed class MixerView : ScrollViewer, IWorkspace
{
    private readonly StudioController c;
    private readonly Watch watch;
    private readonly Watch transport;
    private readonly StackPanel strips = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Keyed by lane id. Each lane owns a strip and the divider that follows it, so in the strips
    /// panel lane i's strip sits at index 2*i and its divider at 2*i+1.
    /// </summary>
    private readonly Dictionary<Guid, (MixerStrip strip, Border divider)> views = new();
    private readonly Border master;

    public new void Detach()
    {
        watch.Dispose();
        transport.Dispose();
    }

    public MixerView(StudioController c)
    {
        this.c = c;
        watch = new(c);
        // Meter levels are raised on the transport's own change notifications, so they need their
        // own Watch rather than the controller's.
        transport = new(c.Transport);
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        Background = Paint.Background;

        var meter = new MeterView { Width = 108, HorizontalAlignment = HorizontalAlignment.Center };
        var fader = new MixerFader(Brushes.White, c.Stop, c.SetMaster);
        transport.On(() => { meter.Left = c.Transport.LeftLevel; meter.Right = c.Transport.RightLevel; },
            nameof(c.Transport.LeftLevel), nameof(c.Transport.RightLevel));
        watch.On(() => fader.Show(c.Session.MasterDB), nameof(StudioController.Session));

        var title = UI.Label("MASTER", 11, weight: FontWeight.SemiBold);
        title.Height = 24;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var mark = new IconView { Icon = "speaker.wave.2", Width = 24, Height = 24,
            Foreground = Paint.Accent, HorizontalAlignment = HorizontalAlignment.Center };
        var format = UI.Label(L("Стерео · 48 kHz"), 10, Paint.Secondary);
        format.HorizontalAlignment = HorizontalAlignment.Center;
        var panel = UI.Column(18, title, mark, meter, fader, format);
        master = new Border
        {
            Width = 154, Padding = new(14), Background = Paint.Panel, VerticalAlignment = VerticalAlignment.Top,
            Child = panel
        };

        var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 16), VerticalAlignment = VerticalAlignment.Top };
        content.Children.Add(strips);
        content.Children.Add(master);
        Content = content;

        watch.On(Sync, nameof(StudioController.Session), nameof(StudioController.SelectedLaneId),
            nameof(StudioController.Locked));
    }

    /// <summary>
    /// Removes views whose lanes are gone, then walks the session's lanes in order, placing each
    /// strip and divider pair and refreshing the strip. Lanes keep their strips across calls and
    /// are only moved when out of place.
    /// </summary>
    private void Sync()
    {
        var session = c.Session;
        var alive = session.Lanes.Select(l => l.Id).ToHashSet();
        foreach (var id in views.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            strips.Children.Remove(views[id].strip);
            strips.Children.Remove(views[id].divider);
            views.Remove(id);
        }
        for (var i = 0; i < session.Lanes.Length; i++)
        {
            var lane = session.Lanes[i];
            if (!views.TryGetValue(lane.Id, out var pair))
                pair = views[lane.Id] = (new MixerStrip(c), UI.VLine());
            // A strip found at any index other than 2*i is pulled out with its divider and
            // reinserted. Inserting the divider first and then the strip at the same index leaves
            // the strip ahead of the divider. Math.Min clamps the index when the panel is still
            // short. Example with two new lanes A and B: at i=0 the result is [A, dA]. At i=1,
            // IndexOf returns -1, both removes do nothing, and inserting at min(2, 2)=2 gives [A,
            // dA, B, dB].
            if (strips.Children.IndexOf(pair.strip) != 2 * i)
            {
                strips.Children.Remove(pair.strip);
                strips.Children.Remove(pair.divider);
                strips.Children.Insert(Math.Min(strips.Children.Count, 2 * i), pair.divider);
                strips.Children.Insert(Math.Min(strips.Children.Count, 2 * i), pair.strip);
            }
            var selected = c.SelectedLaneId == lane.Id;
            var editable = !c.Locked;
            // Every strip is refreshed on every sync, whether or not its lane changed, with the
            // lane, its clip count, whether it is the selected lane and whether editing is
            // allowed.
            pair.strip.Update(lane, session.Clips(lane.Id).Length, selected, editable);
        }
    }
}
