/*
 * Drives the App's views headless against a real StudioController built from the
 * NullAudioPlatform, a dispatcher that forwards to Avalonia's UI thread, and a user interaction
 * that declines everything. Each test builds a fresh controller, puts a view or sheet in a shown
 * window, changes the controller's state, and then calls Dispatcher.UIThread.RunJobs so posted
 * updates run before it inspects the visual tree. The assembly attribute points the headless test
 * framework at this class, which supplies BuildAvaloniaApp to start the App's own Application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WaveStudio.App.Dialogs;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(WaveStudio.Tests.AppViewTests))]

namespace WaveStudio.Tests;

/// <summary>
/// The App's views on a real <see cref="StudioController"/> over the NullAudioPlatform, in the
/// App's own Application (App.axaml and its theme resources), headless.
/// </summary>
public sealed class AppViewTests
{
    /// <summary>
    /// The headless test framework calls this static method on the type named by the assembly
    /// attribute to build the Application the tests run in.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<WaveStudio.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Each controller gets its own new temporary subdirectory for its paths, with autosave
    /// disabled.
    /// </summary>
    static StudioController Controller() =>
        new(new NullAudioPlatform(), new UiThread(), new NoAnswers(),
            new StudioPaths(Directory.CreateTempSubdirectory("wavestudio-app").FullName), autosave: false);

    /// <summary>
    /// Fails the test unless the brush is a solid-colour brush, then gives its colour for an exact
    /// comparison.
    /// </summary>
    static Color ColorOf(IBrush? brush) => Assert.IsAssignableFrom<ISolidColorBrush>(brush).Color;

    [AvaloniaFact]
    public void ExportSheetOpensAndClosesWithItsFlagInAStyledWindow()
    {
        var c = Controller();
        var owner = new Window();
        owner.Show();
        SheetPresenter.Attach(owner, c);

        c.OpenExport();
        // The sheet opens through posted work, so the jobs must run before the owned windows are
        // counted.
        Dispatcher.UIThread.RunJobs();
        var window = Assert.Single(owner.OwnedWindows.OfType<SheetWindow>());
        Assert.IsType<ExportSheet>(window.Sheet);
        // The sheet built its controls and filled them from the controller: the format picker
        // shows the controller's format.
        var format = window.GetVisualDescendants().OfType<Picker<WaveStudio.Core.IO.ExportFormat>>().Single();
        Assert.Equal(c.ExportFormat, format.Value);
        // PanelStyles.axaml loaded from avares://WaveStudio/Views/Panels/ and styles the hint.
        var hint = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Classes.Contains("hint"));
        Assert.Equal(Color.Parse("#8C9096"), ColorOf(hint.Foreground));

        // Clearing the flag is what closes the sheet; no direct close call is made.
        c.ShowExport = false;
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(owner.OwnedWindows.OfType<SheetWindow>());
    }

    [AvaloniaFact]
    public async Task InspectorShowsTheSelectedClipsRackAndFollowsTheTab()
    {
        var c = Controller();
        var inspector = new InspectorView { DataContext = c };
        var window = new Window { Content = inspector, Width = 320, Height = 700 };
        window.Show();
        // The application's theme resources (App.axaml → Themes/Brushes.axaml → Colors.axaml).
        Assert.Equal(Color.Parse("#1D1F21"), ColorOf(inspector.Background));

        await c.LoadDemo();
        // Relies on the demo session having at least two tracks.
        var clip = c.Session.Tracks[1];
        c.SelectClip(clip.Id);
        Dispatcher.UIThread.RunJobs();
        var effects = inspector.GetVisualDescendants().OfType<EffectsPanel>().Single();
        Assert.True(effects.IsVisible);
        Assert.Contains(effects.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == clip.Name && t.IsEffectivelyVisible);

        // Tab index 2 is expected to hide the effects panel and show the diagnostics panel.
        c.InspectorTab = 2;
        Dispatcher.UIThread.RunJobs();
        Assert.False(effects.IsVisible);
        Assert.True(inspector.GetVisualDescendants().OfType<DiagnosticsPanel>().Single().IsVisible);
    }

    [AvaloniaFact]
    public async Task DiagnosticsListShowsAFreshScanAndWhatAFixLeaves()
    {
        var c = Controller();
        var panel = new DiagnosticsPanel { DataContext = c };
        new Window { Content = panel, Width = 320, Height = 500 }.Show();
        var audio = StudioHarness.Tone(6, 200, 0.1);
        // Eight single-frame spikes of 0.9 on both channels, 33000 frames apart, from frame 24000
        // to frame 255000, are the clicks the scans should find.
        for (var i = 0; i < 8; i++) audio.Left[24000 + i * 33000] = audio.Right[24000 + i * 33000] = 0.9f;
        c.Session = new Session().AppendOnNewLane(new Track("Clip", audio, 0, 0));
        c.SelectClip(c.Session.Tracks[0].Id);
        c.Diagnostics.Kind = WaveStudio.Core.Diagnostics.DiagnosticKind.Clicks;
        var list = panel.GetVisualDescendants().OfType<ListBox>().Single();
        // More findings than the list shows at once, a second scan over the listed ones, a fix of
        // one, a fix of the rest: the rows are recycled each time.
        foreach (var (step, rows) in new (Func<Task>, int)[] { (() => c.ScanDiagnostics(), 8), (() => c.ScanDiagnostics(), 8),
            (() => { c.SelectFindings([c.Diagnostics.Findings[7].Id]); return c.FixDiagnostics(false); }, 7), (() => c.FixDiagnostics(true), 0) })
        {
            // Expected counts per step: 8 after the first scan, 8 after rescanning, 7 after fixing
            // only the eighth finding, and 0 after fixing all.
            await step();
            Dispatcher.UIThread.RunJobs();
            // Scrolling to the last item makes the list build rows beyond the first screen, so
            // recycled rows are exercised; it is skipped when the list is empty, where the index
            // would be -1.
            if (list.ItemCount > 0) list.ScrollIntoView(list.ItemCount - 1);
            Dispatcher.UIThread.RunJobs();
            Assert.Null(c.Error);
            Assert.Equal(rows, list.ItemCount);
        }
    }

    [AvaloniaFact]
    public async Task EssentialDuckingFollowsTheDialogueRole()
    {
        // The re-derived ducking is posted to the UI thread, as in the program.
        var c = Controller();
        // Two seconds of silence at 48 kHz, with noise copied in from frame 48000, so speech
        // starts one second in.
        var voice = new AudioData(new float[96000], new float[96000]);
        StudioHarness.Noise(0.5, 0.5).Left.CopyTo(voice.Left, 48000);
        StudioHarness.Noise(0.5, 0.5).Right.CopyTo(voice.Right, 48000);
        Track[] tracks = [new("Music", StudioHarness.Tone(2, 220, 0.3), 0, 0), new("Voice", voice, 0, 1), new("Room", new(new float[96000], new float[96000]), 0, 2)];
        c.Session = tracks.Aggregate(new Session(), (session, track) => session.AppendOnNewLane(track));
        // Reads the music track by id from the current session, because each edit replaces the
        // session.
        System.Collections.Immutable.ImmutableArray<AutomationPoint> Duck() => c.Session.TrackWithId(tracks[0].Id)!.VolumeEnvelope;
        async Task Idle(Task step)
        {
            await step;
            // Pumps UI jobs every 10 ms until the controller has no pending work and is not busy,
            // failing once 20000 ms of waits have passed.
            for (var waited = 0; c.HasPendingWork || c.Busy; waited += 10)
            {
                Assert.True(waited < 20000);
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(10);
            }
        }
        async Task Mark(int track, SoundType? type)
        {
            c.SelectClip(tracks[track].Id);
            // A null type resets the clip's essential sound instead of setting one.
            await Idle(type is { } t ? c.SetEssentialType(t) : c.ResetEssentialSound());
        }
        await Mark(0, SoundType.Music);
        await Idle(c.SetEssentialDucking(true));
        // With only music marked, turning ducking on reports that no track is marked as Dialogue.
        Assert.Equal("Приглушение: отметьте дорожку с речью как «Диалог»", c.Status);

        // The music ducks once a voice is marked Dialogue, and no longer once it isn't.
        await Mark(1, SoundType.Dialogue);
        // The duck point of -15 sits near one second, where the voice's noise begins.
        Assert.Contains(Duck(), p => p.Value == -15 && p.Time is > 0.9 and < 1.1);
        await Mark(1, null);
        Assert.Empty(Duck());
        // The Room track is all silence, so marking it Dialogue finds no speech and leaves the
        // music unducked.
        await Mark(2, SoundType.Dialogue);
        Assert.Equal("Речь под дорожками не найдена", c.Status);
        Assert.Empty(Duck());
    }

    sealed class UiThread : IUiDispatcher
    {
        /// <summary>
        /// Forwarding to Avalonia's dispatcher lets RunJobs in the tests execute what the
        /// controller posts.
        /// </summary>
        public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();
        public void Post(Action action) => Dispatcher.UIThread.Post(action);
    }

    /// <summary>Declines every question and picker.</summary>
    sealed class NoAnswers : IUserInteraction
    {
        public Task<IReadOnlyList<string>?> PickFilesToOpen(string title, IReadOnlyList<FileFilter> filters, bool multiple) => Task.FromResult<IReadOnlyList<string>?>(null);
        public Task<string?> PickFileToSave(string title, IReadOnlyList<FileFilter> filters, string suggestedName) => Task.FromResult<string?>(null);
        public Task<string?> PickFolder(string title, string acceptButton) => Task.FromResult<string?>(null);
        /// <summary>
        /// Answers every question with index 0, the first button.
        /// </summary>
        public Task<int> Ask(string message, string details, IReadOnlyList<string> buttons) => Task.FromResult(0);
        public Task<SaveChangesChoice> AskToSaveChanges(string message, string projectTitle) => Task.FromResult(SaveChangesChoice.Discard);
        public void Reveal(IReadOnlyList<string> paths) { }
        public bool OpenGuide() => false;
    }
}
