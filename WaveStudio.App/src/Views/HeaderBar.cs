/*
 * Builds the studio's top bar and keeps it in step with a StudioController. Input flows one way:
 * the mode selector, the two panel toggles, and the open, save and export buttons call into the
 * controller. State flows back through Watch subscriptions keyed by property name. These rewrite
 * the subtitle, the selected mode, the toggle highlights, export availability and whether the bar
 * is enabled.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views;

/// <summary>The studio header: logo, workspace switcher, panel toggles and open/save/export.</summary>
public sealed class HeaderBar : Border
{
    public HeaderBar(StudioController c, Watch watch)
    {
        Height = 52;
        Background = Paint.Panel;
        Padding = new(14, 0);

        var logo = new IconView { Icon = "waveform", Width = 22, Height = 22, Foreground = Paint.Accent, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var subtitle = UI.Label("", 11, Paint.Secondary);
        var title = UI.Column(3, UI.Label("Wave Studio", 14, weight: Avalonia.Media.FontWeight.SemiBold), subtitle);
        title.Width = 164;
        title.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

        // Segments follow Enum.GetValues order, which is sorted by underlying value. Both the
        // Picked handler and the SelectedIndex watcher cast directly between index and EditorMode,
        // so they agree only while the enum's values run 0, 1, 2 with no gaps.
        var modes = new SegmentedControl { Items = [.. Enum.GetValues<EditorMode>().Select(m => WorkspaceInfo.Title(m))] };
        modes.Width = 244;
        modes.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        modes.Picked += index => c.SwitchMode((EditorMode)index);
        ToolTip.SetTip(modes, Loc.L("Редактор"));

        var browser = UI.Tool("sidebar.left", Loc.L("Файлы, маркеры и история"), () => c.ShowBrowser = !c.ShowBrowser, Paint.Accent);
        var inspector = UI.Tool("sidebar.right", Loc.L("Панель эффектов"), () => c.ShowInspector = !c.ShowInspector, Paint.Accent);
        var open = UI.Tool("folder", Loc.L("Открыть аудио или проект"), () => c.OpenPanel());
        var save = UI.Tool("square.and.arrow.down", Loc.L("Сохранить проект"), () => c.SaveProject());
        var export = UI.Button(Loc.L("Экспорт"), c.OpenExport, icon: "square.and.arrow.up", size: 13);
        export.Padding = new(10, 4);

        var right = UI.Row(6, browser, inspector, open, save,
            new Border { Width = 1, Height = 24, Background = Paint.Line, Margin = new(6, 0) },
            export);
        // With spacing zeroed, gaps on the right come only from margins: 6 on each side of the
        // divider and 6 before export.
        right.Spacing = 0;
        export.Margin = new(6, 0, 0, 0);
        var left = UI.Row(12, logo, title, modes);
        // With fill off, the right row docks to the far edge instead of stretching across the
        // leftover width.
        var dock = new DockPanel { LastChildFill = false };
        dock.Children.Add(UI.Dock(left, Avalonia.Controls.Dock.Left));
        dock.Children.Add(UI.Dock(right, Avalonia.Controls.Dock.Right));
        Child = dock;

        watch.On(() => subtitle.Text = c.WindowSubtitle, nameof(c.WindowSubtitle));
        watch.On(() => modes.SelectedIndex = (int)c.EditorMode, nameof(c.EditorMode));
        watch.On(() => browser.IsActive = c.ShowBrowser, nameof(c.ShowBrowser));
        watch.On(() => inspector.IsActive = c.ShowInspector, nameof(c.ShowInspector));
        watch.On(() => export.IsEnabled = c.CanExport, nameof(c.CanExport));
        // Disabling the Border also disables every control inside it.
        watch.On(() => IsEnabled = !c.Locked, nameof(c.Locked));
    }
}
