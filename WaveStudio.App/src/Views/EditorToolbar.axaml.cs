/*
 * Builds a two-row editor toolbar that sends button clicks to the StudioController and keeps each
 * control's active, enabled, visible or text state in step with the controller through watch
 * registrations keyed by property name. The first row has one button per timeline tool, then
 * undo/redo and clip edit commands on the left, with the marker button on the right. The second
 * row has the waveform/spectrum switch, spectral tools and view toggles on the left, and amplitude
 * and time zoom on the right. When that row's width or content changes, a deferred pass hides
 * optional groups step by step until both sides fit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.App.Timeline;
using static WaveStudio.App.Views.UI;

namespace WaveStudio.App.Views;

/// <summary>Основные команды редактора и переключение между направлениями работы.</summary>
public sealed class EditorToolbar : Border
{
    public EditorToolbar(StudioController c, Watch watch, Action<bool> popupOpen)
    {
        Background = Paint.Panel;
        Padding = new Thickness(9, 0);

        // One button is made per TimelineTool value. The switch gives Move and Razor their own
        // icon and shortcut letter, and any other value gets the selection icon with T. The letter
        // only appears in the tooltip. Clicking sets the controller's tool, and the watch marks
        // the matching button active.
        var tools = Enum.GetValues<TimelineTool>().Select(tool =>
        {
            var (icon, key) = tool switch
            {
                TimelineTool.Move => ("arrow.up.left.and.arrow.down.right", "V"),
                TimelineTool.Razor => ("scissors", "R"),
                _ => ("selection.pin.in.out", "T")
            };
            var button = Tool(icon, $"{WorkspaceInfo.Title(tool)} ({key})",
                () => c.TimelineTool = tool, Paint.Accent);
            watch.On(() => button.IsActive = c.TimelineTool == tool, nameof(c.TimelineTool));
            return button;
        }).ToArray();
        var undo = Tool("arrow.uturn.backward", Loc.L("Отменить (Ctrl+Z)"), c.Undo);
        var redo = Tool("arrow.uturn.forward", Loc.L("Повторить (Ctrl+Shift+Z)"), c.Redo);
        var cut = Tool("scissors", Loc.L("Вырезать"), c.Cut);
        var split = Tool("rectangle.split.2x1", Loc.L("Разделить в позиции курсора (Ctrl+K)"), c.Split);
        var crop = Tool("crop", Loc.L("Обрезать по выделению"), () => c.Edit(EditAction.Trim));
        var copy = Tool("square.on.square", Loc.L("Копировать фрагмент"), () => c.Copy(false));
        var paste = Tool("doc.on.clipboard", Loc.L("Вставить фрагмент"), c.Paste);
        var marker = Tool("bookmark", Loc.L("Добавить маркер (M)"), c.AddMarker);
        watch.On(() => undo.IsEnabled = !c.UndoNames.IsEmpty, nameof(c.UndoNames));
        watch.On(() => redo.IsEnabled = !c.RedoNames.IsEmpty, nameof(c.RedoNames));
        // Cut, crop, copy and split share one condition, a selected track, so they are enabled and
        // disabled together.
        watch.On(() => cut.IsEnabled = crop.IsEnabled = copy.IsEnabled = split.IsEnabled
            = c.SelectedTrack is not null, nameof(c.SelectedTrack));
        watch.On(() => paste.IsEnabled = c.Clipboard is not null, nameof(c.Clipboard));
        // This is re-evaluated on Session changes only, and it reads whether the session has any
        // tracks.
        watch.On(() => marker.IsEnabled = !c.Session.Tracks.IsEmpty, nameof(c.Session));

        var view = UI.Tip(new SegmentedControl
        {
            Items = [Loc.L("Волна#wave"), Loc.L("Спектр")],
            Width = 132,
            VerticalAlignment = VerticalAlignment.Center
        }, Loc.L("Волновая форма или спектрограмма 45 Гц – 22 кГц"));
        // Index 1 of the segmented control means spectrogram and 0 means waveform. The watch below
        // writes the controller's value back, so the control follows changes made elsewhere.
        view.Picked += index => c.SpectralView = index == 1;
        watch.On(() => view.SelectedIndex = c.SpectralView ? 1 : 0, nameof(c.SpectralView));
        // The view switch is locked in the Mixer, which shows no timeline. There it keeps showing
        // the current SpectralView value.
        watch.On(() => view.IsEnabled = c.EditorMode != EditorMode.Mixer, nameof(c.EditorMode));
        // popupOpen is only passed on to the spectral toolbar. Its visibility follows
        // CanShowSpectralTools, and ApplyLayout toggles its brush size display.
        var spectral = new SpectralToolbar(c, watch, popupOpen);
        watch.On(() => spectral.IsVisible = c.CanShowSpectralTools, nameof(c.CanShowSpectralTools));
        var snapping = Tool("point.topleft.down.to.point.bottomright.curvepath",
            Loc.L("Привязка к краям и маркерам"), () => c.Snapping = !c.Snapping, Paint.Accent);
        var analysis = Tool("chart.xyaxis.line", Loc.L("Частотный анализ"),
            () => c.ShowAnalysis = !c.ShowAnalysis, Paint.Accent);
        var envelopes = Tool("point.3.connected.trianglepath.dotted",
            Loc.L("Огибающие громкости и панорамы"), () => c.ShowEnvelopes = !c.ShowEnvelopes, Paint.Accent);
        watch.On(() => snapping.IsActive = c.Snapping, nameof(c.Snapping));
        watch.On(() => analysis.IsActive = c.ShowAnalysis, nameof(c.ShowAnalysis));
        watch.On(() => envelopes.IsActive = c.ShowEnvelopes, nameof(c.ShowEnvelopes));
        watch.On(() => envelopes.IsEnabled = c.CanToggleEnvelopes, nameof(c.CanToggleEnvelopes));

        // Вертикальная амплитуда волны: видна только в волновом отображении
        // (в спектре высота — это полоса частот)
        var ampText = UI.Tip(Label("", 10), Loc.L("Вертикальное увеличение волны"));
        ampText.Width = 36;
        ampText.TextAlignment = TextAlignment.Center;
        var ampOut = Tool("arrow.down.right.and.arrow.up.left", Loc.L("Уменьшить амплитуду"),
            () => c.ChangeAmplitudeZoom(false));
        var ampIn = Tool("arrow.up.left.and.arrow.down.right", Loc.L("Увеличить амплитуду"),
            () => c.ChangeAmplitudeZoom(true));
        var amplitude = Row(0, ampOut, ampText, ampIn, ToolDivider());
        // The factor is cast to int, so the label truncates: a zoom of 2.7 reads A ×2.
        watch.On(() => ampText.Text = $"A ×{(int)c.AmplitudeZoom}", nameof(c.AmplitudeZoom));
        watch.On(() => ampOut.IsEnabled = c.CanAmplitudeZoomOut, nameof(c.CanAmplitudeZoomOut));
        watch.On(() => ampIn.IsEnabled = c.CanAmplitudeZoomIn, nameof(c.CanAmplitudeZoomIn));
        watch.On(() => amplitude.IsVisible = c.EditorMode == EditorMode.Waveform && !c.SpectralView,
            nameof(c.EditorMode), nameof(c.SpectralView));

        var zoomOut = Tool("minus.magnifyingglass", Loc.L("Уменьшить (Ctrl+−)"), c.ZoomOut);
        var zoomText = Label("", 10);
        zoomText.Width = 28;
        zoomText.TextAlignment = TextAlignment.Center;
        var zoomIn = Tool("plus.magnifyingglass", Loc.L("Увеличить (Ctrl+=)"), c.ZoomIn);
        var zoomSelection = Tool("rectangle.and.arrow.up.right.and.arrow.down.left",
            Loc.L("Масштаб по выделению (Ctrl+Alt+=)"), c.ZoomToSelection);
        var zoomFit = Tool("arrow.left.and.right.righttriangle.left.righttriangle.right",
            Loc.L("Показать весь проект (Ctrl+0)"), c.ZoomToFit);
        watch.On(() => zoomText.Text = TimelineMath.ZoomLabel(c.Zoom), nameof(c.Zoom));
        watch.On(() => zoomOut.IsEnabled = c.CanZoomOut, nameof(c.CanZoomOut));
        watch.On(() => zoomIn.IsEnabled = c.CanZoomIn, nameof(c.CanZoomIn));
        watch.On(() => zoomSelection.IsEnabled = c.CanZoomToSelection, nameof(c.CanZoomToSelection));

        var second = new DockPanel
        {
            Height = 36,
            LastChildFill = false,
            ClipToBounds = true
        };
        // Ширина окна неизвестна заранее: размер кисти и дополнительные средства
        // масштаба и вида отбрасываются ступенями, пока обе части строки
        // не поместятся по ширине
        (bool BrushSize, bool ZoomExtras, bool ViewExtras)[] layouts =
        [
            (true, true, true), (false, true, true), (false, false, true),
            (false, true, false), (false, false, false)
        ];
        // These are assigned only after the handlers below are registered. ApplyLayout reads them
        // with null-forgiving operators, and it only runs later from the dispatcher queue, after
        // the constructor has filled them in.
        StackPanel? zoomExtras = null, viewExtras = null, left = null, right = null;
        // This is set while a layout pass is queued, so a burst of size or property changes posts
        // ApplyLayout once. ApplyLayout clears it first.
        var fitting = false;
        void ApplyLayout()
        {
            fitting = false;
            var width = second.Bounds.Width;
            // Before the panel has a width, the pass leaves the current visibility unchanged.
            if (width <= 0)
                return;
            // Layouts are tried from richest to sparsest, and the loop stops at the first one
            // where both rows' natural widths plus a 6-pixel gap fit. If none fits, the loop ends
            // with the last entry applied, with everything optional hidden. Example: at width 600,
            // left 400 and right 250 give 656, which is too wide, so the next entry drops the
            // brush size and both rows are measured again.
            foreach (var (brushSize, showZoomExtras, showViewExtras) in layouts)
            {
                spectral.ShowsBrushSize = brushSize;
                zoomExtras!.IsVisible = showZoomExtras;
                viewExtras!.IsVisible = showViewExtras;
                // Measuring with infinite space gives each row's unconstrained desired width,
                // independent of what the DockPanel currently grants it.
                left!.Measure(Size.Infinity);
                right!.Measure(Size.Infinity);
                if (left.DesiredSize.Width + right.DesiredSize.Width + 6 <= width)
                    break;
            }
        }
        second.SizeChanged += (_, _) =>
        {
            if (fitting)
                return;
            fitting = true;
            Dispatcher.UIThread.Post(ApplyLayout);
        };
        // These properties change what the rows contain or how wide their labels are, so they also
        // queue a refit.
        watch.On(() =>
        {
            if (fitting)
                return;
            fitting = true;
            Dispatcher.UIThread.Post(ApplyLayout);
        }, nameof(c.SpectralView), nameof(c.SpectralTool), nameof(c.EditorMode),
            nameof(c.CanShowSpectralTools), nameof(c.AmplitudeZoom), nameof(c.Zoom));
        zoomExtras = Row(0, zoomSelection, zoomFit);
        viewExtras = Row(3, analysis, envelopes);
        right = Row(0, amplitude, zoomOut, zoomText, zoomIn, zoomExtras);
        left = Row(3, view, spectral, snapping, viewExtras);
        left.ClipToBounds = true;
        // Right is added before left, so the DockPanel gives the zoom controls their space first.
        // The left row takes what remains, and because of ClipToBounds it is cut off rather than
        // overlapping when it is still too wide.
        second.Children.Add(UI.Dock(right, Avalonia.Controls.Dock.Right));
        second.Children.Add(UI.Dock(left, Avalonia.Controls.Dock.Left));

        var first = new DockPanel { Height = 36, LastChildFill = false };
        var tabs = Row(1, [.. tools, ToolDivider(), undo, redo, ToolDivider(), cut, split, crop, copy, paste]);
        first.Children.Add(UI.Dock(tabs, Avalonia.Controls.Dock.Left));
        first.Children.Add(UI.Dock(marker, Avalonia.Controls.Dock.Right));

        Child = Column(0, first, second);
        // While the controller is locked, the whole toolbar, including both rows, is disabled.
        watch.On(() => IsEnabled = !c.Locked, nameof(c.Locked));
    }
}
