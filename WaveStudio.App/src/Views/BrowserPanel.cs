/*
 * Side panel that shows the session's clips, markers or undo history, one tab at a time, and
 * rebuilds its rows when watched studio state changes. The constructor builds the tab strip, a
 * scrolling list and a footer, then wires Refresh to session and history changes, Highlight to
 * selection changes, and enablement to the lock flag. Refresh builds a text signature of what the
 * current tab displays and skips the rebuild when it matches the previous one. Clip rows are kept
 * by id so a selection change only recolours rows. Every button and edit goes back through the
 * StudioController.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views;

public sealed class BrowserPanel : Border
{
    private readonly StudioController c;
    private readonly StackPanel list = new StackPanel { Spacing = 1, Margin = new Thickness(0, 5) };
    private readonly StackPanel footerButtons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock count = UI.Label("", 9, Paint.Secondary);
    /// <summary>
    /// Maps clip id to its row border; ClipRow fills it, Refresh clears it on every rebuild, and
    /// Highlight reads it.
    /// </summary>
    private readonly Dictionary<Guid, Avalonia.Controls.Border> clipRows = new();
    /// <summary>
    /// 0 shows clips, 1 shows markers, and any other value shows history.
    /// </summary>
    private int tab;
    /// <summary>
    /// Signature of the last rendered content; Refresh compares against it to avoid rebuilding
    /// unchanged rows.
    /// </summary>
    private string signature = "";

    public BrowserPanel(StudioController c, Watch watch)
    {
        this.c = c;
        Width = 184;
        Background = Paint.Panel;

        var tabsRow = new SegmentedControl
        {
            Items = new[] { Loc.L("Файлы"), Loc.L("Метки"), Loc.L("История") },
            IsSmall = true,
            SelectedIndex = 0,
            Margin = new Thickness(9)
        };
        // Clearing the signature forces the next Refresh to rebuild, because every computed
        // signature starts with a prefix letter and so never equals an empty string.
        tabsRow.Picked += index => { tab = index; signature = ""; Refresh(); };

        var footer = new DockPanel { Height = 36, Margin = new Thickness(8, 0) };
        footer.Children.Add(UI.Dock(count, Avalonia.Controls.Dock.Right));
        footer.Children.Add(footerButtons);

        Child = new DockPanel
        {
            Children =
            {
                UI.Dock(tabsRow, Avalonia.Controls.Dock.Top),
                UI.Dock(UI.HLine(), Avalonia.Controls.Dock.Top),
                UI.Dock(footer, Avalonia.Controls.Dock.Bottom),
                UI.Dock(UI.HLine(), Avalonia.Controls.Dock.Bottom),
                new ScrollViewer { Content = list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
            }
        };

        // Selection changes go only to Highlight, so selecting a clip recolours rows without
        // rebuilding the list.
        watch.On(Refresh, "Session", "UndoNames", "RedoNames");
        watch.On(Highlight, "SelectedId");
        watch.On(() => IsEnabled = !c.Locked, "Locked");
    }

    private void Refresh()
    {
        var s = c.Session;
        // Only the fields each tab displays go into the signature, so renaming a clip changes its
        // segment and causes a rebuild, while changes to fields not listed here do not. The "c",
        // "m" and "h" prefixes keep an empty clip list and an empty marker list from sharing a
        // signature.
        var sig = tab switch
        {
            0 => "c" + string.Join("|", s.Lanes.SelectMany(l => s.Clips(l.Id).Select(t => $"{t.Id}{t.Name}{t.Color}{l.Name}{t.Audio.Count}"))),
            1 => "m" + string.Join("|", s.Markers.Select(m => $"{m.Id}{m.Name}{m.Start}{m.End}")),
            _ => "h" + string.Join("|", c.UndoNames) + "#" + string.Join("|", c.RedoNames)
        };
        if (sig == signature) return;
        signature = sig;

        // All three collections are cleared together so clipRows never keeps rows left over from
        // an earlier build.
        list.Children.Clear();
        clipRows.Clear();
        footerButtons.Children.Clear();
        switch (tab)
        {
            case 0: // media
                if (s.Tracks.IsEmpty) list.Children.Add(Empty(Loc.L("Нет клипов")));
                foreach (var lane in s.Lanes)
                    foreach (var track in s.Clips(lane.Id))
                        list.Children.Add(ClipRow(track, lane));
                footerButtons.Children.Add(UI.Tool("plus", Loc.L("Добавить аудио"), () => c.OpenPanel()));
                count.Text = Loc.LP(s.Tracks.Length, "{0} клип|{0} клипа|{0} клипов");
                // Rebuilt rows start transparent, so the current selection is reapplied here
                // rather than waiting for a selection change.
                Highlight();
                break;
            case 1: // markers
                if (s.Markers.IsEmpty) list.Children.Add(Empty(Loc.L("Нет маркеров")));
                foreach (var marker in s.Markers) list.Children.Add(MarkerRow(marker));
                footerButtons.Children.Add(UI.Tool("bookmark", Loc.L("Добавить маркер"), c.AddMarker));
                count.Text = Loc.LP(s.Markers.Length, "{0} метка|{0} метки|{0} меток");
                break;
            default: // history
                History();
                var undo = UI.Tool("arrow.uturn.backward", Loc.L("Отменить"), c.Undo);
                var redo = UI.Tool("arrow.uturn.forward", Loc.L("Повторить"), c.Redo);
                // Undo and redo are disabled when their lists are empty, which keeps the footer in
                // step with the history rows.
                undo.IsEnabled = !c.UndoNames.IsEmpty;
                redo.IsEnabled = !c.RedoNames.IsEmpty;
                footerButtons.Children.Add(undo);
                footerButtons.Children.Add(redo);
                count.Text = Loc.LP(c.UndoNames.Length, "{0} шаг|{0} шага|{0} шагов");
                break;
        }
    }

    private static Control Empty(string text)
    {
        var label = UI.Label(text, 11, Paint.Secondary);
        label.Margin = new Thickness(18);
        return label;
    }

    private Avalonia.Controls.Control ClipRow(WaveStudio.Core.Model.Track track, Lane lane)
    {
        var icon = new IconView { Icon = "waveform", Width = 14, Height = 14, Foreground = Paint.Track(track.Color), VerticalAlignment = VerticalAlignment.Center };
        var texts = UI.Column(5,
            UI.Label(track.Name, 11, weight: Avalonia.Media.FontWeight.Medium),
            UI.Label(lane.Name + " · " + Texts.TimeLabel(track.Audio.Duration), 9, Paint.Secondary, mono: true));
        var top = new DockPanel { Children = { UI.Dock(icon, Avalonia.Controls.Dock.Left), texts } };
        texts.Margin = new Thickness(9, 0, 0, 0);
        var row = new Avalonia.Controls.Border
        {
            Child = top, Padding = new Thickness(10),
            Background = Brushes.Transparent, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        ToolTip.SetTip(row, Loc.L("Клип на дорожке «{0}». Двойной щелчок — открыть в редакторе «Волна»", lane.Name));
        // The id is copied into a local so the handler acts on this row's clip.
        var id = track.Id;
        row.PointerPressed += (_, e) =>
        {
            // Only a left press counts. Marking it handled stops it from going further up the
            // tree. A second click of the same press sequence opens the clip in the waveform
            // editor, and a single click just selects it.
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            if (e.ClickCount >= 2) c.OpenClipInWaveform(id); else c.SelectClip(id);
        };
        clipRows[track.Id] = row;
        return row;
    }

    private void Highlight()
    {
        // Each row is compared with SelectedId, so at most the matching row is painted raised and
        // all the others are reset.
        foreach (var (id, border) in clipRows)
            border.Background = id == c.SelectedId ? Paint.Raised : Brushes.Transparent;
    }

    private Avalonia.Controls.Control MarkerRow(SessionMarker marker)
    {
        var text = new EditableText { FontSize = 11 };
        text.Classes.Add("plain");
        text.Show(marker.Name);
        // Renames go through the controller and use the marker id captured when the row was built.
        text.Committed += name => c.RenameMarker(marker.Id, name);
        var content = UI.Column(4, text,
            UI.Label(Texts.TimeLabel(marker.Start), 9, Paint.Secondary, mono: true));
        content.Margin = new Thickness(7, 0);
        // Point markers (End is null) get a different icon from range markers.
        var go = UI.Flat(new IconView { Icon = marker.End is null ? "bookmark.fill" : "bookmark.square.fill", Width = 14, Height = 14, Foreground = Paint.Orange },
            () => c.GoToMarker(marker), Loc.L("Перейти к маркеру"));
        go.VerticalAlignment = VerticalAlignment.Center;
        var remove = UI.Flat(new IconView { Icon = "xmark", Width = 9, Height = 9, Foreground = Paint.Secondary },
            () => c.RemoveMarker(marker.Id), Loc.L("Удалить маркер"));
        remove.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel { Margin = new Thickness(10) };
        row.Children.Add(UI.Dock(go, Avalonia.Controls.Dock.Left));
        row.Children.Add(UI.Dock(remove, Avalonia.Controls.Dock.Right));
        row.Children.Add(content);
        return row;
    }

    /// <summary>
    /// Lists an origin row first, then the undo names in order with the last one marked current,
    /// then the pending redo entries.
    /// </summary>
    private void History()
    {
        var origin = HistoryButton("clock.arrow.circlepath", Loc.L("Начальное состояние"),
            Paint.Primary, Paint.Primary, 11, c.UndoAll);
        // The origin row undoes everything, so it is disabled when there is nothing to undo.
        origin.IsEnabled = !c.UndoNames.IsEmpty;
        list.Children.Add(origin);
        // Row i calls UndoTo(i). With three undo names, rows 0 to 2 appear and row 2 carries the
        // check mark.
        for (var i = 0; i < c.UndoNames.Length; i++)
        {
            var index = i;
            var current = i == c.UndoNames.Length - 1;
            list.Children.Add(HistoryButton(current ? "checkmark.circle.fill" : "circle", c.UndoNames[i],
                Paint.Accent, Paint.Primary, 10, () => c.UndoTo(index)));
        }
        // RedoNames is reversed, so its last element is shown first with one step. For RedoNames
        // [A, B, C], the rows read C, B, A and redo 1, 2 and 3 steps.
        var redo = System.Linq.Enumerable.Reverse(c.RedoNames).ToList();
        for (var i = 0; i < redo.Count; i++)
        {
            // The step count is copied per iteration so each lambda keeps its own value instead of
            // sharing the loop variable.
            var steps = i + 1;
            list.Children.Add(HistoryButton("arrow.uturn.forward", redo[i], Paint.Tertiary, Paint.Tertiary,
                10, () => c.RedoSteps(steps)));
        }
    }

    /// <summary>
    /// Builds a full-width, left-aligned flat button with an icon and a title that wraps to at most
    /// two lines.
    /// </summary>
    private static Button HistoryButton(string icon, string title, IBrush iconBrush, IBrush textBrush,
                                        double size, Action action)
    {
        var text = UI.Label(title, size, textBrush);
        text.TextWrapping = TextWrapping.Wrap;
        text.MaxLines = 2;
        text.Margin = new Thickness(7, 0, 0, 0);
        var row = new DockPanel
        {
            Children = { UI.Dock(new IconView { Icon = icon, Width = 13, Height = 13, Foreground = iconBrush }, Avalonia.Controls.Dock.Left), text }
        };
        var button = UI.Flat(row, action, null);
        button.Padding = new Thickness(10);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        return button;
    }
}
