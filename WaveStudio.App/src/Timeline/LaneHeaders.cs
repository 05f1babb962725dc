/*
 * Builds the column of lane headers beside the timeline, where each header shows one lane's color,
 * name, mute and solo, clip count, gain and pan, and sends every edit to the StudioController as a
 * command keyed by lane id. LaneHeadersPanel.Sync reads the controller's session, counts clips per
 * lane, reuses or creates one header per lane, pushes the current state into each through Update,
 * and removes headers whose lanes are gone. Layout stacks the headers in fixed 134 px rows in
 * session order. Reordering runs through the grip: a press captures the pointer, moving at least 2
 * px calls BeginLaneDrag, every later move calls DragLane with the total offset, and a release or
 * capture loss calls EndLaneDrag.
 */
namespace WaveStudio.App.Timeline;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.App.Views;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

/// <summary>Шапка одной дорожки слева от таймлайна.</summary>
public sealed class LaneHeaderView : Border
{
    // Порог (px), после которого нажатие на ручку становится перетаскиванием.
    private const double ReorderArmPixels = 2;
    /// <summary>
    /// Every change the header makes goes through this controller by lane id; the header never
    /// edits the Lane model itself.
    /// </summary>
    private readonly StudioController controller;
    // Ручка перетаскивания для изменения порядка дорожек: нажатие на неё
    // помечается обработанным и не выбирает дорожку.
    private readonly Border grip;
    private readonly IconView gripIcon;
    private readonly Ellipse dot;
    private readonly EditableText name;
    private readonly Button menuButton;
    private readonly ToolButton mute;
    private readonly ToolButton solo;
    private readonly TextBlock clips;
    private readonly MiniSlider gain;
    private readonly MiniSlider pan;
    private readonly TextBlock gainText;
    private readonly TextBlock panText;
    private readonly Border selectionBar;
    private readonly Border dragOutline;
    /// <summary>
    /// Replaced on each Update. The event lambdas read this.lane.Id when they fire, so they always
    /// act on the latest lane value rather than the one passed to the constructor.
    /// </summary>
    private Lane lane;
    /// <summary>
    /// reordering turns true only once a grip drag passes the threshold. gripPressed spans press to
    /// release or capture loss. gripStart is kept in top-level coordinates, so the offset is
    /// measured against the window even if the header is rearranged while dragging.
    /// </summary>
    private bool reordering;
    private bool gripPressed;
    private Point gripStart;

