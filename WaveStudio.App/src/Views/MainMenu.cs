using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using WaveStudio.App.Dialogs;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views;

/// <summary>
/// The main menu and the window's keys, from one table of <see cref="MenuCommand"/>s: the jobs that
/// have no button of their own, the usual editing commands and the shortcuts the toolbars announce.
/// </summary>
/// <remarks>
/// A command's gesture shows beside its item and is bound on the window together with its
/// <see cref="MenuCommand.Extra"/> gestures, unless it is <see cref="MenuCommand.ShowOnly"/>. While a
/// text box has focus only the <see cref="MenuCommand.InText"/> commands take their keys; the rest
/// leave them to the text.
/// </remarks>
public static class MainMenu
{
    /// <summary>The controller properties that the items' titles, enabled and checked states read.</summary>
    private static readonly string[] States =
    [
        "CanNewProject", "CanOpen", "CanSave", "CanExport", "CanExportMarkerCsv", "CanBatch", "CanUndo", "CanRedo",
        "UndoTitle", "RedoTitle", "CanCopy", "CanPaste", "CanEdit", "CanSelectAll", "CanSplit", "CanAddMarker",
        "CanClearEnvelopes", "TimelineTool", "SelectedLane", "CanMoveLaneUp", "CanMoveLaneDown", "CanToggleAutoCrossfade",
        "AutoCrossfade", "CanBounce", "CanGenerate", "CanInsertSilence", "CanApplyChannelOperation", "CanMatchLoudness",
        "CanOpenAutoDuck", "CanTimePitch", "CanPlay", "PlayButtonTitle", "CanStop", "CanSeekToStart", "CanToggleLoop",
        "Loop", "Metronome", "CanSwitchMode", "EditorMode", "SpectralView", "CanZoomIn", "CanZoomOut",
        "CanZoomToSelection", "ShowBrowser", "ShowInspector", "CanToggleEnvelopes", "ShowEnvelopes", "Snapping"
    ];

