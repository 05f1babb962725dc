using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform.Storage;
using WaveStudio.App.Dialogs;
using WaveStudio.App.Services;
using WaveStudio.App.Theme;
using WaveStudio.App.Timeline;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;
using DockSide = Avalonia.Controls.Dock;

namespace WaveStudio.App.Views;

/// <summary>
/// The studio window: menu, header and toolbar on top; files on the left, the inspector on the
/// right; the workspace in the middle over the spectrum and the selection bar; transport and
/// status below. Closing asks to keep unsaved work, then ends the program.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly Watch watch;
    private readonly Watch transport;
    private readonly Border centre = new();
    private IWorkspace? workspace;
    /// <summary>Set once the controller agreed to let the session go; the close then goes through.</summary>
    private bool closeAllowed;
    private KeyBinding[] keysAside = [];

    public StudioController Controller { get; }

    /// <summary>The system is ending the session: the window closes without asking.</summary>
    public bool SessionEnding { get; set; }

    /// <summary>The window a question or picker goes over: the newest open sheet, else this window.</summary>
    public Window TopWindow => (Window?)OwnedWindows.OfType<SheetWindow>().LastOrDefault(w => w.IsVisible) ?? this;

    public MainWindow(StudioController c)
    {
        Controller = c;
        watch = new(c);
        transport = new(c.Transport);
        Width = 1280;
        Height = 800;
        MinWidth = 960;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Paint.Background;
        // The inspector's panels use the sheets' text and button classes.
        Styles.Add(new StyleInclude(new Uri("avares://WaveStudio/"))
        { Source = new Uri("avares://WaveStudio/Views/Panels/PanelStyles.axaml") });

        var browser = new Border
        {
            Child = new BrowserPanel(c, watch), BorderBrush = Paint.Line, BorderThickness = new(0, 0, 1, 0)
        };
        var inspector = new Border
        {
            Child = new InspectorView { DataContext = c, Width = 340 }, BorderBrush = Paint.Line,
            BorderThickness = new(1, 0, 0, 0)
        };
        var spectrum = new SpectrumGraph();
        var analysis = new Border
        {
            Height = 150, Background = Paint.Panel, BorderBrush = Paint.Line, BorderThickness = new(0, 1, 0, 0),
            Child = spectrum
        };
        var errorText = UI.Label("", 11, Paint.Orange);
        var error = new Border
        {
            Background = Paint.Raised, Padding = new(12, 4),
            Child = new DockPanel
            {
                Children = { UI.Dock(UI.Tool("xmark", Loc.L("Закрыть"), () => c.Error = null), DockSide.Right), errorText }
            }
        };
        var middle = new DockPanel
        {
            Children =
            {
                UI.Dock(error, DockSide.Top),
                UI.Dock(new SelectionBar(c, watch), DockSide.Bottom),
                UI.Dock(analysis, DockSide.Bottom),
                centre
            }
        };
        Content = new DockPanel
        {
            Children =
            {
                UI.Dock(MainMenu.Build(c, this), DockSide.Top),
                UI.Dock(new HeaderBar(c, watch), DockSide.Top),
                UI.Dock(UI.HLine(), DockSide.Top),
                UI.Dock(new EditorToolbar(c, watch, PopupOpen), DockSide.Top),
                UI.Dock(UI.HLine(), DockSide.Top),
                UI.Dock(new FooterBar(c, watch), DockSide.Bottom),
                UI.Dock(UI.HLine(), DockSide.Bottom),
                UI.Dock(new TransportBar(c, watch, transport, PopupOpen), DockSide.Bottom),
                UI.Dock(UI.HLine(), DockSide.Bottom),
                UI.Dock(browser, DockSide.Left),
                UI.Dock(inspector, DockSide.Right),
                middle
            }
        };

        watch.On(() => Title = $"{c.WindowSubtitle} — Wave Studio", nameof(c.WindowSubtitle));
        watch.On(() => browser.IsVisible = c.ShowBrowser, nameof(c.ShowBrowser));
        watch.On(() => inspector.IsVisible = c.ShowInspector, nameof(c.ShowInspector));
        watch.On(() =>
        {
            analysis.IsVisible = c.ShowAnalysis;
            spectrum.Values = c.AnalysisReport?.Spectrum ?? default;
        }, nameof(c.ShowAnalysis), nameof(c.AnalysisReport));
        // A sheet that shows the error itself takes it from the strip.
        watch.On(() =>
        {
            errorText.Text = c.Error;
            error.IsVisible = !string.IsNullOrEmpty(c.Error) && !c.SheetShowsError;
        }, nameof(c.Error), nameof(c.SheetShowsError));
        watch.On(ShowWorkspace, nameof(c.Session), nameof(c.EditorMode));

        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = Files(e).Count > 0 && !c.Locked ? DragDropEffects.Copy : DragDropEffects.None);
        AddHandler(DragDrop.DropEvent, (_, e) =>
            e.DragEffects = Files(e) is { Count: > 0 } files && c.Drop(files) ? DragDropEffects.Copy : DragDropEffects.None);
    }

    /// <summary>
    /// The start screen while the session has no clips, the mixer in its mode, else the timeline;
    /// the view replaced stops listening.
    /// </summary>
    private void ShowWorkspace()
    {
        var c = Controller;
        var kind = c.Session.Tracks.IsEmpty ? typeof(EmptyState)
            : c.EditorMode == EditorMode.Mixer ? typeof(MixerView) : typeof(TimelineView);
        if (workspace?.GetType() == kind) return;
        workspace?.Detach();
        workspace = kind == typeof(EmptyState) ? new EmptyState(c)
            : kind == typeof(MixerView) ? new MixerView(c) : new TimelineView(c);
        centre.Child = (Control)workspace;
    }

    /// <summary>
    /// While a toolbar flyout is open its fields take the keys: the window's shortcuts are set
    /// aside until it closes.
    /// </summary>
    private void PopupOpen(bool open)
    {
        if (open && KeyBindings.Count > 0)
        {
            keysAside = [.. KeyBindings];
            KeyBindings.Clear();
        }
        else if (!open)
        {
            KeyBindings.AddRange(keysAside);
            keysAside = [];
        }
    }

    private static List<string> Files(DragEventArgs e) =>
        e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList() ?? [];

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel) return;
        if (!SessionEnding && !closeAllowed)
        {
            e.Cancel = true;
            _ = AskToClose();
            return;
        }
        WindowPlacement.Save(this);
    }

    private async Task AskToClose()
    {
        if (!await Controller.AllowDiscard()) return;
        closeAllowed = true;
        Close();
    }

    /// <summary>
    /// The program runs until shut down explicitly: the closed window ends it, unless the system
    /// is already ending the session.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        workspace?.Detach();
        watch.Dispose();
        transport.Dispose();
        if (!SessionEnding && Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }
}