    public LaneHeaderView(StudioController controller, Lane lane)
    {
        this.controller = controller;
        this.lane = lane;
        // 134 is the row height that LaneHeadersPanel measures and arranges with and that
        // GripMoved passes to DragLane.
        Height = 134;

        grip = new Border
        {
            Width = 12,
            Height = 18,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
        };
        gripIcon = new IconView
        {
            Icon = "line.3.horizontal",
            Width = 9,
            Height = 9,
            Foreground = Paint.Secondary,
        };
        grip.Child = gripIcon;
        ToolTip.SetTip(grip, Loc.L("Перетащите вверх или вниз, чтобы изменить порядок дорожек (Ctrl+Alt+↑ / Ctrl+Alt+↓)"));

        dot = new Ellipse { Width = 6, Height = 6, Margin = new Thickness(6, 0, 6, 0) };
        name = new EditableText { FontSize = 12, FontWeight = FontWeight.Medium };
        name.Classes.Add("plain");
        ToolTip.SetTip(name, Loc.L("Название дорожки"));
        name.Committed += text => controller.RenameLane(this.lane.Id, text);

        menuButton = new Button { Width = 18, Height = 18, Padding = new Thickness(0), Focusable = false };
        menuButton.Classes.Add("flat");
        menuButton.Content = new IconView
        {
            Icon = "ellipsis",
            Width = 14,
            Height = 14,
            Foreground = Paint.Primary,
        };
        ToolTip.SetTip(menuButton, Loc.L("Команды дорожки и клипа"));
        menuButton.Click += (_, _) => ShowMenu();

        mute = new ToolButton { Icon = "speaker.slash.fill", Tint = Paint.Orange, Title = Loc.L("Выключить дорожку") };
        solo = new ToolButton { Icon = "headphones", Tint = Paint.Accent, Title = Loc.L("Соло: слушать только эту дорожку") };
        mute.Click += (_, _) => controller.ToggleLaneMute(this.lane.Id);
        solo.Click += (_, _) => controller.ToggleLaneSolo(this.lane.Id);

        clips = new TextBlock
        {
            FontSize = 9,
            FontFamily = Paint.Mono,
            Foreground = Paint.Secondary,
            VerticalAlignment = VerticalAlignment.Center,
        };

        gain = new MiniSlider
        {
            Minimum = Lane.GainRange.Lower,
            Maximum = Lane.GainRange.Upper,
            ThumbSize = 12,
        };
        pan = new MiniSlider { Minimum = -1, Maximum = 1, ThumbSize = 12 };
        gainText = ValueText();
        panText = ValueText();
        // Starting a slider drag calls controller.Stop. The value reaches the controller only on
        // Committed, while ValueProperty changes just refresh the readout text during the drag.
        gain.DragStarted += controller.Stop;
        gain.Committed += value => controller.SetLaneGain(this.lane.Id, value);
        gain.PropertyChanged += (_, e) =>
        {
            if (e.Property == MiniSlider.ValueProperty)
            {
                gainText.Text = Signed(gain.Value);
            }
        };
        ToolTip.SetTip(gain, Loc.L("Громкость дорожки, dB: действует на все её клипы"));
        pan.DragStarted += controller.Stop;
        pan.Committed += value => controller.SetLanePan(this.lane.Id, value);
        pan.PropertyChanged += (_, e) =>
        {
            if (e.Property == MiniSlider.ValueProperty)
            {
                panText.Text = StudioController.PanLabel(pan.Value);
            }
        };
        ToolTip.SetTip(pan, Loc.L("Панорама дорожки: действует на все её клипы"));

        // Строка имени: ручка, цветная точка, имя, меню в конце.
        var nameRow = new DockPanel { Height = 18, LastChildFill = true };
        DockPanel.SetDock(grip, Dock.Left);
        DockPanel.SetDock(dot, Dock.Left);
        DockPanel.SetDock(menuButton, Dock.Right);
        nameRow.Children.Add(grip);
        nameRow.Children.Add(dot);
        nameRow.Children.Add(menuButton);
        nameRow.Children.Add(name);

        var controlRow = new DockPanel();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        buttons.Children.Add(mute);
        buttons.Children.Add(solo);
        DockPanel.SetDock(buttons, Dock.Left);
        clips.HorizontalAlignment = HorizontalAlignment.Right;
        controlRow.Children.Add(buttons);
        controlRow.Children.Add(clips);

        var rows = new StackPanel { Spacing = 7, Margin = new Thickness(11, 9) };
        rows.Children.Add(nameRow);
        rows.Children.Add(controlRow);
        rows.Children.Add(SliderRow(gain, gainText));
        rows.Children.Add(SliderRow(pan, panText));

        // Разделительная линия снизу.
        var divider = new Border { Height = 1, Background = Paint.Line, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        // Цветная полоска слева у выбранной дорожки.
        selectionBar = new Border { Width = 3, HorizontalAlignment = HorizontalAlignment.Left };
        dragOutline = new Border
        {
            BorderThickness = new Thickness(2),
            BorderBrush = Paint.Brush(Palette.Accent, 0.80),
            IsHitTestVisible = false,
            IsVisible = false,
        };

        // Later children in the Panel draw on top of earlier ones. The divider and the drag
        // outline are not hit-testable, so clicks pass through them to the rows.
        Child = new Panel { Children = { rows, selectionBar, divider, dragOutline } };

        // The first Update uses a clip count of 0 and no selection or drag; LaneHeadersPanel.Sync
        // calls Update again with the real values right after creating the header.
        Update(lane, 0, false, false);

        grip.PointerPressed += GripPressed;
        grip.PointerMoved += GripMoved;
        grip.PointerReleased += GripReleased;
        grip.PointerCaptureLost += (_, _) => EndGrip();
    }

    /// <summary>
    /// LaneHeadersPanel.ArrangeOverride uses this to find the header's row.
    /// </summary>
    public Guid LaneId => lane.Id;

    private static TextBlock ValueText() => new()
    {
        FontSize = 10,
        FontFamily = Paint.Mono,
        Foreground = Paint.Secondary,
        Width = 36,
        TextAlignment = TextAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static Control SliderRow(MiniSlider slider, TextBlock text)
    {
        var panel = new DockPanel { Height = 16 };
        DockPanel.SetDock(text, Dock.Right);
        text.Margin = new Thickness(7, 0, 0, 0);
        panel.Children.Add(text);
        panel.Children.Add(slider);
        return panel;
    }

    /// <summary>
    /// Formats to one decimal with an explicit sign, e.g. 2.5 gives "+2.5" and -6 gives "-6.0".
    /// Negative zero fails the &lt; 0 test and shows as "+0.0".
    /// </summary>
    private static string Signed(double value) => (value < 0 ? "-" : "+") + Math.Abs(value).ToString("F1", CultureInfo.InvariantCulture);

    public void Update(Lane value, int clipCount, bool selected, bool dragging)
    {
        lane = value;
        var color = Paint.Track(value.Color);
        dot.Fill = color;
        name.Show(value.Name);
        mute.IsActive = value.Muted;
        solo.IsActive = value.Solo;
        clips.Text = Loc.LP(clipCount, "{0} клип|{0} клипа|{0} клипов");
        gain.Show(value.GainDB);
        // The readouts are built from the slider's value after Show rather than from the lane, so
        // the text matches whatever value the slider ends up holding.
        gainText.Text = Signed(gain.Value);
        pan.Show(value.Pan);
        panText.Text = StudioController.PanLabel(pan.Value);

        Background = selected ? Paint.Raised : Paint.Panel;
        selectionBar.Background = color;
        selectionBar.IsVisible = selected;
        dragOutline.IsVisible = dragging;
        // Keeps the accent color while a reorder is in progress, so an Update that arrives
        // mid-drag does not reset the grip icon.
        gripIcon.Foreground = reordering ? Paint.Accent : Paint.Secondary;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // The grip marks its presses as handled, so a press on the grip stops here and does not
        // select the lane. Only the left button selects.
        if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        controller.SelectLane(lane.Id, true);
        // Клик по шапке выбирает дорожку и снимает фокус с поля имени.
        TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
    }

    private void GripPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed || controller.Locked)
        {
            return;
        }

        // Setting Handled keeps the header's own OnPointerPressed from selecting the lane.
        // Capturing the 12×18 grip keeps move and release events coming after the pointer leaves
        // it.
        e.Handled = true;
        gripPressed = true;
        gripStart = e.GetPosition(TopLevel.GetTopLevel(this));
        e.Pointer.Capture(grip);
    }