    /// <summary>The menu for the top of the window; the window gets the commands' keys.</summary>
    public static Menu Build(StudioController controller, Window window)
    {
        var c = controller;
        const KeyModifiers Ctrl = KeyModifiers.Control, Shift = KeyModifiers.Shift, Alt = KeyModifiers.Alt;
        static KeyGesture Press(Key key, KeyModifiers modifiers = KeyModifiers.None) => new(key, modifiers);
        static MenuItem Sub(string title, params Control[] items) => new() { Header = title, ItemsSource = items };
        static Separator Line() => new();
        void SelectLane(int offset)
        {
            // The move happens only when the neighbouring lane exists. For example, index 0 with
            // offset -1 gives -1, and nothing happens. With no lane selected, or no index found,
            // nothing happens either.
            if (c.Session.LaneIndex(c.SelectedLane?.Id) is { } index && index + offset >= 0 && index + offset < c.Session.Lanes.Length)
                c.SelectLane(c.Session.Lanes[index + offset].Id);
        }
        // Each mode item is checked only while it is the current mode, so exactly one of the three
        // shows a check.
        MenuItem Mode(EditorMode mode) => Item(new(() => mode.Title(), () => c.SwitchMode(mode), () => c.CanSwitchMode, () => c.EditorMode == mode));
        // The tool items have no Can, so they are always enabled. Their keys carry no modifier.
        MenuItem Tool(TimelineTool tool, Key key) =>
            Item(new(() => tool.Title(), () => c.TimelineTool = tool, null, () => c.TimelineTool == tool, Press(key), false));
        MenuItem Sheet(ProcessingSheet sheet, Func<bool> can) =>
            Item(new(() => StudioController.ProcessingSheetTitle(sheet), () => c.OpenProcessingSheet(sheet), can));

        // Its items are filled in by the watch below whenever RecentDocuments changes.
        var recent = new MenuItem { Header = Loc.L("Недавние документы") };
        var menu = new Menu
        {
            ItemsSource = new Control[]
            {
                Sub(Loc.L("Файл"),
                    Item(new(() => Loc.L("Новый проект"), () => c.NewProject(), () => c.CanNewProject, null, Press(Key.N, Ctrl))),
                    Item(new(() => Loc.L("Открыть аудио или проект"), () => c.OpenPanel(), () => c.CanOpen, null, Press(Key.O, Ctrl))),
                    recent,
                    Line(),
                    Item(new(() => Loc.L("Сохранить проект"), () => c.SaveProject(), () => c.CanSave, null, Press(Key.S, Ctrl))),
                    Item(new(() => Loc.L("Сохранить проект как…"), () => c.SaveProjectAs(), () => c.CanSave, null, Press(Key.S, Ctrl | Shift))),
                    Line(),
                    Item(new(() => Loc.L("Экспорт аудио"), c.OpenExport, () => c.CanExport, null, Press(Key.E, Ctrl))),
                    Item(new(() => Loc.L("Экспорт маркеров в CSV"), () => c.ExportMarkerCsv(), () => c.CanExportMarkerCsv)),
                    Item(new(() => Loc.L("Пакетная обработка"), () => c.OpenEffectsSheet(EffectsSheet.Batch), () => c.CanBatch)),
                    Line(),
                    Item(new(() => Loc.L("Настройки"), () => ShowSettings(c, window)))),
                Sub(Loc.L("Правка"),
                    Item(new(() => c.UndoTitle, c.Undo, () => c.CanUndo, null, Press(Key.Z, Ctrl), false)),
                    Item(new(() => c.RedoTitle, c.Redo, () => c.CanRedo, null, Press(Key.Z, Ctrl | Shift), false,
                        Extra: [Press(Key.Y, Ctrl)])),
                    Line(),
                    Item(new(() => Loc.L("Вырезать"), c.Cut, () => c.CanCopy, null, Press(Key.X, Ctrl), false)),
                    Item(new(() => Loc.L("Копировать фрагмент"), () => c.Copy(), () => c.CanCopy, null, Press(Key.C, Ctrl), false)),
                    Item(new(() => Loc.L("Вставить фрагмент"), c.Paste, () => c.CanPaste, null, Press(Key.V, Ctrl), false)),
                    Item(new(() => EditAction.Delete.Title(), () => c.Edit(EditAction.Delete), () => c.CanEdit, null,
                        Press(Key.Delete), false, Extra: [Press(Key.Back)])),
                    Item(new(() => Loc.L("Выделить всё"), c.SelectAll, () => c.CanSelectAll, null, Press(Key.A, Ctrl), false)),
                    Line(),
                    Item(new(() => Loc.L("Разделить в позиции курсора"), c.Split, () => c.CanSplit, null, Press(Key.K, Ctrl), false)),
                    Item(new(() => Loc.L("Добавить маркер"), c.AddMarker, () => c.CanAddMarker, null, Press(Key.M), false)),
                    Item(new(() => Loc.L("Очистить огибающие"), c.ClearEnvelopes, () => c.CanClearEnvelopes)),
                    Item(new(() => Loc.L("Убрать нарастание и затухание"), () => { if (c.SelectedTrack is { } clip) c.RemoveFades(clip.Id); }, () => c.CanClearEnvelopes)),
                    Line(),
                    Tool(TimelineTool.Move, Key.V),
                    Tool(TimelineTool.Select, Key.T),
                    Tool(TimelineTool.Razor, Key.R)),
                Sub(Loc.L("Дорожки"),
                    Item(new(() => Loc.L("Выбрать дорожку выше"), () => SelectLane(-1), () => c.SelectedLane is not null, null, Press(Key.Up), false)),
                    Item(new(() => Loc.L("Выбрать дорожку ниже"), () => SelectLane(1), () => c.SelectedLane is not null, null, Press(Key.Down), false)),
                    Item(new(() => Loc.L("Переместить дорожку выше"), () => c.MoveSelectedLane(-1), () => c.CanMoveLaneUp, null,
                        Press(Key.Up, Ctrl | Alt), false)),
                    Item(new(() => Loc.L("Переместить дорожку ниже"), () => c.MoveSelectedLane(1), () => c.CanMoveLaneDown, null,
                        Press(Key.Down, Ctrl | Alt), false)),
                    Line(),
                    Item(new(() => Loc.L("Автоматический кроссфейд"), c.ToggleAutoCrossfade, () => c.CanToggleAutoCrossfade, () => c.AutoCrossfade)),
                    Item(new(() => Loc.L("Свести в новую дорожку"), () => c.Bounce(), () => c.CanBounce))),
                Sub(Loc.L("Обработка"),
                    Sheet(ProcessingSheet.Tone, () => c.CanGenerate),
                    Sheet(ProcessingSheet.Noise, () => c.CanGenerate),
                    Sheet(ProcessingSheet.Silence, () => c.CanInsertSilence),
                    Line(),
                    Sheet(ProcessingSheet.Width, () => c.CanApplyChannelOperation),
                    Sheet(ProcessingSheet.Center, () => c.CanApplyChannelOperation),
                    Sub(Loc.L("Каналы"), [.. StudioController.MenuChannelOperations.Select(operation =>
                        Item(new(() => operation.Title, () => c.ApplyChannelOperation(operation), () => c.CanApplyChannelOperation)))]),
                    Line(),
                    Item(new(() => Loc.L("Сопоставить громкость"), c.OpenMatchLoudness, () => c.CanMatchLoudness)),
                    Item(new(() => Loc.L("Автоприглушение под речью"), () => c.OpenAutoDuck(), () => c.CanOpenAutoDuck)),
                    Item(new(() => Loc.L("Скорость и тон"), c.OpenTimePitch, () => c.CanTimePitch))),
                Sub(Loc.L("Воспроизведение"),
                    Item(new(() => c.PlayButtonTitle, () => c.PlayPause(), () => c.CanPlay, null, Press(Key.Space), false,
                        Extra: [Press(Key.L)])),
                    Item(new(() => Loc.L("Остановить"), c.Stop, () => c.CanStop, null, Press(Key.K), false)),
                    Line(),
                    Item(new(() => Loc.L("В начало"), c.SeekToStart, () => c.CanSeekToStart, null, Press(Key.Home), false)),
                    Item(new(() => Loc.L("В конец"), () => c.Seek(c.Session.Duration), () => c.CanSeekToStart, null, Press(Key.End), false)),
                    Item(new(() => Loc.L("Назад на 1 с"), () => c.Seek(c.Playhead - 1), () => c.CanSeekToStart, null,
                        Press(Key.Left), false, Extra: [Press(Key.J)])),
                    Item(new(() => Loc.L("Вперёд на 1 с"), () => c.Seek(c.Playhead + 1), () => c.CanSeekToStart, null, Press(Key.Right), false)),
                    Line(),
                    Item(new(() => Loc.L("Повтор"), c.ToggleLoop, () => c.CanToggleLoop, () => c.Loop)),
                    Item(new(() => Loc.L("Метроном при воспроизведении"), c.ToggleMetronome, null, () => c.Metronome))),
                Sub(Loc.L("Вид"),
                    Mode(EditorMode.Waveform), Mode(EditorMode.Multitrack), Mode(EditorMode.Mixer),
                    Item(new(() => Loc.L("Спектр"), () => c.SpectralView = !c.SpectralView, () => c.EditorMode != EditorMode.Mixer, () => c.SpectralView)),
                    Line(),
                    Item(new(() => Loc.L("Увеличить"), c.ZoomIn, () => c.CanZoomIn, null, Press(Key.OemPlus, Ctrl), false,
                        Extra: [Press(Key.Add, Ctrl)])),
                    Item(new(() => Loc.L("Уменьшить"), c.ZoomOut, () => c.CanZoomOut, null, Press(Key.OemMinus, Ctrl), false,
                        Extra: [Press(Key.Subtract, Ctrl)])),
                    Item(new(() => Loc.L("Масштаб по выделению"), c.ZoomToSelection, () => c.CanZoomToSelection, null,
                        Press(Key.OemPlus, Ctrl | Alt), false)),
                    Item(new(() => Loc.L("Показать весь проект"), c.ZoomToFit, null, null, Press(Key.D0, Ctrl), false,
                        Extra: [Press(Key.NumPad0, Ctrl)])),
                    Line(),
                    Item(new(() => Loc.L("Файлы, маркеры и история"), () => c.ShowBrowser = !c.ShowBrowser, null, () => c.ShowBrowser)),
                    Item(new(() => Loc.L("Панель эффектов"), () => c.ShowInspector = !c.ShowInspector, null, () => c.ShowInspector)),
                    Item(new(() => Loc.L("Огибающие громкости и панорамы"), () => c.ShowEnvelopes = !c.ShowEnvelopes,
                        () => c.CanToggleEnvelopes, () => c.ShowEnvelopes)),
                    Item(new(() => Loc.L("Привязка к краям и маркерам"), () => c.Snapping = !c.Snapping, null, () => c.Snapping)))
            }
        };

        // Items are searched depth first, so submenu commands get keys too. Each gesture, the main
        // one first and then any extras, gets its own binding. Commands marked ShowOnly display a
        // gesture but bind nothing here.
        foreach (var item in Items(menu))
            if (item.Tag is MenuCommand { Gesture: { } gesture, ShowOnly: false } command)
                foreach (var each in (command.Extra ?? []).Prepend(gesture))
                    window.KeyBindings.Add(new KeyBinding { Gesture = each, Command = new KeyCommand(command, window) });

        // A change raises many of the names at once; the items are brought up to date once after them.
        var watch = new Watch(c);
        var pending = false;
        // A change can raise many of these names at once; the pending flag lets only the first
        // post a refresh, and later names in the same burst are absorbed by it.
        watch.On(() =>
        {
            if (pending) return;
            pending = true;
            // The flag is cleared before the refresh, so a change raised while the items refresh
            // posts one more pass instead of being lost.
            Dispatcher.UIThread.Post(() => { pending = false; Refresh(menu); });
        }, States);
        watch.On(() =>
        {
            // The whole list is rebuilt on each change, and the old items are dropped. These items
            // carry no gesture, so not having passed through the binding loop above costs nothing.
            recent.ItemsSource = (Control[])
            [
                .. c.RecentDocuments.Select(path => Item(new(() => Path.GetFileName(path), () => c.OpenRecent(path), () => c.CanOpen))),
                Line(),
                Item(new(() => Loc.L("Очистить список"), c.ClearRecentDocuments))
            ];
            // With no recent documents the submenu is disabled, and «Очистить список» with it.
            recent.IsEnabled = !c.RecentDocuments.IsEmpty;
            // Item never sets a header. Without this refresh the new items would stay untitled
            // until the next change to one of the States names.
            Refresh(recent);
        }, nameof(c.RecentDocuments));
        // Disposing the watch on close stops the controller from calling into a menu that is gone.
        window.Closed += (_, _) => watch.Dispose();
        // The first pass gives every item its title and states. Before it, the headers are empty.
        Refresh(menu);
        return menu;
    }

