/*
 * Speed-and-pitch sheet. Two sliders write TimeRate and TimeSemitones to the controller while they
 * are dragged and again when they are committed, so the controller's values track the handle.
 * Refresh shows those values back on the sliders and text labels, along with the scope text, the
 * lock state and whether Apply is available.
 */
using Avalonia.Controls;
using Avalonia.Media;
using WaveStudio.App.Logic;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>
/// «Скорость и тон» — бывшая раскрывающаяся секция боковой колонки, в лист.
/// Контролы возникают разово и отдают правку контроллеру; обновление повторяет
/// содержимое и блокировку.
/// </summary>
public sealed class TimePitchSheet : SheetContent
{
    private TextBlock scope = null!, rateText = null!, pitchText = null!;
    private CommitSlider rate = null!, pitch = null!;
    private Button apply = null!;

    public override string Title => Loc.L("Скорость и тон");
    public override double SheetWidth => 400;
    public override void Dismiss(StudioController controller) => controller.ShowTimePitch = false;

    protected override void Build(StudioController c)
    {
        scope = Ui.Text("", 11, brush: PanelBrushes.Secondary, italic: true);
        // Rate runs from 0.5 to 2 in steps of 0.05.
        rate = new CommitSlider(0.5, 2, 0.05);
        // Dragged and Committed both write the same property, so the value also updates during a
        // drag, not just on release.
        rate.Dragged += v => c.TimeRate = v;
        rate.Committed += v => c.TimeRate = v;
        Ui.AutomationHelp(rate, Loc.L("Скорость"));
        // Pitch runs from -12 to 12 semitones in whole steps.
        pitch = new CommitSlider(-12, 12, 1);
        pitch.Dragged += v => c.TimeSemitones = v;
        pitch.Committed += v => c.TimeSemitones = v;
        Ui.AutomationHelp(pitch, Loc.L("Тон"));
        rateText = Ui.Text("", 12, brush: PanelBrushes.Secondary);
        pitchText = Ui.Text("", 12, brush: PanelBrushes.Secondary);
        apply = Default(Loc.L("Применить"), () => c.ApplyTimePitch(), true);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(26),
            Spacing = 18,
            Children =
            {
                Heading(Loc.L("Скорость и тон")),
                scope,
                Ui.VStack(6,
                    Ui.Row(Ui.Text(Loc.L("Скорость")), rateText),
                    rate,
                    Ui.Hint(Loc.L("Меняет темп и длительность, высота тона сохраняется."))),
                Ui.VStack(6,
                    Ui.Row(Ui.Text(Loc.L("Тон")), pitchText),
                    pitch,
                    Ui.Hint(Loc.L("Меняет высоту, длительность сохраняется."))),
                Buttons(Ui.Button(Loc.L("Сброс"), c.ResetTimePitch),
                    Cancel(Loc.L("Отмена"), () => c.ShowTimePitch = false),
                    apply),
            },
        };
    }

    protected override void Refresh(StudioController c)
    {
        IsEnabled = !c.Locked;
        scope.Text = c.TimePitchScopeText;
        // The sliders are updated from the controller each refresh, so a reset or any other
        // outside change shows up on the handles.
        rate.Show(c.TimeRate);
        pitch.Show(c.TimeSemitones);
        rateText.Text = "×" + PanelText.F(c.TimeRate);
        // The plural form is chosen from the absolute value rounded away from zero, while the
        // shown number keeps its sign. For -2.5, rounding gives -3, so the count is 3 and
        // "полутона" is picked, with the text coming from PanelText.Signed(-2.5).
        pitchText.Text = Loc.LP((long)Math.Abs(Math.Round(c.TimeSemitones, MidpointRounding.AwayFromZero)),
            "{1} полутон|{1} полутона|{1} полутонов", PanelText.Signed(c.TimeSemitones));
        apply.IsEnabled = c.CanApplyTimePitch;
    }
}