    private void GripMoved(object? sender, PointerEventArgs e)
    {
        if (!gripPressed)
        {
            return;
        }

        // The offset is always measured from the press point, not from the previous move. For
        // example, a press at Y=300 followed by a move to 301 gives 1 < 2 and nothing happens; a
        // move to 297 gives -3, which arms the drag, calls BeginLaneDrag, and then calls
        // DragLane(id, -3, 134).
        var drag = e.GetPosition(TopLevel.GetTopLevel(this)).Y - gripStart.Y;
        if (!reordering)
        {
            if (Math.Abs(drag) < ReorderArmPixels)
            {
                return;
            }

            reordering = true;
            gripIcon.Foreground = Paint.Accent;
            controller.BeginLaneDrag(lane.Id);
        }

        controller.DragLane(lane.Id, drag, 134);
    }

    private void GripReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!gripPressed)
        {
            return;
        }

        // Захват снимается только здесь; обработчик PointerCaptureLost его
        // не трогает.
        e.Pointer.Capture(null);
        // Both this path and capture loss end in EndGrip, so a drag also ends cleanly if another
        // control takes the capture.
        EndGrip();
    }

    // Простой клик ничего не делает; настоящее перетаскивание завершается
    // в контроллере.
    private void EndGrip()
    {
        // The gripPressed guard makes a second call a no-op. If Capture(null) raises
        // PointerCaptureLost during a release, the handler's call returns here. A press that never
        // crossed the threshold only clears the flag.
        if (!gripPressed)
        {
            return;
        }

        gripPressed = false;
        if (!reordering)
        {
            return;
        }

        reordering = false;
        gripIcon.Foreground = Paint.Secondary;
        controller.EndLaneDrag();
    }

    private void ShowMenu()
    {
        // Captured once so that every menu action targets the lane the menu was opened for, even
        // if this header receives a different lane value later.
        var id = lane.Id;
        Session session = controller.Session;

        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The "new" and "duplicate" items are enabled only while session.CanAddLane holds; the
        // "remove" item has no such condition.
        flyout.Items.Add(Menus.Item(Loc.L("Новая дорожка"), () => controller.NewLaneBelow(id), session.CanAddLane));
        flyout.Items.Add(Menus.Item(Loc.L("Дублировать дорожку"), () => controller.DuplicateLane(id), session.CanAddLane));
        flyout.Items.Add(Menus.Item(Loc.L("Удалить дорожку"), () => controller.RemoveLane(id)));

        var colorMenu = Menus.Header(Loc.L("Цвет"), true);
        ToolTip.SetTip(colorMenu, Loc.L("Цвет дорожки и всех её клипов"));
        for (var color = 0; color < Lane.ColorCount; color++)
        {
            // The copy is needed because a for-loop variable is shared across iterations; without
            // it, every lambda would see the final value of color. The current color is marked
            // with a check prefix.
            var swatch = color;
            var titleText = StudioController.LaneColorNames[color];
            colorMenu.Items.Add(Menus.Item(swatch == lane.Color ? "✓ " + titleText : titleText, () => controller.SetLaneColor(id, swatch), image: Menus.Swatch(swatch)));
        }

        flyout.Items.Add(colorMenu);

        // The clip section appears only when the controller's selected track sits on this lane.
        // Split, DuplicateClip and RemoveClip act on the controller's selection rather than on a
        // passed id.
        if (controller.SelectedTrack is { LaneId: var clipLane } track && clipLane == id)
        {
            flyout.Items.Add(new Separator());
            flyout.Items.Add(Menus.Header(Loc.L("Клип «{0}»", track.Name), false));
            flyout.Items.Add(Menus.Item(Loc.L("Разделить в позиции курсора"), controller.Split));
            flyout.Items.Add(Menus.Item(Loc.L("Дублировать клип"), controller.DuplicateClip, session.CanAddClip));
            flyout.Items.Add(Menus.Item(Loc.L("Удалить клип"), controller.RemoveClip));
            foreach (var item in Menus.ClipAutomationItems(controller, track))
            {
                flyout.Items.Add(item);
            }
        }

        flyout.ShowAt(menuButton);
    }
}