    /// <summary>An item for the command; <see cref="Refresh"/> keeps its title and states.</summary>
    private static MenuItem Item(MenuCommand command)
    {
        // The command kept in Tag is how Refresh and the key binding loop find it again. A check
        // box appears only when the command supplies Checked.
        var item = new MenuItem
        {
            Tag = command,
            InputGesture = command.Gesture,
            ToggleType = command.Checked is null ? MenuItemToggleType.None : MenuItemToggleType.CheckBox
        };
        item.Click += (_, _) => command.Run();
        return item;
    }

    /// <summary>Every item under the parent, submenus included.</summary>
    private static IEnumerable<MenuItem> Items(ItemsControl parent) =>
        parent.Items.OfType<MenuItem>().SelectMany(item => Items(item).Prepend(item));

    /// <summary>Brings the items' titles and enabled and checked states in line with their commands.</summary>
    private static void Refresh(ItemsControl parent)
    {
        foreach (var item in Items(parent))
            if (item.Tag is MenuCommand command)
            {
                // Titles pass through Menus.Title so that underscores in names such as file names
                // stay visible.
                item.Header = Menus.Title(command.Title());
                // A missing Can counts as enabled, and a missing Checked counts as unchecked.
                item.IsEnabled = command.Can?.Invoke() ?? true;
                item.IsChecked = command.Checked?.Invoke() ?? false;
            }
    }

