using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Logic;
using WaveStudio.Core;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views.Panels;

// MARK: - Редактор эффекта слота

/// Редактор выбранного эффекта слота: его параметры со слайдерами и,
/// для эквалайзеров, общий график частотной характеристики, а для
/// параметрического EQ — ещё и выбор полосы. Сама цепочка и её режим —
/// в панели микшера слота; здесь только параметры. Перестройка — только
/// при смене пресета; между ними значения обновляет `Refresh`.
public sealed class EffectEditorView : ControllerView
{
    private readonly Guid trackId;
    private readonly Guid slotId;
    private readonly StackPanel root = new() { Spacing = 10 };
    private readonly Dictionary<string, EffectParameterRow> rows = new();

    private EffectPreset? builtPreset;
    private EqCurveControl? curve;
    private Segmented<string>? bandPicker;
    private StackPanel? bandRows;
    private Button? reset;
    private TextBlock? title;
    // Выбранная полоса параметрического EQ — состояние окна.
    private string band = "p2";

    public EffectEditorView(Guid trackId, Guid slotId)
    {
        this.trackId = trackId;
        this.slotId = slotId;
        Content = new Border { Padding = new Thickness(14), Child = root };
    }

    private EffectSlot? Slot(StudioController c) =>
        c.Session.TrackWithId(trackId)?.Rack.FirstOrDefault(s => s.Id == slotId);

    /// <summary>
    /// Controls are built lazily in Refresh, where the slot and its preset are known.
    /// </summary>
    protected override void Build(StudioController controller) { }

    protected override void Refresh(StudioController c)
    {
        IsEnabled = !c.Locked;
        var slot = Slot(c);
        if (slot is null)
        {
            // The "removed" notice is built once, either after a preset was shown or on the very
            // first refresh; later refreshes without a slot leave it alone.
            if (builtPreset is not null || root.Children.Count == 0)
            {
                builtPreset = null;
                rows.Clear();
                root.Children.Clear();
                root.Width = 320;
                root.Children.Add(Ui.Text(Loc.L("Эффект удалён"), 12, PanelBrushes.Secondary));
            }
            return;
        }
        // The panel is rebuilt only when the preset changes; otherwise existing controls are
        // updated in place, so focus and drag state survive a refresh.
        if (builtPreset != slot.Preset) Rebuild(c, slot.Preset);
        var values = slot.Parameters;
        curve?.Show(slot.Preset, values);
        foreach (var (key, row) in rows)
            row.Show(EffectPresetParameters.Value(slot.Preset, key, values));
        // Reset is available only when the slot stores values of its own; an empty set means every
        // parameter is already at its default.
        if (reset is not null) reset.IsEnabled = !values.IsEmpty;
    }

