/*
 * Shows the controller's favorite effect chains as a list of editable rows and sends each row's
 * rename, replace, append and delete actions back to the controller. Build creates the fixed
 * layout and assigns the fields that Refresh later reads. Refresh syncs the view with c.Favorites.
 * It keeps one FavoriteRow per favorite Id in rowViews, drops cache entries for Ids that are gone,
 * and swaps the row panel's children only when the row order or membership has changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>
/// Библиотека избранных цепочек эффектов: список с переименованием, удалением и
/// командами «Заменить цепочку клипа» / «Добавить в конец цепочки».
/// </summary>
public sealed class ManageFavoritesSheet : SheetContent
{
    public override string Title => Loc.L("Избранные цепочки эффектов");
    public override double SheetWidth => 540;

    public override void Dismiss(StudioController controller) => controller.CloseEffectsSheet();

    private readonly StackPanel rows = new() { Spacing = 0 };
    /// <summary>
    /// Rows are cached by favorite Id, so a row and its TextBox survive refreshes and a name the
    /// user is typing is not lost.
    /// </summary>
    private readonly Dictionary<Guid, FavoriteRow> rowViews = [];
    private ScrollViewer list = null!;
    private TextBlock empty = null!;
    private Button saveCurrent = null!;

    protected override void Build(StudioController c)
    {
        empty = Ui.Text(Loc.L("Пока пусто. Настройте цепочку эффектов клипа и выберите «Эффекты → Сохранить цепочку в избранное…»."),
            12, PanelBrushes.Secondary);

        list = new ScrollViewer { Content = rows, MinHeight = 220, MaxHeight = 420,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var card = new Border { Child = list, Background = PanelBrushes.Panel, CornerRadius = new CornerRadius(6),
            ClipToBounds = true };

        saveCurrent = Ui.Button(Loc.L("Сохранить текущую цепочку…"), () => c.OpenEffectsSheet(EffectsSheet.SaveFavorite));

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                Ui.Text(Title, 14, weight: FontWeight.SemiBold),
                empty,
                card,
                Buttons(saveCurrent, Default(Loc.L("Готово"), c.CloseEffectsSheet, accent: true)),
            },
        };
        // The card Border is stored in Tag so that Refresh can hide or show the whole card, not
        // just the scroll viewer inside it.
        list.Tag = card;
    }

    protected override void Refresh(StudioController c)
    {
        // The empty-state text and the card are never visible at the same time: exactly one of
        // them is shown.
        bool any = !c.Favorites.IsEmpty;
        empty.IsVisible = !any;
        ((Control)list.Tag!).IsVisible = any;
        saveCurrent.IsEnabled = c.CanSaveFavorite;

        var children = new List<Control>();
        foreach (var f in c.Favorites)
        {
            // A favorite seen for the first time gets a new row, and a known Id reuses its
            // existing row.
            if (!rowViews.TryGetValue(f.Id, out var row))
                rowViews[f.Id] = row = new FavoriteRow(c, f.Id);
            row.Show(f, c.Locked);
            children.Add(row);
        }
        // ToList takes a snapshot of the Ids to remove before the dictionary is changed. Example:
        // favorites A and B with cached rows A, B and C remove only C.
        foreach (Guid gone in rowViews.Keys.Where(id => !c.Favorites.Any(f => f.Id == id)).ToList())
            rowViews.Remove(gone);

        // Порядок строк меняется только при переупорядочении/добавлении.
        if (!children.SequenceEqual(rows.Children))
        {
            // This runs only when SequenceEqual, which compares row instances, finds a difference,
            // so refreshes with an unchanged order leave the visual tree alone.
            rows.Children.Clear();
            rows.Children.AddRange(children);
        }
    }

    /// <summary>Строка библиотеки: название (правка по месту), сводка, действия.</summary>
    private sealed class FavoriteRow : Border
    {
        public FavoriteRow(StudioController controller, Guid id)
        {
            c = controller;
            this.id = id;

            name = new TextBox { Classes = { "plain" }, FontSize = 12, FontWeight = FontWeight.Medium,
                MinHeight = 0, Watermark = Loc.L("Название") };
            Ui.AutomationHelp(name, Loc.L("Название"));
            // Enter and losing focus both commit the name through Rename.
            name.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Rename(); };
            name.LostFocus += (_, _) => Rename();

            summary.MaxLines = 2;
            summary.TextTrimming = TextTrimming.CharacterEllipsis;

            var apply = Ui.Button(Loc.L("Заменить"), () =>
            {
                // Passing false replaces the selected clip's chain with this favorite.
                if (favorite is not null) c.ApplyFavorite(favorite, false);
            }, false, false, true, help: Loc.L("Заменить цепочку выбранного клипа"));
            var append = Ui.Button(Loc.L("Добавить"), () =>
            {
                // Passing true appends the favorite's effects to the end of the clip's chain.
                if (favorite is not null) c.ApplyFavorite(favorite, true);
            }, false, false, true, help: Loc.L("Добавить эффекты в конец цепочки (не более 8)"));
            // Delete uses the captured id, so it does not need the favorite snapshot that Show
            // sets.
            var delete = Ui.IconButton(PanelIcon.Trash, Loc.L("Удалить из избранного"),
                () => c.DeleteFavorite(id), size: 13);
            actions = Ui.HStack(6, apply, append, delete);

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(actions, 1);
            actions.VerticalAlignment = VerticalAlignment.Center;
            actions.Margin = new Thickness(8, 0, 0, 0);
            grid.Children.Add(Ui.VStack(3, name, summary));
            grid.Children.Add(actions);

            Child = grid;
            Padding = new Thickness(10, 7);
            BorderBrush = PanelBrushes.Line;
            BorderThickness = new Thickness(0, 0, 0, 1);
        }

        private readonly StudioController c;
        private readonly Guid id;
        private readonly TextBox name;
        private readonly TextBlock summary = Ui.Text("", 10, PanelBrushes.Secondary);
        private readonly Control actions;
        private EffectFavorite? favorite;

        /// <summary>Обновляет строку под актуальный снимок избранного; правка названия не трогается.</summary>
        public void Show(EffectFavorite favorite, bool locked)
        {
            this.favorite = favorite;
            // While the box has focus, the stored name is not written back, so an edit in progress
            // survives a refresh.
            if (!name.IsFocused) name.Text = favorite.Name;
            summary.Text = favorite.Slots.IsEmpty ? Loc.L("Без эффектов") : StudioController.ChainSummary(favorite.Slots);
            // When locked, the whole row is disabled, including the name box and all three
            // actions.
            IsEnabled = !locked;
        }

        private void Rename()
        {
            // favorite is null until the first Show call, and no rename is possible before then.
            if (favorite is null) return;
            // A name that is empty or only whitespace, such as "  ", trims to length 0, so the box
            // reverts to the stored name and RenameFavorite is not called.
            if ((name.Text ?? "").Trim().Length == 0) { name.Text = favorite.Name; return; }
            // The untrimmed text is passed to RenameFavorite.
            c.RenameFavorite(id, name.Text!);
        }
    }
}
