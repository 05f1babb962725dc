using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using WaveStudio.App.Logic;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;
using static WaveStudio.Core.Loc;

namespace WaveStudio.App.Views.Panels;

/// <summary>The selected track's effect rack.</summary>
public sealed class EffectsPanel : ControllerView
{
    private readonly Button star;
    private readonly ToolButton bypass;

    // Header, refreshed from the selected track.
    private readonly Border dot;
    private readonly TextBlock name;

    // The rack.
    private readonly StackPanel slots;
    private readonly ScrollViewer scroll;

    // Footer.
    private readonly TextBlock active, mode;
    private readonly Button flatten;

    // With no track selected the whole rack is replaced, not just hidden, so
    // an empty selection reads as something rather than as a frozen chain.
    private readonly DockPanel withTrack;
    private readonly Control noTrack;

    // Slot views survive rebuilds, so a dialog opened from one isn't torn
    // away by unrelated changes.
    private readonly Dictionary<Guid, RackSlotView> slotViews = [];
    private readonly List<Control> emptyRows = [];

    // The star's flyout is cleared and refilled when the favorites or the
    // rack's emptiness change — and its items are what run when clicked.
    private readonly MenuFlyout favoritesMenu = new() { Placement = PlacementMode.BottomEdgeAlignedRight };

    // The favorites the star was filled for, and whether the rack had
    // effects — the two things its Save item depends on.
    private (System.Collections.Immutable.ImmutableArray<EffectFavorite> Favorites, bool HasEffects)? menuState;

    // The track whose slot views are shown.
    private Guid? shownTrack;

    // The controller the panel last saw, for the star's favorites menu.
    private StudioController? controller;

    public EffectsPanel()
    {
        dot = Ui.Dot(PanelBrushes.Accent, 5);
        name = Ui.Text("", 12, null, Avalonia.Media.FontWeight.Medium, false, false, true);
        slots = new StackPanel();
        active = Ui.Text("", 9, PanelBrushes.Secondary, Avalonia.Media.FontWeight.Normal, true, false, false);
        mode = Ui.Text("", 9, PanelBrushes.Secondary, Avalonia.Media.FontWeight.Normal, true, false, false);

        // Saves the rack, recalls a favorite — the rack's favorites, not the
        // clip's own effects.
        star = new Button
        {
            Classes = { "plain" },
            Width = 28,
            Height = 26,
            Content = PanelIcons.Make(PanelIcon.Star, PanelBrushes.Text, 15, 1.4),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        ToolTip.SetTip(star, L("Избранные цепочки эффектов"));
        Ui.AutomationHelp(star, L("Избранные цепочки эффектов"));
        star.Flyout = favoritesMenu;

        // The bypass switch reads the selected track when clicked and does nothing if none is
        // selected.
        bypass = new ToolButton(PanelIcon.Power, L("Обход всей цепочки"),
            () => { var t = controller?.SelectedTrack; if (t != null) { controller!.ToggleRackBypass(t.Id); } }, PanelBrushes.Accent, active: false);

        Grid.SetColumn(star, 1);
        Grid.SetColumn(bypass, 2);
        star.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Height = 42,
            Margin = new Avalonia.Thickness(12, 0),
            Children =
            {
                Ui.Section(L("ЦЕПОЧКА ЭФФЕКТОВ")),
                star,
                bypass,
            },
        };

        name.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        Grid.SetColumn(name, 1);
        var target = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Avalonia.Thickness(12),
            Children =
            {
                dot,
                name,
            },
        };
        scroll = new ScrollViewer { Content = slots, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        Grid.SetColumn(mode, 1);
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Avalonia.Thickness(12),
            Children = { active, mode },
        };