    private void Rebuild(StudioController c, EffectPreset preset)
    {
        builtPreset = preset;
        rows.Clear();
        curve = null;
        bandPicker = null;
        bandRows = null;
        root.Children.Clear();
        // Equalizers get a wider panel to make room for the response graph.
        root.Width = EffectPresetInfo.IsEqualizer(preset) ? 560 : 320;
        title = Ui.Text(EffectPresetInfo.Title(preset), 11, PanelBrushes.Secondary, FontWeight.Normal, false, false, true);

        root.Children.Add(Ui.Row(Ui.Text(Loc.L("Параметры эффекта"), 13, weight: FontWeight.SemiBold), title!));

        if (EffectPresetInfo.IsEqualizer(preset))
        {
            curve = new EqCurveControl(preset, begin: c.Stop,
                commit: values => c.SetEffectParams(trackId, slotId, values))
            {
                Height = 230,
                SelectedBand = preset == EffectPreset.ParametricEQ ? band : "",
            };
            curve.BandSelected += id =>
            {
                // Only the parametric EQ has selectable bands; clicks on other equalizer graphs
                // are ignored.
                if (preset != EffectPreset.ParametricEQ) return;
                band = id;
                // Graph and picker are kept in step in both directions; the picker's callback
                // mirrors this by setting the graph's SelectedBand.
                if (bandPicker is not null) bandPicker.Value = id;
                ShowBand(c);
            };
            root.Children.Add(curve!);
        }

        var parameters = EffectPresetParameters.Parameters(preset);
        if (preset == EffectPreset.ParametricEQ)
        {
            bandPicker = new Segmented<string>(
                EQDesign.ParametricBands.Select(b => (b.Id, b.Title)),
                id => { band = id; if (curve is not null) curve.SelectedBand = id; ShowBand(c); })
            { Value = band };
            bandRows = new StackPanel { Spacing = 9 };
            root.Children.Add(bandPicker!);
            root.Children.Add(bandRows);
            ShowBand(c);
        }
        else if (parameters.Count == 0)
            root.Children.Add(Ui.Text(
                Loc.L("У этого эффекта нет настраиваемых параметров."),
                11, PanelBrushes.Secondary, FontWeight.Normal, false, true, false));
        else if (preset == EffectPreset.GraphicEQ)
            // Полосы графического EQ — в две колонки: одной стопкой они
            // вышли бы выше экрана.
            root.Children.Add(Ui.Columns(2, 14, 8, [.. parameters.Select(p => Row(c, p))]));
        else
        {
            var stack = new StackPanel { Spacing = 9 };
            foreach (var parameter in parameters) stack.Children.Add(Row(c, parameter));
            root.Children.Add(stack);
        }

        root.Children.Add(Ui.Divider());
        root.Children.Add(Ui.Row(
            new Border { HorizontalAlignment = HorizontalAlignment.Left, Child = reset = Ui.Button(
                Loc.L("Сброс"),
                () => c.ResetEffectParams(trackId, slotId),
                help: Loc.L("Вернуть значения по умолчанию")) },
            Ui.Text(Loc.L("Слышно при следующем воспроизведении"), 10, PanelBrushes.Tertiary)));
    }

    /// Полоса параметрического EQ: её параметры — под общим графиком.
    private void ShowBand(StudioController c)
    {
        if (bandRows is null || builtPreset is not { } preset) return;
        // Строки прочих полос забываются: строки выбранной полосы
        // создаются заново при каждой её смене.
        foreach (var key in rows.Keys.Where(k => !k.StartsWith(band + ".", StringComparison.Ordinal)).ToList())
            rows.Remove(key);
        bandRows.Children.Clear();
        foreach (var parameter in EffectPresetParameters.Parameters(preset)
            .Where(p => p.Key.StartsWith(band + ".", StringComparison.Ordinal)))
            bandRows.Children.Add(Row(c, parameter));
        // After the band changes, the new rows pick up the slot's current values at once instead
        // of waiting for the next Refresh.
        if (Slot(c) is { } slot)
            foreach (var (key, row) in rows)
                row.Show(EffectPresetParameters.Value(preset, key, slot.Parameters));
    }

    private EffectParameterRow Row(StudioController c, EffectParameter parameter)
    {
        var row = new EffectParameterRow(parameter, begin: c.Stop,
            commit: value => c.SetEffectParam(trackId, slotId, parameter.Key, value));
        // Registering the row by key lets Refresh reach it; a later row with the same key replaces
        // the earlier one.
        rows[parameter.Key] = row;
        if (Slot(c) is { } slot)
            row.Show(EffectPresetParameters.Value(slot.Preset, parameter.Key, slot.Parameters));
        return row;
    }
}

// MARK: - Строка параметра

/// Строка параметра: имя и поле значения сверху, слайдер под ними;
/// у двухпозиционных параметров — переключатель. Значение вводится и
/// с клавиатуры — Return или уход из поля. `Show` вызывать только на
/// главном потоке.
public sealed class EffectParameterRow : UserControl
{
    private readonly EffectParameter parameter;
    // Переключатель фиксирует значение тем же commit сразу при смене.
    private readonly ToggleSwitch? toggle;
    private readonly CommitSlider? slider;
    private readonly TextBox? field;
    private readonly Action<double> commit;
    private bool syncing;
    /// <summary>
    /// NaN until the first Show, so the first typed value always differs from it and is committed.
    /// </summary>
    private double value = double.NaN;

