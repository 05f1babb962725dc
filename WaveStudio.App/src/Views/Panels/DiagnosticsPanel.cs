using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Logic;
using WaveStudio.Core;
using WaveStudio.Core.Diagnostics;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views.Panels;

/// <summary>
/// The diagnostics panel: find clicks, clipping or silence in the selected clip / selection, inspect every issue, jump to it, and fix it.
/// </summary>
public sealed class DiagnosticsPanel : ControllerView
{
    /// <summary>
    /// This is null until Build or Refresh runs, so every handler set up in the constructor checks
    /// it first.
    /// </summary>
    private StudioController? c;

    // The detector picker and its parameters.
    private readonly Segmented<DiagnosticKind> kind;
    private readonly ContentControl parameters;
    // Remembered so the parameter block is rebuilt only when the kind or the silence action changes.
    private (DiagnosticKind kind, bool delete)? builtParameters;
    private ValueSlider? sensitivity;
    private ValueSlider? threshold;
    private ValueSlider? headroom;
    private ValueSlider? silenceThreshold;
    private ValueSlider? minDuration;
    private ValueSlider? keepPause;
    private TextBlock? minRun;
    private Segmented<bool>? silenceAction;

    private readonly TextBlock scope;
    private readonly Button scan;
    private readonly Button fixSelected;
    private readonly Button fixAll;

    // The findings list.
    private readonly TextBlock findingsTitle;
    private readonly TextBlock findingsClip;
    private readonly ListBox list;
    // The findings the list currently holds, and the track start they were scanned against: when neither changes,
    // a refresh leaves the list — and its scroll position — alone.
    private ImmutableArray<DiagnosticFinding> shownFindings = ImmutableArray<DiagnosticFinding>.Empty;
    /// <summary>
    /// NaN equals nothing, so the first Refresh always builds the rows, even when the findings are
    /// still empty.
    /// </summary>
    private double shownStart = double.NaN;
    private bool syncingSelection;

    public DiagnosticsPanel()
    {
        kind = new(DiagnosticKindInfo.All.Select(k => (k, DiagnosticKindInfo.Title(k))),
            k => { if (c is not null) c.Diagnostics.Kind = k; }, 11);
        parameters = new();
        scope = Ui.Hint("", 10);
        scope.MaxLines = 2;
        scope.TextTrimming = TextTrimming.CharacterEllipsis;
        scan = Ui.Button(Loc.L("Сканировать"), () => c?.ScanDiagnostics(), true, true, false, PanelIcon.WaveMagnifier,
            Loc.L("Найти проблемы в выбранном клипе или в выделении"));
        findingsTitle = Ui.Subhead("");
        findingsClip = Ui.Text("", 10, PanelBrushes.Secondary, FontWeight.Normal, false, false, true);

        list = new()
        {
            SelectionMode = SelectionMode.Multiple,
            MinHeight = 120,
            ItemTemplate = new FuncDataTemplate<FindingItem>((item, _) => item is null ? null : FindingRow(item))
        };
        // The rows wrap instead of widening the panel: a long clip name or a severity bar wider than the clip card would
        // otherwise push the horizontal scroller and hide its scrollbar.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Only the ids reach the controller. A null SelectedItems sends an empty selection.
        list.SelectionChanged += (_, _) => { if (!syncingSelection && c is not null) c.SelectFindings((list.SelectedItems?.OfType<FindingItem>().Select(i => i.Id)) ?? []); };
        fixSelected = Ui.Button(Loc.L("Исправить выбранное"), () => c?.FixDiagnostics(false), true, false, true);
        fixAll = Ui.Button(Loc.L("Исправить всё"), () => c?.FixDiagnostics(true), true, false, true);

        var head = Ui.VStack(12, Ui.Section(Loc.L("ДИАГНОСТИКА")), kind, parameters, scope, scan, Ui.Divider(0), Ui.Row(findingsTitle, findingsClip));
        head.Margin = new Thickness(0, 0, 0, 12);
        // The action buttons stay at the bottom; the findings list takes the rest of the panel and scrolls within itself.
        var buttons = Ui.VStack(6, fixSelected, fixAll);
        buttons.Margin = new Thickness(0, 12, 0, 0);
        var listBox = new Border { Child = list, Background = new SolidColorBrush(Color.FromArgb(102, 19, 20, 23)), CornerRadius = new CornerRadius(5), ClipToBounds = true };
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(head);
        root.Children.Add(buttons);
        // Added last, the list box takes whatever space the docked head and buttons leave.
        root.Children.Add(listBox);
        Content = new Border { Child = root, Background = PanelBrushes.PanelDim };
    }

