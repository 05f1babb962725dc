/*
 * Builds two editing surfaces for an audio effect chain. The first is a per-slot row that forwards
 * every user action (enable, preset choice, dry/wet blend, move, remove) to the studio controller
 * by track and slot id, and only redraws when the caller passes fresh state to Show. The second is
 * a custom-drawn equalizer curve whose band nodes can be dragged. It keeps committed parameters
 * apart from a drag draft: a press records an origin, the first real move calls begin, each later
 * move rebuilds the draft from that origin, and release or capture loss hands the draft to commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using WaveStudio.App.Logic;
using WaveStudio.App.Theme;
using WaveStudio.Core.Effects;

namespace WaveStudio.App.Views.Panels;

/// <summary>One effect in the rack: an enable switch, the effect picker, a flyout with the effect’s
/// own controls, a dry/wet blend and reordering buttons.</summary>
public sealed class RackSlotView : StackPanel
{
    /// <summary>
    /// These ids are captured once so that every button handler addresses this exact slot through
    /// the controller.
    /// </summary>
    private readonly WaveStudio.Core.Studio.StudioController controller;
    private readonly Guid trackId;
    private readonly Guid slotId;

    private readonly TextBlock number = Ui.Text("", 9, PanelBrushes.Secondary);
    private readonly Border plate;
    private readonly Button power;
    private readonly Control powerIcon;
    private readonly Picker<EffectPreset> preset;
    private readonly Button editor;
    private readonly Control editorIcon;
    private readonly ValueSlider wet;
    private readonly Button up;
    private readonly Button down;
    /// <summary>
    /// Created on the first open and reused afterwards, so the same editor view instance persists
    /// between openings.
    /// </summary>
    private Flyout? editorFlyout;

    public RackSlotView(WaveStudio.Core.Studio.StudioController controller, Guid trackId, Guid slotId)
    {
        this.controller = controller;
        this.trackId = trackId;
        this.slotId = slotId;

        powerIcon = PanelIcons.Make(PanelIcon.Power, PanelBrushes.Accent);
        power = new Button { Classes = { "plain" }, Content = powerIcon, Padding = new Thickness(2) };
        ToolTip.SetTip(power, WaveStudio.Core.Loc.L("Включить или отключить эффект"));
        Ui.AutomationHelp(power, WaveStudio.Core.Loc.L("Включить или отключить эффект"));
        // The toggle goes only through the controller; the icon and plate colours change when Show
        // is next called with the updated slot.
        power.Click += (_, _) => controller.ToggleSlotEnabled(trackId, slotId);

        // The items are every preset paired with its display title, and choosing one sends the new
        // preset for this slot to the controller.
        preset = new Picker<EffectPreset>(
            EffectPresetInfo.All.Select(p => (p, EffectPresetInfo.Title(p))),
            p => controller.SetSlotPreset(trackId, slotId, p),
            WaveStudio.Core.Loc.L("Эффект")) { MinHeight = 22, Height = 22, Padding = new Thickness(6, 0, 0, 0), FontSize = 11 };

        editorIcon = PanelIcons.Make(PanelIcon.Sliders, PanelBrushes.Secondary);
        editor = new Button { Classes = { "plain" }, Content = editorIcon, Padding = new Thickness(2) };
        ToolTip.SetTip(editor, WaveStudio.Core.Loc.L("Параметры эффекта"));
        Ui.AutomationHelp(editor, WaveStudio.Core.Loc.L("Параметры эффекта"));
        editor.Click += (_, _) => OpenEditor();

        // The number and power columns size to their content, the picker takes the remaining
        // width, and the editor button sits at the right; number stays in column 0 by default.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        number.Margin = new Thickness(0, 0, 5, 0);
        power.Margin = new Thickness(0, 0, 5, 0);
        editor.Margin = new Thickness(5, 0, 0, 0);
        Grid.SetColumn(power, 1);
        Grid.SetColumn(preset, 2);
        Grid.SetColumn(editor, 3);
        top.Children.Add(number);
        top.Children.Add(power);
        top.Children.Add(preset);
        top.Children.Add(editor);

        wet = new ValueSlider(WaveStudio.Core.Loc.L("Обработанный сигнал"), 0, 1, PanelText.Percent, true);
        // Playback is stopped when a slider gesture begins, and the controller only receives the
        // value on Committed, so intermediate slider positions are never sent.
        wet.Began += controller.Stop;
        wet.Committed += value => controller.SetSlotWet(trackId, slotId, value);

        // Moving passes only the slot id and a step of -1 or +1, while removal also needs the
        // track id.
        up = Ui.IconButton(PanelIcon.ChevronUp, WaveStudio.Core.Loc.L("Выше в цепочке"), () => controller.MoveRackSlot(slotId, -1));
        down = Ui.IconButton(PanelIcon.ChevronDown, WaveStudio.Core.Loc.L("Ниже в цепочке"), () => controller.MoveRackSlot(slotId, 1));
        var remove = Ui.IconButton(PanelIcon.Trash, WaveStudio.Core.Loc.L("Удалить эффект"), () => controller.RemoveRackSlot(trackId, slotId));

        var footer = Ui.Row(Ui.Text("DRY / WET", 8, PanelBrushes.Tertiary), Ui.HStack(4, up, down, remove));

        plate = new Border { Padding = new Thickness(11), Child = Ui.VStack(7, top, wet, footer) };
        Children.Add(plate);
        Children.Add(Ui.Divider());
    }

    /// <summary>
    /// Refreshes every widget from the given slot; index is the slot's position in a chain of count
    /// slots. For index 0 and count 3, up is disabled and down enabled; with count 1 both are
    /// disabled. The editor icon turns accent-coloured when the slot has any stored parameters.
    /// </summary>
    public void Show(EffectSlot slot, int index, int count)
    {
        number.Text = PanelText.SlotNumber(index);
        PanelIcons.Recolor(powerIcon, slot.Enabled ? PanelBrushes.Accent : PanelBrushes.Gray);
        preset.Value = slot.Preset;
        PanelIcons.Recolor(editorIcon, slot.Parameters.IsEmpty ? PanelBrushes.Secondary : PanelBrushes.Accent);
        wet.Value = slot.Wet;
        up.IsEnabled = index > 0;
        down.IsEnabled = index < count - 1;
        plate.Background = slot.Enabled ? PanelBrushes.Tint : PanelBrushes.Transparent;
    }

    public Flyout? EditorFlyout => editorFlyout;

    /// <summary>
    /// The flyout is built lazily on the first click, with an editor view bound to this slot's ids
    /// and the controller as its data context, then shown next to the editor button.
    /// </summary>
    private void OpenEditor()
    {
        if (editorFlyout is null)
        {
            editorFlyout = new Flyout { Placement = PlacementMode.LeftEdgeAlignedTop };
            editorFlyout.FlyoutPresenterClasses.Add("editor");
            editorFlyout.Content = new EffectEditorView(trackId, slotId) { DataContext = controller };
        }
        editorFlyout.ShowAt(editor);
    }
}

/// <summary>The equalizer frequency response, editable by dragging its bands.</summary>
public sealed class EqCurveControl : Control
{
    /// <summary>
    /// Raised only when a press lands on a band other than the current selection; the SelectedBand
    /// setter does not raise it.
    /// </summary>
    public event Action<string>? BandSelected;

    private readonly Action begin;
    private readonly Action<System.Collections.Immutable.ImmutableSortedDictionary<string, double>> commit;
    private EffectPreset preset;
    private IReadOnlyDictionary<string, double> parameters = System.Collections.Immutable.ImmutableSortedDictionary<string, double>.Empty;
    /// <summary>
    /// Non-null only while a drag has moved far enough to start editing, or after a commit until
    /// Show replaces the parameters.
    /// </summary>
    private System.Collections.Immutable.ImmutableSortedDictionary<string, double>? draft;
    private EqNode? dragging;
    private EqDragOrigin origin;
    /// <summary>
    /// The selection starts at "p2" until a press or the SelectedBand setter changes it.
    /// </summary>
    private string selectedBand = "p2";
    private Point start;

    public EqCurveControl(EffectPreset preset, Action begin,
        Action<System.Collections.Immutable.ImmutableSortedDictionary<string, double>> commit)
    {
        this.preset = preset;
        this.begin = begin;
        this.commit = commit;
        ClipToBounds = true;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        ToolTip.SetTip(this, WaveStudio.Core.Loc.L("Перетащите точку: по горизонтали — частота, по вертикали — усиление, с Alt — добротность (Q)"));
        Ui.AutomationHelp(this, WaveStudio.Core.Loc.L("Кривая эквалайзера"));
    }

    /// <summary>
    /// Replaces the preset and committed parameters. The draft is dropped only when no drag is
    /// running, so an external refresh mid-drag does not snap the curve back under the pointer.
    /// </summary>
    public void Show(EffectPreset preset, IReadOnlyDictionary<string, double> parameters)
    {
        this.preset = preset;
        this.parameters = parameters;
        if (dragging == null) draft = null;
        InvalidateVisual();
    }

    public string SelectedBand
    {
        get => selectedBand;
        set { selectedBand = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Rendering reads the draft while one exists, so the curve follows the pointer before anything
    /// is committed.
    /// </summary>
    private IReadOnlyDictionary<string, double> Current => draft ?? parameters;

    /// <summary>
    /// Exposes only the committed values, never the in-progress draft.
    /// </summary>
    public IReadOnlyDictionary<string, double> Parameters => parameters;

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, height = Bounds.Height;
        if (width <= 0 || height <= 0) return;
        var full = new Rect(0, 0, width, height);
        context.DrawRectangle(new ImmutableSolidColorBrush(Palette.Background), null, full, 6, 6);

        using (context.PushClip(new RoundedRect(full, 6)))
        {
            foreach (double frequency in EqCurveGeometry.GridFrequencies)
            {
                // Rounding and adding 0.5 puts one-pixel lines on pixel centres so they stay
                // crisp; for example, x = 100.3 becomes 100.5.
                double x = Math.Round(EqCurveGeometry.X(frequency, width)) + 0.5;
                context.DrawLine(GridPen, new Point(x, 0), new Point(x, height));
                var label = Label(EqCurveGeometry.FrequencyLabel(frequency), LabelBrush);
                // The label centre is clamped to between 10 and width − 10. For a width of 300, a
                // line at 295.5 gets its label centred on 290 so it stays inside the control.
                double left = Math.Min(width - 10, Math.Max(10, x)) - label.Width / 2;
                context.DrawText(label, new Point(left, height - 7 - label.Height / 2));
            }
            foreach (double gain in EqCurveGeometry.GridGains)
            {
                double y = Math.Round(EqCurveGeometry.Y(gain, height)) + 0.5;
                context.DrawLine(gain == 0 ? ZeroPen : GridPen, new Point(0, y), new Point(width, y));
                // Gains at the full ±Range edges get a grid line but no label.
                if (Math.Abs(gain) < EqCurveGeometry.Range)
                {
                    var label = Label(((int)gain).ToString(System.Globalization.CultureInfo.InvariantCulture), LabelBrush);
                    context.DrawText(label, new Point(12 - label.Width / 2, y - 6 - label.Height / 2));
                }
            }

            // Sample the response versus frequency and draw a curve over a faint fill.
            var response = Current;
            // The number of sample points is derived from the pixel width, and MagnitudeDB
            // evaluates the response at each sampled frequency.
            double[] frequencies = WaveStudio.Core.Effects.EQResponse.LogFrequencies(EqCurveGeometry.SampleCount(width));
            double[] gains = WaveStudio.Core.Effects.EQResponse.MagnitudeDB(preset, response, frequencies);
            var line = new StreamGeometry();
            var fill = new StreamGeometry();
            using (var lineContext = line.Open())
            using (var fillContext = fill.Open())
            {
                for (int index = 0; index < frequencies.Length; index++)
                {
                    var point = new Point(EqCurveGeometry.X(frequencies[index], width), EqCurveGeometry.Y(gains[index], height));
                    // Both figures start at the first sample, but only the fill figure is marked
                    // as filled.
                    if (index == 0) { lineContext.BeginFigure(point, false); fillContext.BeginFigure(point, true); }
                    else { lineContext.LineTo(point); fillContext.LineTo(point); }
                }
                lineContext.EndFigure(false);
                double zero = EqCurveGeometry.Y(0, height);
                // The fill returns along the 0 dB line, so the shaded area lies between the curve
                // and zero gain, above it for boosts and below it for cuts.
                fillContext.LineTo(new Point(width, zero));
                fillContext.LineTo(new Point(0, zero));
                fillContext.EndFigure(true);
            }
            context.DrawGeometry(CurveFill, null, fill);
            context.DrawGeometry(null, CurvePen, line);

            var nodes = EqCurveGeometry.Nodes(preset, response);
            for (int index = 0; index < nodes.Count; index++)
            {
                var node = nodes[index];
                var point = new Point(EqCurveGeometry.X(node.Frequency, width), EqCurveGeometry.Y(node.Gain, height));
                // The selected node is drawn larger with a white outline; other nodes use their
                // track colour.
                bool active = node.Id == selectedBand;
                double radius = active ? 7.0 : 5.5;
                // Disabled nodes are drawn gray and hollow, because the fill brush is null.
                Color color = node.Enabled ? Palette.Track(index) : Color.FromRgb(142, 142, 147);
                var stroke = new ImmutablePen(new ImmutableSolidColorBrush(active ? Colors.White : color), active ? 2 : 1.2);
                context.DrawEllipse(node.Enabled ? new ImmutableSolidColorBrush(color) : null, stroke, point, radius, radius);
                // A frequency caption is drawn only for the selected node of a GraphicEQ that has
                // a frequency parameter key.
                if (active && preset == EffectPreset.GraphicEQ)
                {
                    string? key = node.FrequencyKey;
                    if (key is not null)
                    {
                        string frequencyText = WaveStudio.Core.Effects.EffectPresetParameters.Parameter(preset, key)?.Display(node.Frequency) ?? "";
                        var label = new FormattedText($"{node.Title} · {frequencyText}",
                            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                            new Typeface(FontFamily.Default, weight: FontWeight.Medium),
                            9, Brushes.White);
                        // The caption is clamped between 60 and width − 60 horizontally, and
                        // placed 16 above the node but never above y = 10.
                        var center = new Point(Math.Min(width - 60, Math.Max(60, point.X)), Math.Max(10, point.Y - 16));
                        context.DrawText(label, new Point(center.X - label.Width / 2, center.Y - label.Height / 2));
                    }
                }
            }
        }
        // The border is drawn after the clip is released and deflated by half a pixel, so the
        // one-pixel stroke lies fully inside the bounds.
        context.DrawRectangle(null, BorderPen, full.Deflate(0.5), 6, 6);
    }

    private static FormattedText Label(string text, IBrush brush) => new(
        text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        LabelFace, 8, brush);

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        start = e.GetPosition(this);
        // The hit test uses the committed parameters, so the node positions match what the last
        // Show supplied.
        var node = EqCurveGeometry.Hit(EqCurveGeometry.Nodes(preset, parameters), start.X, start.Y, Bounds.Width, Bounds.Height);
        if (node == null) return;
        dragging = node;
        // A snapshot of the node's starting values; Drag works from it plus the total offset from
        // start, rather than adding up each move step.
        origin = EqCurveGeometry.Origin(preset, node, parameters);
        draft = null;
        if (selectedBand != node.Id)
        {
            selectedBand = node.Id;
            BandSelected?.Invoke(node.Id);
            InvalidateVisual();
        }
        // Capturing the pointer keeps move and release events arriving even when the pointer
        // leaves the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (dragging is not { } node) return;
        var p = e.GetPosition(this);
        double dx = p.X - start.X, dy = p.Y - start.Y;
        if (draft == null)
        {
            // Moves smaller than one pixel on both axes are ignored. For example, dx 0.6 and dy
            // 0.4 do nothing, while dx 1.2 calls begin once. Because the draft is then set, begin
            // does not run again during the same drag.
            if (Math.Abs(dx) < 1 && Math.Abs(dy) < 1) return;
            begin();
        }
        // Holding Alt is passed through so that Drag changes the band's Q instead of its frequency
        // and gain.
        draft = EqCurveGeometry.Drag(preset, parameters, node, origin, dx, dy,
            e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt), Bounds.Width, Bounds.Height);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Finish runs before the capture is released. If releasing the capture then triggers
        // OnPointerCaptureLost, the second Finish returns early because dragging is already null.
        Finish();
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(Avalonia.Input.PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        Finish();
    }

    /// <summary>
    /// Ends the drag and commits only when a draft exists, so a click without movement commits
    /// nothing. The draft itself is kept until Show clears it.
    /// </summary>
    private void Finish()
    {
        if (dragging == null) return;
        var current = draft;
        dragging = null;
        if (current != null) commit(current);
        InvalidateVisual();
    }

    /// <summary>
    /// These pens and brushes are immutable and static, so they are shared across every render and
    /// every instance.
    /// </summary>
    private static readonly IPen GridPen = new ImmutablePen(new ImmutableSolidColorBrush(Palette.Line));
    private static readonly IPen ZeroPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(56, 255, 255, 255)));
    private static readonly IPen BorderPen = new ImmutablePen(new ImmutableSolidColorBrush(Palette.Line));
    private static readonly IPen CurvePen = new ImmutablePen(new ImmutableSolidColorBrush(Palette.Accent), 2, lineJoin: PenLineJoin.Round);
    private static readonly IBrush CurveFill = new ImmutableSolidColorBrush(Palette.Accent, 0.12);
    private static readonly IBrush LabelBrush = new ImmutableSolidColorBrush(Color.FromRgb(140, 144, 150));
    private static readonly Typeface LabelFace = new(Ui.Mono);
}
