/*
 * Builds the settings sheet for one processing kind, chosen by the ProcessingSheet value passed to
 * the constructor. Build lays out that kind's controls once. Each control writes its edits
 * straight into the controller's Diagnostics settings and adds a delegate to the updates list that
 * reads the current value back. Refresh runs those delegates in the order Build added them, then
 * shows any error, so the controls show real values only after Refresh has run. The Cancel and
 * action buttons pass control to the controller's CancelProcessingSheet and ApplyProcessingSheet.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Controls;
using WaveStudio.App.Logic;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Dsp;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>Параметры обработок Windows-версии листом под панелью: ширина стерео, центральный канал,
/// тоновый сигнал, шум, тишина. Над каждым параметром свои значения: тон и шум создают новый клип у курсора,
/// остальные применяются к выбранному.</summary>
public sealed class ProcessingSheetContent : SheetContent
{
    private readonly ProcessingSheet sheet;
    private readonly ErrorText error = new();
    /// <summary>
    /// One delegate per control or label, each copying controller state into its control; Refresh
    /// replays them all, and the delegates are never removed.
    /// </summary>
    private readonly List<Action<StudioController>> updates = [];

    public ProcessingSheetContent(ProcessingSheet sheet) => this.sheet = sheet;

    public override string Title => StudioController.ProcessingSheetTitle(sheet);

    public override void Dismiss(StudioController controller) => controller.CancelProcessingSheet();

    protected override void Build(StudioController c)
    {
        // The closures below capture d and read it on each Refresh, so a setter only has to write
        // into d and the next refresh shows the new value.
        var d = c.Diagnostics;
        var stack = new StackPanel { Margin = new Thickness(26), Spacing = 18 };
        stack.Children.Add(Heading(Title));
        // Any sheet value not matched by a case gets the silence layout in the default branch.
        switch (sheet)
        {
            case ProcessingSheet.Width:
                stack.Children.Add(Scope());
                // The range is 0 to 200 in steps of 5, and the value is shown with no decimals, so
                // 150 reads as "150%".
                stack.Children.Add(SliderRow(Loc.L("Ширина"), 0, 200, 5,
                    () => d.WidthPercent, v => d.WidthPercent = v, v => PanelText.F(v, 0) + "%"));
                stack.Children.Add(Ui.Hint(Loc.L("0% — моно, 100% — без изменений, 200% — вдвое более широкая "
                    + "стереокартина (усиление разностного сигнала)."), 10));
                break;
            case ProcessingSheet.Center:
                stack.Children.Add(Scope());
                Segmented<CenterMode> mode = new([(CenterMode.Keep, CenterModeInfo.Title(CenterMode.Keep)),
                    (CenterMode.Remove, CenterModeInfo.Title(CenterMode.Remove))], m =>
                {
                    // The with-copy changes only Mode, keeps LowHz and HighHz, and writes the
                    // whole value back to d.Center.
                    d.Center = d.Center with { Mode = m };
                });
                updates.Add(_ => mode.Value = d.Center.Mode);
                stack.Children.Add(mode);
                NumberField low = new(0, 70), high = new(0, 70);
                // Each bound is committed on its own, and only the edited field changes in
                // d.Center.
                low.Committed += v => { d.Center = d.Center with { LowHz = v }; };
                high.Committed += v => { d.Center = d.Center with { HighHz = v }; };
                updates.Add(_ => { low.Value = d.Center.LowHz; high.Value = d.Center.HighHz; });
                Ui.AutomationHelp(low, Loc.L("от"));
                Ui.AutomationHelp(high, Loc.L("до"));
                stack.Children.Add(Ui.Row(Ui.Text(Loc.L("Частоты")), low, Ui.Text("–", 12, PanelBrushes.Secondary),
                    high, Ui.Text(Loc.L("Гц"), 11, PanelBrushes.Secondary)));
                stack.Children.Add(Ui.Hint(Loc.L("Центр — то, что одинаково звучит в обоих каналах (обычно вокал, "
                    + "бас, бочка). Частоты вне диапазона не меняются: для вокала подойдёт 120 – 8000 Гц.")));
                break;
            case ProcessingSheet.Tone:
                Segmented<ToneWaveform> wave = new(GeneratorInfo.Waveforms.Select(w => (w, GeneratorInfo.Title(w))), w => d.ToneWaveform = w);
                updates.Add(_ => wave.Value = d.ToneWaveform);
                stack.Children.Add(wave);
                stack.Children.Add(NumberRow(Loc.L("Частота"), 1, Loc.L("Гц"), () => d.ToneFrequency, v => d.ToneFrequency = v));
                stack.Children.Add(SliderRow(Loc.L("Пиковый уровень"), -60, 0, 0.5,
                    () => d.ToneLevelDB, v => d.ToneLevelDB = v, v => PanelText.F(v, 1) + " dBFS"));
                stack.Children.Add(NumberRow(Loc.L("Длительность"), 2, Loc.L("с"), () => d.ToneDuration, v => d.ToneDuration = v));
                stack.Children.Add(Placement());
                break;
            case ProcessingSheet.Noise:
                Segmented<NoiseColor> color = new(GeneratorInfo.Colors.Select(n => (n, GeneratorInfo.Title(n))), n => d.NoiseColor = n);
                updates.Add(_ => color.Value = d.NoiseColor);
                stack.Children.Add(color);
                stack.Children.Add(SliderRow(Loc.L("Уровень (RMS)"), -60, -6, 0.5,
                    () => d.NoiseLevelDB, v => d.NoiseLevelDB = v, v => PanelText.F(v, 1) + " dBFS"));
                stack.Children.Add(NumberRow(Loc.L("Длительность"), 2, Loc.L("с"), () => d.NoiseDuration, v => d.NoiseDuration = v));
                NumberField seed = new(0);
                // The value is rounded and clamped to the int range before the cast, so 3.6
                // becomes 4 and 1e12 becomes int.MaxValue; Math.Round's default rounding turns 2.5
                // into 2.
                seed.Committed += v => d.NoiseSeed = (int)Math.Clamp(Math.Round(v), int.MinValue, int.MaxValue);
                updates.Add(_ => seed.Value = d.NoiseSeed);
                Ui.AutomationHelp(seed, Loc.L("Зерно"));
                Grid seedRow = Ui.Row(Ui.Text(Loc.L("Зерно")), seed);
                ToolTip.SetTip(seedRow, Loc.L("Одинаковое зерно даёт одинаковый шум"));
                stack.Children.Add(seedRow);
                stack.Children.Add(Placement());
                break;
            default:
                TextBlock where = Ui.Text("", 11, PanelBrushes.Secondary, italic: true);
                // This text is rebuilt on every refresh from the selected track and the cursor,
                // and falls back to a prompt when no track is selected.
                updates.Add(c =>
                    where.Text = c.SelectedTrack is { } track
                        ? Loc.L("Клип «{0}», позиция курсора {1}. Остаток клипа сдвинется вправо.", track.Name, Texts.TimeLabel(c.Cursor))
                        : Loc.L("Выберите клип."));
                stack.Children.Add(where);
                // Three decimals here, where tone and noise durations use two.
                stack.Children.Add(NumberRow(Loc.L("Длительность"), 3, Loc.L("с"), () => d.SilenceDuration, v => d.SilenceDuration = v));
                break;
        }
        stack.Children.Add(error);
        // With no leading control the left star column stays empty, and Cancel and the action
        // button fill the two Auto columns on the right.
        stack.Children.Add(Buttons(null,
            Cancel(Loc.L("Отмена"), c.CancelProcessingSheet),
            Default(StudioController.ProcessingSheetAction(sheet), () => c.ApplyProcessingSheet())));
        Content = stack;
    }

    /// <summary>Область обработки: выбранный файл или выбранные дорожки.</summary>
    private TextBlock Scope()
    {
        var text = Ui.Text("", 11, PanelBrushes.Secondary, italic: true);
        // The text comes from the controller's scope text at each refresh, so it follows changes
        // in selection.
        updates.Add(c => text.Text = c.TimePitchScopeText);
        return text;
    }

    /// <summary>Для тона и шума: дорожка и позиция нового клипа.</summary>
    private TextBlock Placement()
    {
        var text = Ui.Hint("");
        // The cursor time is formatted again on each refresh, so the hint follows cursor moves.
        updates.Add(c => text.Text = Loc.L("Новая дорожка начнётся в позиции курсора {0}.", Texts.TimeLabel(c.Cursor)));
        return text;
    }

    /// <summary>Ползунок с подписью значения и подтверждением по отпусканию.</summary>
    private Control SliderRow(string title, double min, double max, double step, Func<double> get, Action<double> set, Func<double, string> display)
    {
        TextBlock value = Ui.Text("", 12, PanelBrushes.Secondary);
        CommitSlider slider = new(min, max, step);
        Ui.AutomationHelp(slider, title);
        // Both dragging and release write through the same setter, so the setting changes while
        // the slider moves and again with the final value.
        slider.Dragged += set;
        slider.Committed += set;
        // get() is called twice: once to move the slider and once for the value label beside it.
        updates.Add(_ => { slider.Show(get()); value.Text = display(get()); });
        return Ui.VStack(6, Ui.Row(Ui.Text(title), value), slider);
    }

    private Control NumberRow(string title, int digits, string unit, Func<double> get, Action<double> set)
    {
        NumberField field = new(digits);
        field.Committed += set;
        Ui.AutomationHelp(field, title);
        // The field is refreshed from the setting, so a value the controller changed after a
        // commit shows up here.
        updates.Add(_ => field.Value = get());
        var unitText = Ui.Text(unit, 11, PanelBrushes.Secondary);
        unitText.Width = 22;
        return Ui.Row(Ui.Text(title), field, unitText);
    }

    /// <summary>
    /// Returns true: the placement hints and the silence label include the cursor position.
    /// </summary>
    protected override bool WatchesCursor => true;

    protected override void Refresh(StudioController c)
    {
        // The whole sheet, buttons included, is disabled while the controller reports Locked.
        IsEnabled = !c.Locked;
        foreach (var update in updates)
            update(c);
        // The error is shown after all updates; ErrorText stays hidden unless the controller both
        // flags the sheet error and has a message.
        error.Show(c);
    }
}