        // "Apply to sound" — enabled only when the rack can be flattened.
        flatten = new Button
        {
            Content = Ui.Label(PanelIcon.Checkmark, L("Применить к звуку"), PanelBrushes.Text, 11),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 0, 14),
        };
        flatten.Click += (_, _) => controller?.FlattenRack();

        withTrack = new DockPanel();
        var footerBlock = Ui.VStack(0, Ui.Divider(), footer, flatten);
        DockPanel.SetDock(target, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(footerBlock, Avalonia.Controls.Dock.Bottom);
        withTrack.Children.Add(target);
        withTrack.Children.Add(footerBlock);
        // The scroll viewer is added last so the DockPanel gives it the space left between the
        // target row and the footer.
        withTrack.Children.Add(scroll);

        noTrack = new TextBlock
        {
            Text = L("Клип не выбран"), FontSize = 12, Foreground = PanelBrushes.Secondary, Margin = new Avalonia.Thickness(20),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };

        var root = new DockPanel { Background = PanelBrushes.Panel };
        var top = Ui.VStack(0, header, Ui.Divider());
        DockPanel.SetDock(top, Avalonia.Controls.Dock.Top);
        root.Children.Add(top);
        // Both states share one panel and only visibility changes, so switching between them keeps
        // each control tree intact.
        root.Children.Add(new Panel { Children = { withTrack, noTrack } });
        Content = root;
    }

    /// <summary>
    /// Build only records the controller; the content is filled in by Refresh.
    /// </summary>
    protected override void Build(StudioController c) => controller = c;

    protected override void Refresh(StudioController c)
    {
        controller = c;
        // Locking disables the whole panel, including the star's menu and every slot row.
        IsEnabled = !c.Locked;
        var track = c.SelectedTrack;
        // The star and bypass act on the selected track, so they are hidden together with the rack
        // when nothing is selected.
        star.IsVisible = bypass.IsVisible = track != null;
        withTrack.IsVisible = track != null;
        noTrack.IsVisible = track == null;

        if (track == null)
        {
            // Dropping the views here means reselecting any track later builds fresh views for it
            // rather than reusing stale ones.
            slotViews.Clear();
            slots.Children.Clear();
            // Clearing the shown track forces the next selected track through the reset below,
            // including the scroll offset, even if it is the same track as before.
            shownTrack = null;
            return;
        }

        // The star's flyout is ours to refill, so it rebuilds when the
        // favorites or the rack emptiness — which gates Save — changes.
        var state = (c.Favorites, HasEffects: !track.Rack.IsEmpty);
        // The tuple compares the favorites array and the emptiness flag, so the flyout is refilled
        // only when one of them differs, not on every refresh.
        if (!menuState.HasValue || menuState.Value != state)
        {
            menuState = state;
            FillFavoritesMenu(favoritesMenu);
        }

        // A different track means different views.
        if (shownTrack != track.Id)
        {
            slotViews.Clear();
            shownTrack = track.Id;

            // Its scroll position was the other track's.
            scroll.Offset = default;
        }

        // The switch shows as active while the chain is running, that is, when it is not bypassed.
        bypass.Active = !track.RackBypassed;
        dot.Background = PanelBrushes.Track(track.Color);
        name.Text = track.Name;

        // The top eight slots — occupied by their views, the rest by empty
        // rows built once and kept, which is what keeps each row's flyout
        // open across rebuilds.
        var children = new List<Control>();
        for (var i = 0; i < track.Rack.Length; i++)
        {
            var slot = track.Rack[i];
            // Views are keyed by slot id rather than position, so moving a slot reuses its view
            // and only its index and count change through Show.
            if (!slotViews.TryGetValue(slot.Id, out var view))
            {
                slotViews[slot.Id] = view = new RackSlotView(c, track.Id, slot.Id);
            }

            view.Show(slot, i, track.Rack.Length);
            children.Add(view);
        }

        // Views of slots no longer in the rack are dropped.
        foreach (var id in slotViews.Keys.Where(id => !track.Rack.Any(s => s.Id == id)).ToList())
        {
            slotViews.Remove(id);
        }

        // Empty rows fill the rack up to eight slots; a rack of eight or more gets none, and a
        // longer rack still shows every slot view above.
        for (var i = track.Rack.Length; i < StudioController.RackLimit; i++)
        {
            // Empty rows are created lazily by index and kept for the panel's lifetime, so row i
            // always shows slot number i and is reused across tracks.
            while (emptyRows.Count <= i)
            {
                emptyRows.Add(EmptyRow(emptyRows.Count));
            }

            children.Add(emptyRows[i]);
        }

        // Rebuilding the children only when the sequence differs keeps unchanged rows attached, so
        // an open flyout or focus inside a row isn't lost on every refresh.
        if (!children.SequenceEqual(slots.Children))
        {
            slots.Children.Clear();
            slots.Children.AddRange(children);
        }

        active.Text = PanelText.RackActive(track);
        mode.Text = PanelText.RackMode(track);
        // Orange marks a bypassed rack so the footer stands out from its usual secondary color.
        mode.Foreground = track.RackBypassed ? PanelBrushes.Orange : PanelBrushes.Secondary;
        flatten.IsEnabled = c.CanFlattenRack;
    }

    /// <summary>An empty slot, with the flyout that picks its effect.</summary>
    private Control EmptyRow(int index)
    {
        var number = Ui.Text(PanelText.SlotNumber(index), 10, PanelBrushes.Tertiary, Avalonia.Media.FontWeight.Normal, true, false, false);
        number.Width = 20;

        var add = new Button
        {
            Classes = { "plain" },
            Content = Ui.Text(L("Добавить эффект"), 11),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Padding = new Avalonia.Thickness(4, 3),
        };

        var pick = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };

        // Equalizer presets come first, then a separator, then the processing cases; every empty
        // row builds its own copy of this menu.
        foreach (var preset in EffectPresetInfo.All.Where(EffectPresetInfo.IsEqualizer))
        {
            pick.Items.Add(AddItem(preset));
        }

        pick.Items.Add(new Avalonia.Controls.Separator());

        foreach (var preset in EffectPresetInfo.ProcessingCases)
        {
            pick.Items.Add(AddItem(preset));
        }

        add.Flyout = pick;

        Grid.SetColumn(add, 1);
        add.Margin = new Avalonia.Thickness(9, 0, 0, 0);
        add.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Height = 39,
            Margin = new Avalonia.Thickness(12, 0),
            Children =
            {
                number,
                add,
            },
        };

        return Ui.VStack(0, row, Ui.Divider());
    }

    private MenuItem AddItem(EffectPreset preset)
    {
        var item = new MenuItem { Header = EffectPresetInfo.Title(preset) };
        // The controller is read at click time, so a row built under one controller adds to
        // whichever one the panel last saw.
        item.Click += (_, _) => controller?.AddRackEffect(preset);
        return item;
    }

    /// <summary>
    /// Refills the star's menu: saving the rack as a favorite, applying a
    /// saved favorite, organizing favorites and batch processing.
    /// </summary>
    private void FillFavoritesMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        // With no controller yet, the menu is left empty rather than holding items with nowhere to
        // send their clicks.
        if (controller is not { } c)
        {
            return;
        }

        // Save is enabled only when the selected track's rack has at least one effect; the enabled
        // state is fixed when the menu is filled, which is why Refresh tracks rack emptiness.
        var save = new MenuItem { Header = L("Сохранить цепочку в избранное…"), IsEnabled = c.SelectedTrack is { Rack.IsEmpty: false } };
        save.Click += (_, _) => c.OpenEffectsSheet(EffectsSheet.SaveFavorite);
        menu.Items.Add(save);

        // The favorites separator and items are added only when there are favorites, so an empty
        // list leaves just Save, organize and batch.
        if (!c.Favorites.IsEmpty)
        {
            menu.Items.Add(new Avalonia.Controls.Separator());
            foreach (var favorite in c.Favorites)
            {
                var item = new MenuItem { Header = Menus.Title(favorite.Name) };
                // Each item captures its own favorite and the controller seen at fill time, so a
                // click applies that favorite even if the list has since changed.
                item.Click += (_, _) => c.ApplyFavorite(favorite, false);
                menu.Items.Add(item);
            }
        }

        menu.Items.Add(new Avalonia.Controls.Separator());
        var organize = new MenuItem { Header = L("Управление избранным…") };
        organize.Click += (_, _) => c.OpenEffectsSheet(EffectsSheet.ManageFavorites);
        var batch = new MenuItem { Header = L("Пакетная обработка…") };
        batch.Click += (_, _) => c.OpenEffectsSheet(EffectsSheet.Batch);
        menu.Items.Add(organize);
        menu.Items.Add(batch);
    }
}
