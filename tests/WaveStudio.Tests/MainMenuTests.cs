/*
 * Builds the main menu over a StudioHarness controller in a headless Avalonia window and drives it
 * by raising Click events and pressing keys. Host, Items and Find give the tests each menu item by
 * its header, searching submenus too. The checks read the controller's state through the items'
 * IsEnabled and IsChecked. Changes made on the controller reach the menu only after
 * Dispatcher.UIThread.RunJobs runs the posted updates. Edits that run as background work are
 * awaited with h.Idle before checking.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WaveStudio.App.Dialogs;
using WaveStudio.App.Views;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;
using Xunit;

namespace WaveStudio.Tests;

/// <summary>The main menu and the window's keys over a real controller, headless.</summary>
public sealed class MainMenuTests
{
    static (Window Window, Menu Menu) Host(StudioHarness h)
    {
        // The TextBox beside the menu is the field the key test focuses to type into.
        var window = new Window { Width = 800, Height = 200 };
        var menu = MainMenu.Build(h.C, window);
        window.Content = new StackPanel { Children = { menu, new TextBox() } };
        window.Show();
        return (window, menu);
    }

    /// <summary>
    /// Walks submenus depth first, each item before its children; separators and other non-MenuItem
    /// entries are left out.
    /// </summary>
    static IEnumerable<MenuItem> Items(ItemsControl parent) =>
        parent.Items.OfType<MenuItem>().SelectMany(item => Items(item).Prepend(item));

    /// <summary>
    /// Single fails when a title is missing or appears twice.
    /// </summary>
    static MenuItem Find(Menu menu, string title) => Items(menu).Single(i => (string?)i.Header == title);

    /// <summary>
    /// Raises Click directly on the item, so a nested item works without opening its parent
    /// submenu.
    /// </summary>
    static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    [AvaloniaFact]
    public async Task ItemsFollowTheControllerAndReachIt()
    {
        using var h = new StudioHarness();
        var (window, menu) = Host(h);
        // Items tagged with a MenuCommand are the ones that run commands; submenus and other
        // entries lack the tag.
        var commands = Items(menu).Where(i => i.Tag is MenuCommand).ToList();
        // Every command item has its title, and the headers name each job once.
        Assert.All(commands, i => Assert.False(string.IsNullOrEmpty((string?)i.Header)));
        Assert.Equal(commands.Count, commands.Select(i => (string?)i.Header).Distinct().Count());
        // Undo is found by the controller's current title and is off before any edit.
        Assert.False(Find(menu, h.C.UndoTitle).IsEnabled);
        Assert.False(Find(menu, "Выделить всё").IsEnabled);
        Assert.False(Find(menu, "Свести в новую дорожку").IsEnabled);

        var clip = h.Load(StudioHarness.Tone(1))[0];
        // Loading updates the menu through a posted call, so jobs run before checking.
        Dispatcher.UIThread.RunJobs();
        Assert.True(Find(menu, "Свести в новую дорожку").IsEnabled);
        Click(Find(menu, "Выделить всё"));
        Assert.Equal(new ClosedRange(clip.Start, clip.End), h.C.Selection);

        // Deleting the first half second of the 1 s tone leaves 1 − 0.5 = 0.5 s.
        h.C.Selection = new ClosedRange(clip.Start, clip.Start + 0.5);
        Click(Find(menu, "Удалить фрагмент"));
        // The deletion runs as background work and is awaited before the posted menu update runs.
        await h.Idle();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(0.5, h.C.Session.Tracks[0].Audio.Duration, 3);
        Assert.True(Find(menu, h.C.UndoTitle).IsEnabled);

        // A checked item shows the controller's state and switches it.
        Click(Find(menu, "Мультитрек"));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(EditorMode.Multitrack, h.C.EditorMode);
        Assert.True(Find(menu, "Мультитрек").IsChecked);
        // Checking one mode item clears the other.
        Assert.False(Find(menu, "Волна").IsChecked);

        // Settings, which nothing else opens, come up in a window over the main one.
        Click(Find(menu, "Настройки"));
        Dispatcher.UIThread.RunJobs();
        // Settings open as a window owned by the main one, the only window it owns here.
        var settings = Assert.Single(window.OwnedWindows);
        Assert.IsType<SettingsView>(settings.Content);
    }

    [AvaloniaFact]
    public async Task GeneratorsAndRecentDocumentsReachTheController()
    {
        using var h = new StudioHarness();
        var (_, menu) = Host(h);
        Click(Find(menu, "Генерация тона"));
        // The tone item only opens the processing sheet. ApplyProcessingSheet then runs it, and
        // the generated audio lands on one new lane.
        Assert.Equal(ProcessingSheet.Tone, h.C.Diagnostics.Sheet);
        await h.C.ApplyProcessingSheet();
        await h.Idle();
        Assert.Single(h.C.Session.Lanes);

        // A saved project enters the recent list; the submenu opens it and clears it.
        await h.C.SaveProjectAs();
        Dispatcher.UIThread.RunJobs();
        var recent = Find(menu, "Недавние документы");
        Assert.True(recent.IsEnabled);
        // The recent submenu lists files by name only, without their folder.
        var name = Path.GetFileName(Assert.Single(h.C.RecentDocuments));
        Assert.Contains(Items(recent), i => (string?)i.Header == name);
        Click(Find(menu, "Очистить список"));
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(h.C.RecentDocuments);
        // An empty list disables the submenu.
        Assert.False(Find(menu, "Недавние документы").IsEnabled);
    }

    [AvaloniaFact]
    public async Task KeysReachTheControllerButNotWhileTyping()
    {
        using var h = new StudioHarness();
        var (window, _) = Host(h);
        // Each loaded tone sits on its own lane. With two lanes, one move down reverses their
        // order and a move up restores it.
        var lanes = h.Load(StudioHarness.Tone(1), StudioHarness.Tone(1)).Select(t => t.LaneId).ToArray();
        // Ctrl+Alt+↓ / ↑ move the selected lane, as its grip's tooltip says.
        window.KeyPress(Key.Down, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.ArrowDown, null);
        Assert.Equal(lanes.Reverse(), h.C.Session.Lanes.Select(l => (Guid?)l.Id));
        window.KeyPress(Key.Up, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.ArrowUp, null);
        Assert.Equal(lanes, h.C.Session.Lanes.Select(l => (Guid?)l.Id));
        // With no text box focused, plain m adds a marker and r picks the razor tool.
        window.KeyPress(Key.M, RawInputModifiers.None, PhysicalKey.M, "m");
        Assert.Single(h.C.Session.Markers);
        window.KeyPress(Key.R, RawInputModifiers.None, PhysicalKey.R, "r");
        Assert.Equal(TimelineTool.Razor, h.C.TimelineTool);

        // In a text box the plain keys are typed, not taken as commands.
        var text = window.GetLogicalDescendants().OfType<TextBox>().Single();
        text.Focus();
        window.KeyPress(Key.M, RawInputModifiers.None, PhysicalKey.M, "m");
        Assert.Single(h.C.Session.Markers);
        // Ctrl+Z also stays with the text box, so the marker is not undone.
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.Single(h.C.Session.Markers);

        window.FocusManager!.ClearFocus();
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        // Undo runs as controller work and is awaited before checking; Ctrl+Y then redoes it.
        await h.Idle();
        Assert.Empty(h.C.Session.Markers);
        window.KeyPress(Key.Y, RawInputModifiers.Control, PhysicalKey.Y, "y");
        Assert.Single(h.C.Session.Markers);
    }
}