/// <summary>Все шапки дорожек слева от таймлайна.</summary>
public sealed class LaneHeadersPanel : Panel
{
    private readonly StudioController controller;
    /// <summary>
    /// Headers are kept across Syncs by lane id, so an existing header keeps its controls and any
    /// grip or name-editing state instead of being rebuilt.
    /// </summary>
    private readonly Dictionary<Guid, LaneHeaderView> views = new();
    /// <summary>
    /// Maps each lane id to its index in session.Lanes. It is rebuilt on every Sync and alone
    /// decides where each header is placed.
    /// </summary>
    private readonly Dictionary<Guid, int> rows = new();

    public LaneHeadersPanel(StudioController controller)
    {
        this.controller = controller;
        Sync();
    }

    public void Sync()
    {
        Session session = controller.Session;
        // Tracks with no LaneId are skipped. Lanes without tracks get 0 through GetValueOrDefault,
        // e.g. two tracks on lane A plus one unassigned track gives A→2 and 0 for every other
        // lane.
        var counts = new Dictionary<Guid, int>();
        foreach (WaveStudio.Core.Model.Track track in session.Tracks)
        {
            if (track.LaneId is { } laneId)
            {
                counts[laneId] = counts.GetValueOrDefault(laneId) + 1;
            }
        }

        var alive = new HashSet<Guid>();
        rows.Clear();
        for (var i = 0; i < session.Lanes.Length; i++)
        {
            Lane lane = session.Lanes[i];
            alive.Add(lane.Id);
            rows[lane.Id] = i;
            if (!views.TryGetValue(lane.Id, out LaneHeaderView? view))
            {
                view = new LaneHeaderView(controller, lane);
                views[lane.Id] = view;
                Children.Add(view);
            }

            // The header is flagged as dragging when the controller's LaneDragOrigin names this
            // lane. It is flagged as selected when its id equals SelectedLaneId.
            view.Update(lane, counts.GetValueOrDefault(lane.Id), lane.Id == controller.SelectedLaneId, controller.LaneDragOrigin?.Item1 == lane.Id);
            // A locked controller disables every header. GripPressed also checks Locked on its
            // own.
            view.IsEnabled = !controller.Locked;
        }

        // ToList takes a snapshot of the stale ids first, because removing entries from views
        // while enumerating its keys would throw.
        foreach (Guid id in views.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            Children.Remove(views[id]);
            views.Remove(id);
        }

        // Both calls are needed: the height depends on the lane count, and the row positions may
        // change even when the count does not.
        InvalidateMeasure();
        InvalidateArrange();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (Control child in Children)
        {
            // Each header is measured at the fixed 134 px row height, whatever its content asks
            // for.
            child.Measure(new Size(availableSize.Width, 134));
        }

        // The width is a fixed 194 and the height is one row per lane, e.g. 5 lanes → 670.
        return new Size(194, rows.Count * 134);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (Control child in Children)
        {
            // Position comes from the rows map, not from the order in Children, so a reorder in
            // the session needs only a Sync and no reshuffling of children. A child without a row
            // entry is not arranged.
            if (child is LaneHeaderView view && rows.TryGetValue(view.LaneId, out var row))
            {
                view.Arrange(new Rect(0, row * 134, finalSize.Width, 134));
            }
        }

        return finalSize;
    }
}
