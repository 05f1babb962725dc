using WaveStudio.App.Logic;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core.Studio;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;

namespace WaveStudio.App.Dialogs;

/// <summary>
/// A modeless floating sheet — the window for the one-sheet-at-a-time rule, for the
/// hand-shaped ones. Titled, movable, with its own title bar (the main window goes chrome-less),
/// and owned by the main window: closes with it, stays above it, doesn't spawn a
/// second taskbar entry. An owned window keeps the parent active, so no scrim or modality is
/// needed — the main window stays fully interactive and every editor is live.
///
/// <para>Sized to its content, capped at the screen's working area: the measured height feeds back
/// into the window (a fixed height here would leave a second scrollbar inside the content).</para>
/// </summary>
public sealed class SheetWindow : Window
{
    private readonly StudioController controller;

    public SheetContent Sheet { get; }

    /// <summary>
    /// Whether something other than the title bar is closing this window. A claim actively opens
    /// a sheet with the title bar unmounted — the claim is the only way out from then, and can
    /// never be refused.
    /// </summary>
    public bool ClosedByController { get; set; }

    public SheetWindow(StudioController controller, SheetContent sheet)
    {
        this.controller = controller;
        Sheet = sheet;

        ApplyLook(this);
        Title = sheet.Title;
        Width = sheet.SheetWidth;
        // Only the height follows the content; the width stays at the sheet's own value so text
        // wraps instead of widening the window.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 900;
        sheet.DataContext = controller;    // Logic-class sheets command the controller through this
        Content = sheet;

        // Closing fires for every close path, including Alt+F4 and the title bar button;
        // cancelling here keeps the sheet open and skips Dismiss.
        Closing += (_, e) =>
        {
            // The controller sets this flag before closing, so a claim can always take the sheet
            // down even when the content would refuse.
            if (ClosedByController) return;                  // the claim is the way out: never refuse this
            if (!sheet.CanDismiss(controller))
            {
                e.Cancel = true;
                return;
            }
            // Dismiss runs only after CanDismiss agreed, so a refused close leaves the sheet's
            // state untouched.
            sheet.Dismiss(controller);
        };
    }

    /// <summary>
    /// Caps the window at the screen it's actually on. A fixed <c>MaxHeight</c> overflowed on the
    /// small display: the window runs off the bottom, and the title bar along with it — which, for
    /// the claims, is the sheet's only way out. The real frame height is only known once the window
    /// has laid out and its title bar exists, so the clamp runs then and again on every size change.
    /// </summary>
    public static void FitToScreen(Window window, Window owner)
    {
        // Falls back to the primary screen when the owner's screen can't be resolved; with no
        // screens at all the window keeps its current cap.
        var screen = owner.Screens.ScreenFromWindow(owner) ?? owner.Screens.Primary;
        if (screen is null) return;

        // WorkingArea and Position are in device pixels while sizes are in layout units; a zero or
        // negative scaling would break the conversion, so 1 stands in.
        var scaling = screen.Scaling > 0 ? screen.Scaling : 1;
        window.MaxHeight = DialogFit.MaxClientHeight(
            window.MaxHeight, screen.WorkingArea.Height, scaling);

        void Fit()
        {
            if (!window.IsVisible) return;
            // Before the platform reports a frame, the client bounds plus 40 units approximate the
            // title bar; at 1.5 scaling a 300-unit frame becomes 450 pixels.
            var frame = window.FrameSize
                        ?? new Size(window.Bounds.Width, window.Bounds.Height + DialogFit.TitleBar);
            var area = screen.WorkingArea;
            var (x, y) = DialogFit.Clamp(
                window.Position.X, window.Position.Y,
                (int)Math.Ceiling(frame.Width * scaling),
                (int)Math.Ceiling(frame.Height * scaling),
                area.X, area.Y, area.Width, area.Height);
            if (x != window.Position.X || y != window.Position.Y)
                window.Position = new PixelPoint(x, y);
        }

        // Posted rather than run inline, so the clamp sees the size and frame produced by the
        // layout pass that raised the event.
        window.Opened += (_, _) => Dispatcher.UIThread.Post(Fit);
        window.SizeChanged += (_, _) => Dispatcher.UIThread.Post(Fit);
    }

    public static void ApplyLook(Window window)
    {
        window.Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://WaveStudio/"))
        { Source = new Uri("avares://WaveStudio/Views/Panels/PanelStyles.axaml") });
        window.Background = SheetContent.SheetBackground;
        window.Foreground = PanelBrushes.Text;
        window.FontSize = 12;
        window.CanResize = false;
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        window.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape closes only if nothing inside already handled it, such as an edit box reverting,
        // and only when the sheet allows dismissal; otherwise the key passes on.
        if (!e.Handled && e.Key == Key.Escape && Sheet.CanDismiss(controller))
        {
            e.Handled = true;
            Close();
        }
    }
}