    public EffectParameterRow(EffectParameter parameter, Action begin, Action<double> commit)
    {
        this.parameter = parameter;
        this.commit = commit;

        if (parameter.Toggle)
        {
            // Переключатель без подписей вкл/выкл: имя параметра — слева.
            toggle = new ToggleSwitch { OnContent = null, OffContent = null,
                MinWidth = 0, Padding = default, VerticalAlignment = VerticalAlignment.Center };
            Ui.AutomationHelp(toggle, parameter.Title);
            toggle.IsCheckedChanged += (_, _) =>
            {
                if (!syncing) commit(toggle.IsChecked == true ? 1 : 0);
            };
            Content = Ui.Row(
                Ui.Text(parameter.Title, 11, null, FontWeight.Normal, false, false, true),
                toggle);
            // A toggle row has no field or slider, so Show and CommitTyped must check for them
            // before use.
            return;
        }

        field = new TextBox { Width = 64, TextAlignment = TextAlignment.Right, FontSize = 11 };
        Ui.AutomationHelp(field, parameter.Title);
        field.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                CommitTyped();
                e.Handled = true;
            }
        };
        field.LostFocus += (_, _) => CommitTyped();
        var unit = Ui.Text(parameter.Unit, 11, PanelBrushes.Secondary);
        unit.Width = 22;
        unit.Margin = new Thickness(4, 0, 0, 0);

        // The slider works in normalized positions from 0 to 1; the parameter maps them to values
        // with ValueAt and back with Position.
        slider = new CommitSlider(0, 1);
        Ui.AutomationHelp(slider, parameter.Title);
        slider.Began += begin;
        // While dragging, only the field text follows the slider; the value is sent to the
        // controller once, on Committed.
        slider.Dragged += position =>
            field.Text = Format(StudioController.RoundedParameterValue(
                this.parameter, this.parameter.ValueAt(position)));
        slider.Committed += position =>
            commit(StudioController.RoundedParameterValue(
                this.parameter, this.parameter.ValueAt(position)));

        // Строка значения над слайдером: имя слева, поле и единица справа.
        Content = Ui.VStack(3, Ui.Row(
            Ui.Text(parameter.Title, 11, null, FontWeight.Normal, false, false, true), field, unit), slider);
        // Точный диапазон — подсказкой на весь ряд.
        ToolTip.SetTip(this, PanelText.ParameterRange(parameter));
    }

    /// <summary>
    /// Up to two decimals, using the current culture's separator.
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    /// Строка может ещё не видеть контроллер — значения отдаёт владелец.
    public void Show(double value)
    {
        // Focused text that still shows the old value is no edit in progress: it follows the new one.
        var untouched = field?.Text == Format(this.value);
        this.value = value;
        if (toggle is not null)
        {
            // The flag mutes IsCheckedChanged while the row mirrors the model, so a refresh is not
            // sent back to the controller as an edit.
            syncing = true;
            // Any value of 0.5 or above shows as on; the switch itself commits only 1 or 0.
            toggle.IsChecked = value >= 0.5;
            syncing = false;
            return;
        }
        slider!.Show(parameter.Position(value));
        // A focused field or a dragging slider keeps its text, so a refresh does not overwrite
        // what the user is typing or dragging.
        if ((!field!.IsFocused || untouched) && !slider.Dragging) field.Text = Format(value);
    }

    private void CommitTyped()
    {
        // Text that still shows the value, rounded to two decimals, is no edit and commits nothing.
        if (field is null || field.Text == Format(value)) return;
        // Бессмыслица откатывает отображение на прежнее значение, а не
        // ставит дефолт.
        if (PanelText.ParseField(field.Text) is not { } parsed) { field.Text = Format(value); return; }
        // Out-of-range input is clamped, not rejected, and the field then shows the clamped value
        // rather than what was typed.
        var clamped = parameter.Clamped(parsed);
        field.Text = Format(clamped);
        // Committing only on a real change keeps Return followed by leaving the field from sending
        // the same value twice; the 1e-9 tolerance absorbs rounding from parsing and formatting.
        if (Math.Abs(clamped - value) > 1e-9) commit(clamped);
    }
}