    /// <summary>The settings in a window of their own over the main window; «Готово» closes it.</summary>
    private static void ShowSettings(StudioController controller, Window owner)
    {
        // The width is fixed while the height follows the content, up to 900.
        var window = new Window { Title = Loc.L("Настройки"), Width = 520, SizeToContent = SizeToContent.Height, MaxHeight = 900, DataContext = controller };
        SheetWindow.ApplyLook(window);
        window.Content = new SettingsView(window.Close);
        SheetWindow.FitToScreen(window, owner);
        // ShowDialog is not awaited; this method returns while the settings window is still open.
        window.ShowDialog(owner);
    }

    /// <summary>
    /// A command's key: taken only while the command is enabled and, unless it works in text, no
    /// text box has focus; otherwise the key goes on to the focused control.
    /// </summary>
    private sealed class KeyCommand(MenuCommand command, Window window) : ICommand
    {
        /// <summary>
        /// The state is read afresh in CanExecute at each press, so there is never a change to
        /// announce.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        /// <summary>
        /// With no focus manager, no text box counts as focused. Can is read at each press, so a
        /// disabled command lets the key through.
        /// </summary>
        public bool CanExecute(object? parameter) =>
            (command.InText || window.FocusManager?.GetFocusedElement() is not TextBox) && (command.Can?.Invoke() ?? true);

        public void Execute(object? parameter) => command.Run();
    }
}
