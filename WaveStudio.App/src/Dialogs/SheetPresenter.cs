/*
 * Keeps sheet windows in step with controller flags. Attach creates one Presenter per controller
 * and drops it when the owner window closes. The Presenter listens to the controller and its
 * Diagnostics state, and when a sheet-related property changes it posts one Sync to the UI thread.
 * Sync compares the ids from Wanted with the windows it has open, closes the ones no longer wanted
 * and opens the new ones.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>
/// Поднимает и опускает окна <see cref="SheetWindow"/> вслед за состоянием
/// контроллера. Контролы выставляют флаг — окно возникает, флаг снят — окно
/// закрывается.
/// </summary>
public static class SheetPresenter
{
    /// <summary>
    /// One entry per controller; Attach adds it and the owner's Closed handler removes it.
    /// </summary>
    private static readonly Dictionary<StudioController, Presenter> presenters = [];

    public static void Attach(Window owner, StudioController controller)
    {
        // A second Attach for the same controller returns here, so no second Presenter or Closed
        // handler is added.
        if (presenters.ContainsKey(controller))
            return;
        presenters[controller] = new Presenter(owner, controller);
        owner.Closed += (_, _) =>
        {
            // Detach unsubscribes from the controller, so a controller that outlives its window
            // stops driving this Presenter.
            if (presenters.Remove(controller, out var presenter))
                presenter.Detach();
        };
    }

    /// <summary>
    /// Какие окна должны быть видны в этом состоянии контроллера.
    /// </summary>
    public static IEnumerable<(string Id, Func<SheetContent> Make)> Wanted(
        StudioController c)
    {
        if (c.ShowExport)
            yield return ("export", static () => new ExportSheet());
        if (c.ShowTimePitch)
            yield return ("time-pitch", static () => new TimePitchSheet());
        if (c.ShowAutoDuck)
            yield return ("auto-duck", static () => new AutoDuckSheet());
        if (c.ShowMatchLoudness)
            yield return ("match-loudness", static () => new MatchLoudnessSheet());
        if (c.EffectsSheet is { } effects)
            yield return ($"effects-{effects}", effects switch
            {
                EffectsSheet.SaveFavorite => static () => new SaveFavoriteSheet(),
                EffectsSheet.ManageFavorites => static () => new ManageFavoritesSheet(),
                _ => static () => new BatchSheet()
            });
        if (c.Diagnostics.Sheet is { } processing)
            yield return ($"processing-{processing}", () =>
                new ProcessingSheetContent(processing));
    }

    private sealed class Presenter
    {
        private readonly Window owner;
        private readonly StudioController controller;
        private readonly Dictionary<string, SheetWindow> open = [];
        /// <summary>
        /// True while a Sync is posted but hasn't run yet.
        /// </summary>
        private bool scheduled;

        public Presenter(Window owner, StudioController controller)
        {
            this.owner = owner;
            this.controller = controller;
            controller.PropertyChanged += Changed;
            controller.Diagnostics.PropertyChanged += Changed;
            // Also schedules a Sync at construction, so sheets already flagged when Attach runs
            // get shown.
            Schedule();
        }

        public void Detach()
        {
            controller.PropertyChanged -= Changed;
            controller.Diagnostics.PropertyChanged -= Changed;
        }

        private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes that can alter Wanted trigger a pass; other property changes are
            // ignored.
            if (e.PropertyName is nameof(StudioController.ShowExport)
                or nameof(StudioController.ShowTimePitch)
                or nameof(StudioController.ShowAutoDuck)
                or nameof(StudioController.ShowMatchLoudness)
                or nameof(StudioController.EffectsSheet)
                or nameof(DiagnosticsState.Sheet))
                Schedule();
        }

        private void Schedule()
        {
            // Several changes raised before the dispatcher runs lead to a single Sync.
            if (scheduled)
                return;
            scheduled = true;
            Dispatcher.UIThread.Post(() =>
            {
                // Cleared before Sync so a change raised during Sync schedules another pass.
                scheduled = false;
                Sync();
            });
        }

        private void Sync()
        {
            var wanted = SheetPresenter.Wanted(controller).ToList();
            // The stale keys are copied into a list first because the loop removes entries from
            // open.
            foreach (var key in open.Keys.Where(k =>
                         !wanted.Any(w => w.Id == k)).ToList())
            {
                var stale = open[key];
                // The entry is removed before Close, so the window's own Closed handler finds
                // nothing left to remove.
                open.Remove(key);
                stale.ClosedByController = true;
                stale.Close();
            }
            foreach (var (key, make) in wanted)
                if (!open.ContainsKey(key))
                {
                    // make() builds fresh content each time a window opens; content is not reused
                    // after a close.
                    var window = new SheetWindow(controller, make());
                    open[key] = window;
                    window.Closed += (_, _) =>
                    {
                        // ReferenceEquals keeps a late Closed event from removing a newer window
                        // that has since opened under the same key.
                        if (open.TryGetValue(key, out var w) && ReferenceEquals(w, window))
                            open.Remove(key);
                    };
                    // Окно немодальное, поверх владельца.
                    SheetWindow.FitToScreen(window, owner);
                    // Sync goes on and may open several windows in one pass, all owned by the
                    // same window.
                    window.Show(owner);
                }
        }
    }
}