    // MARK: Rows

    private static Control FindingRow(FindingItem item)
    {
        // The star column holds nothing and pushes the gauge to the right edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        var time = Ui.Text(item.Time, 10, null, FontWeight.Normal, true);
        var length = Ui.Text(item.Length, 10, PanelBrushes.Secondary, FontWeight.Normal, true);
        length.Margin = new Thickness(8, 0, 0, 0);
        // Severity gauge: a small bar filled to the finding's severity.
        var track = new Border { Width = 38, Height = 4, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Center };
        var fill = new Border
        {
            Width = 38 * Math.Max(0.08, Math.Min(1, item.Severity)), Height = 4, CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = item.Severity > 0.66 ? PanelBrushes.Red : item.Severity > 0.33 ? PanelBrushes.Orange : PanelBrushes.Accent
        };
        // The fill sits on top of the track in a plain Panel, and its left alignment makes it grow
        // from the left edge.
        var gauge = new Panel { Children = { track, fill }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
        ToolTip.SetTip(gauge, Loc.L("Выраженность"));
        Grid.SetColumn(length, 1);
        Grid.SetColumn(gauge, 3);
        grid.Children.Add(time);
        grid.Children.Add(length);
        grid.Children.Add(gauge);
        return grid;
    }

    // MARK: Refresh

    protected override void Build(StudioController controller) => c = controller;

    protected override void Refresh(StudioController controller)
    {
        c = controller;
        // While the controller is locked, the whole panel is disabled, including scanning and
        // fixing.
        IsEnabled = !controller.Locked;
        var d = controller.Diagnostics;
        kind.Value = d.Kind;

        // The parameter block is rebuilt only on a kind or silence-action change; otherwise values are only displayed, so
        // a slider whose value is arriving is not interrupted mid-drag.
        if (builtParameters is not (var builtKind, var builtDelete) || builtKind != d.Kind || builtDelete != d.SilenceDelete) BuildParameters(controller, d);
        var settings = d.Settings;
        if (sensitivity is not null) sensitivity.Value = settings.ClickSensitivity;
        if (threshold is not null) threshold.Value = settings.ClipThresholdDB;
        if (minRun is not null) minRun.Text = Loc.LP(settings.ClipMinRun, "Мин. длина: {0} отсч.|Мин. длина: {0} отсч.|Мин. длина: {0} отсч.");
        if (headroom is not null) headroom.Value = settings.DeclipHeadroomDB;
        if (silenceThreshold is not null) silenceThreshold.Value = settings.SilenceThresholdDB;
        if (minDuration is not null) minDuration.Value = settings.SilenceMinDuration;
        if (silenceAction is not null) silenceAction.Value = settings.SilenceDelete;
        if (keepPause is not null) keepPause.Value = settings.SilenceKeepPause;

        scope.Text = controller.DiagnosticsScopeText;
        scan.IsEnabled = controller.CanScanDiagnostics;

        findingsTitle.Text = controller.DiagnosticsFindingsTitle;
        findingsClip.Text = controller.DiagnosticsFindingsClip ?? "";

        // Turn the findings into rows only when they changed (a new scan, a toggle, a fix) or the track moved: a refresh
        // caused by something else must not reset the list's scroll position. The track start is part of the
        // comparison because the rows carry times relative to it.
        var origin = controller.Session.TrackWithId(d.TrackId)?.Start ?? 0;
        // ImmutableArray's != compares the backing arrays, so a new array with the same contents
        // still rebuilds the rows. The same backing array never does.
        if (d.Findings != shownFindings || origin != shownStart)
        {
            shownFindings = d.Findings;
            shownStart = origin;
            // Replacing ItemsSource drops the current selection and raises SelectionChanged.
            // Without the flag, an empty selection would be pushed to the controller and wipe
            // d.Selected before SyncSelection below could restore it.
            syncingSelection = true;
            // Row times come from the controller relative to the track start, which is why origin
            // is part of the change check.
            list.ItemsSource = d.Findings.Select(f => new FindingItem(f.Id, Texts.TimeLabel(controller.FindingTime(f)),
                StudioController.FindingLength(f), f.Severity)).ToList();
            syncingSelection = false;
        }
        // The selection is mirrored on every refresh, since it can change without the findings
        // changing.
        SyncSelection(d.Selected);

        fixSelected.IsEnabled = controller.CanFixSelectedFindings;
        fixAll.IsEnabled = controller.CanFixAllFindings;
    }

    /// <summary>
    /// Mirrors the controller's selected findings into the list without a selection loop.
    /// </summary>
    private void SyncSelection(ImmutableHashSet<Guid> selected)
    {
        // A set, so the comparison ignores the order of the rows; when it already matches, the
        // list is left as it is and raises no SelectionChanged.
        var current = list.SelectedItems?.OfType<FindingItem>().Select(i => i.Id).ToHashSet() ?? [];
        if (current.SetEquals(selected)) return;
        // Clearing and re-adding items raises SelectionChanged for each change. The flag keeps
        // these list-side events from echoing back into c.SelectFindings.
        syncingSelection = true;
        list.SelectedItems?.Clear();
        // Refresh always assigns a List<FindingItem>, so this matches once findings have been
        // shown. Before that there are no rows to select.
        if (list.ItemsSource is List<FindingItem> items)
            foreach (var item in items.Where(i => selected.Contains(i.Id))) list.SelectedItems?.Add(item);
        syncingSelection = false;
    }

    // MARK: Parameters

    private void BuildParameters(StudioController c, DiagnosticsState d)
    {
        // Every slider reference is cleared before the rebuild. Refresh's null checks then write
        // values only to the controls of the current kind.
        builtParameters = (d.Kind, d.SilenceDelete);
        keepPause = null;
        sensitivity = threshold = headroom = silenceThreshold = minDuration = null;
        minRun = null;
        silenceAction = null;

        var stack = new StackPanel { Spacing = 12 };
        switch (d.Kind)
        {
            case DiagnosticKind.Clicks:
                sensitivity = Param(Loc.L("Чувствительность"), 0, 1, PanelText.Percent, v => d.ClickSensitivity = v);
                stack.Children.Add(Ui.Hint(Loc.L("Щелчки восстанавливаются интерполяцией по соседним участкам (линейное предсказание)."), 10));
                break;
            case DiagnosticKind.Clipping:
                threshold = Param(Loc.L("Порог"), -6, 0, v => PanelText.F(v, 1) + " dBFS", v => d.ClipThresholdDB = v);
                minRun = Ui.Text("", 11);
                // The detector option's selector: how many samples in a row at the threshold count as clipping.
                var down = Ui.IconButton(PanelIcon.ChevronDown, Loc.L("Меньше"), () => d.ClipMinRun--, PanelBrushes.Text, 11);
                var up = Ui.IconButton(PanelIcon.ChevronUp, Loc.L("Больше"), () => d.ClipMinRun++, PanelBrushes.Text, 11);
                var selector = new Border { Child = Ui.HStack(0, down, up), Background = new SolidColorBrush(Color.FromRgb(58, 60, 64)), CornerRadius = new CornerRadius(5) };
                var minRunRow = Ui.Row(minRun, selector);
                ToolTip.SetTip(minRunRow, Loc.L("Сколько отсчётов подряд на пороге считается клиппингом"));
                stack.Children.Add(minRunRow);
                headroom = Param(Loc.L("Снизить громкость"), -12, 0, v => PanelText.F(v, 1) + " dB", v => d.DeclipHeadroomDB = v,
                    Loc.L("Запас по уровню: восстановленные пики выше 0 dBFS"));
                break;
            default:
                silenceThreshold = Param(Loc.L("Порог"), -90, -20, v => PanelText.F(v, 0) + " dBFS", v => d.SilenceThresholdDB = v);
                minDuration = Param(Loc.L("Мин. длительность"), 0.1, 5, v => Loc.L("{0} с", PanelText.F(v, 2)), v => d.SilenceMinDuration = v);
                // The action (delete / mute) as a two-state selector, with the pause option beneath it.
                silenceAction = new Segmented<bool>(
                    [(true, Loc.L("Удалить тишину")), (false, Loc.L("Заглушить"))],
                    delete => d.SilenceDelete = delete, 11);
                stack.Children.Add(silenceAction);
                // The pause slider exists only for the delete action. This is why builtParameters
                // also tracks SilenceDelete.
                if (d.SilenceDelete) keepPause = Param(Loc.L("Оставить паузу"), 0, 2, v => Loc.L("{0} с", PanelText.F(v, 2)),
                    v => d.SilenceKeepPause = v, Loc.L("Короткая пауза, которая остаётся на месте удалённой тишины"));
                break;
        }
        parameters.Content = stack;

        ValueSlider Param(string title, double min, double max, Func<double, string> display, Action<double> apply, string? help = null)
        {
            var slider = new ValueSlider(title, min, max, display, false, 0);
            // Values reach the state only on commit. Refresh writes the stored value back into the
            // slider afterwards.
            slider.Committed += apply;
            if (help is not null) ToolTip.SetTip(slider, help);
            stack.Children.Add(slider);
            return slider;
        }
    }
}
