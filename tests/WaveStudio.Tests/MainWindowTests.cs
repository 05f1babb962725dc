/*
 * Builds the whole main window through App.App.CreateMainWindow, with a NullAudioPlatform,
 * settings kept in a fresh temporary folder and autosave off, and checks it headless. The tests
 * find its parts in the visual tree, switch the controller's modes and sheets, drop a file on it,
 * answer its close question and type into its number fields. They then read the result back from
 * both the controller and the controls. The controller finishes work on the thread pool and
 * updates controls through posted calls, so Until alternates dispatcher jobs with short waits
 * until a condition holds.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WaveStudio.App;
using WaveStudio.App.Controls;
using WaveStudio.App.Dialogs;
using WaveStudio.App.Services;
using WaveStudio.App.Timeline;
using WaveStudio.App.Views;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Audio;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;
using Xunit;

namespace WaveStudio.Tests;

/// <summary>The main window as <see cref="App.App.CreateMainWindow"/> builds it, headless.</summary>
public sealed class MainWindowTests
{
    static MainWindow Window(string folder)
    {
        // Each test passes its own folder, so stored window placement and settings never pass from
        // one test to another. The close test reopens its own folder on purpose.
        var window = App.App.CreateMainWindow(new NullAudioPlatform(), new StudioPaths(folder), autosave: false);
        window.Show();
        return window;
    }

    /// <summary>
    /// Single fails if the part is absent or appears more than once.
    /// </summary>
    static T Part<T>(Window window) where T : Avalonia.Visual => window.GetVisualDescendants().OfType<T>().Single();

    /// <summary>Runs posted work until the condition holds (the controller works on the thread pool).</summary>
    static async Task Until(Func<bool> condition)
    {
        // Polls at most 500 rounds of 10 ms, about five seconds, before the final assertion fails.
        for (var i = 0; i < 500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task AssemblesItsPartsAndSwitchesTheWorkspace()
    {
        var window = Window(Directory.CreateTempSubdirectory("wavestudio-main").FullName);
        var c = window.Controller;
        Part<HeaderBar>(window);
        Part<EditorToolbar>(window);
        Part<BrowserPanel>(window);
        Part<TransportBar>(window);
        Part<SelectionBar>(window);
        Part<FooterBar>(window);
        Part<Menu>(window);
        // The inspector is bound to the same controller the window exposes.
        Assert.Same(c, Part<InspectorView>(window).DataContext);
        // The empty state shows until a session is loaded and is gone once the demo opens.
        Part<EmptyState>(window);

        await c.LoadDemo();
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(window.GetVisualDescendants().OfType<EmptyState>());
        Part<TimelineView>(window);

        // Mixer mode puts the mixer in place of the timeline.
        c.SwitchMode(EditorMode.Mixer);
        Dispatcher.UIThread.RunJobs();
        Part<MixerView>(window);
        Assert.Empty(window.GetVisualDescendants().OfType<TimelineView>());

        // The analysis toggle shows the spectrum of the selected clip.
        var spectrum = Part<SpectrumGraph>(window);
        // In mixer mode with analysis off, the spectrum graph exists but is hidden.
        Assert.False(spectrum.IsEffectivelyVisible);
        c.SwitchMode(EditorMode.Waveform);
        c.ShowAnalysis = true;
        await Until(() => spectrum.Values.Length > 0);
        Assert.True(spectrum.IsEffectivelyVisible);
        // A clip removed while its analysis runs leaves nothing calculating.
        c.Session = new Session().AppendOnNewLane(new Track("Long", StudioHarness.Tone(120), 0, 0));
        c.SelectClip(c.Session.Tracks[0].Id);
        await Until(() => c.AnalysisCalculating);
        c.RemoveClip();
        // Waiting for no pending work at all, not just the analysis flag, shows the analysis of
        // the removed clip has ended too.
        await Until(() => !c.HasPendingWork);
        Assert.False(c.AnalysisCalculating);
    }

    [AvaloniaFact]
    public async Task AudioFileDroppedOnTheWindowOpensAsAClip()
    {
        var folder = Directory.CreateTempSubdirectory("wavestudio-main").FullName;
        var file = Path.Combine(folder, "tone.wav");
        // Writes 4800 silent stereo frames as 16-bit WAV.
        AudioIO.Write(new AudioData(new float[4800], new float[4800]), file, ExportFormat.Wav16);
        var window = Window(folder);
        var data = new DataTransfer();
        // The file item comes from the window's storage provider, as a real drop would carry it.
        data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(file)))!));

        window.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, window, default, KeyModifiers.None));
        await Until(() => !window.Controller.Session.Tracks.IsEmpty);
        // The clip takes the file name without its extension.
        Assert.Equal("tone", window.Controller.Session.Tracks[0].Name);
    }

    [AvaloniaFact]
    public void TopWindowIsTheOpenSheet()
    {
        var window = Window(Directory.CreateTempSubdirectory("wavestudio-main").FullName);
        // With no sheet open, the main window is the top one. Opening the time and pitch sheet
        // puts a SheetWindow on top, and closing it gives the main window back.
        Assert.Same(window, window.TopWindow);
        window.Controller.ShowTimePitch = true;
        Dispatcher.UIThread.RunJobs();
        var sheet = Assert.IsType<SheetWindow>(window.TopWindow);
        Assert.IsType<TimePitchSheet>(sheet.Sheet);
        window.Controller.ShowTimePitch = false;
        Dispatcher.UIThread.RunJobs();
        Assert.Same(window, window.TopWindow);
    }

    [AvaloniaFact]
    public async Task ClosingWithUnsavedChangesAsksThenKeepsThePlacement()
    {
        var folder = Directory.CreateTempSubdirectory("wavestudio-main").FullName;
        var window = Window(folder);
        var c = window.Controller;
        await c.LoadDemo();
        c.AddMarker();
        // Adding a marker to the loaded demo marks the project unsaved, so closing must ask.
        Assert.True(c.Dirty);
        // The width of 1111 is checked after reopening, to show the placement was stored on close.
        window.Width = 1111;

        // Cancel keeps the window open.
        window.Close();
        Dispatcher.UIThread.RunJobs();
        // Cancel keeps the window open, so the next close asks again.
        Answer(window, Loc.L("Отмена"));
        Assert.True(window.IsVisible);

        window.Close();
        Dispatcher.UIThread.RunJobs();
        Answer(window, Loc.L("Не сохранять"));
        Assert.False(window.IsVisible);

        var next = App.App.CreateMainWindow(new NullAudioPlatform(), new StudioPaths(folder), autosave: false);
        // A new window over the same folder restores the width stored when the first one closed.
        WindowPlacement.Restore(next);
        Assert.Equal(1111, next.Width);
    }

    [AvaloniaFact]
    public void ANumberConfirmedWithEnterIsTheOneShownAndUsed()
    {
        var window = Window(Directory.CreateTempSubdirectory("wavestudio-main").FullName);
        var c = window.Controller;
        c.Session = new Session().AppendOnNewLane(new Track("Clip", StudioHarness.Tone(2), 0, 0));
        c.SelectClip(c.Session.Tracks[0].Id);
        c.Selection = new ClosedRange(0.1, 1);
        // Tab 1 of the inspector holds the gain field used below.
        c.InspectorTab = 1;
        Dispatcher.UIThread.RunJobs();
        NumberField Field(Func<NumberField, bool> which) => window.GetVisualDescendants().OfType<NumberField>().First(which);
        // Focuses the field, selects all, types the text and confirms with Enter, then runs the
        // controller's posted refresh.
        void Type(NumberField field, string text)
        {
            field.Focus();
            field.SelectAll();
            window.KeyTextInput(text);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Dispatcher.UIThread.RunJobs();
        }

        // The inspector's gain field hands its value to the controller, which refreshes it on a
        // posted call: the box shows the typed number, and leaving it keeps that number, also
        // after an old value with more decimals than the box shows.
        var gain = Field(f => Avalonia.Automation.AutomationProperties.GetName(f) == EditActionInfo.Title(EditAction.Gain));
        // 1.25 goes in first, so -6 replaces an older value with more decimals than the box shows.
        Type(gain, "1.25");
        Type(gain, "-6");
        Assert.Equal(-6, NumberField.Parse(gain.Text!));
        // After the refresh the whole text is still selected, as it is on focus.
        Assert.Equal(gain.Text, gain.SelectedText);
        window.FocusManager!.ClearFocus();
        Assert.Equal(-6, c.GainAmount);

        // Focus passing through a box that shows fewer decimals than its value has changes nothing.
        c.Selection = new ClosedRange(0.12345, 1);
        Dispatcher.UIThread.RunJobs();
        // The first number field inside the selection bar is its start.
        var start = Field(f => f.FindAncestorOfType<SelectionBar>() is not null);
        start.Focus();
        window.FocusManager!.ClearFocus();
        Assert.Equal(new ClosedRange(0.12345, 1), c.Selection);

        // The selection bar's start, then Clear selection: the hidden box brings no selection back.
        Type(start, "0.3");
        Assert.Equal(new ClosedRange(0.3, 1), c.Selection);
        // Clearing the selection hides the start box; clearing focus from it afterwards must not
        // commit its old text.
        c.ClearSelection();
        Dispatcher.UIThread.RunJobs();
        window.FocusManager!.ClearFocus();
        Assert.Null(c.Selection);
    }

    /// <summary>Presses the button of the question open over the window.</summary>
    static void Answer(Window window, string button)
    {
        // The question is the only owned window. Its prompt text is checked before the button
        // whose text equals the button argument is clicked.
        var question = Assert.Single(window.OwnedWindows);
        Assert.Contains(question.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == Loc.L("Сохранить изменения в проекте?"));
        question.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == button)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
