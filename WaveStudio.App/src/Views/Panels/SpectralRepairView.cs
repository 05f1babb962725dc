using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WaveStudio.App.Logic;
using WaveStudio.Core;
using WaveStudio.Core.Spectral;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views.Panels;

/// <summary>The Spectral tab: heal or attenuate the spectrum area selection and its hint list.</summary>
public sealed class SpectralRepairView : UserControl
{
    /// <summary>
    /// Null until the first Show; every handler uses ?. so clicks before then do nothing.
    /// </summary>
    private StudioController? c;
    private readonly ValueSlider attenuation;
    private readonly Button heal;
    private readonly Button attenuate;
    private readonly Button clearMask;
    private readonly TextBlock attenuateTitle;
    private readonly TextBlock hint = Ui.Hint("");
    public SpectralRepairView()
    {
        // The amount ranges from 3 to 60 dB and is shown rounded to whole decibels.
        attenuation = new ValueSlider(Loc.L("Ослабление"), SpectralRepairMode.MinAttenuation,
            SpectralRepairMode.MaxAttenuation, v => Loc.L("{0} дБ", PanelText.F(v, 0)), false);
        attenuation.Committed += value => c?.SetSpectralAttenuation(value);
        ToolTip.SetTip(attenuation, Loc.L("Насколько приглушить выделенную область: 40 дБ и больше — практически тишина"));
        heal = Ui.Button(Loc.L("Восстановить#heal"), () => c?.RepairArea(true),
            icon: PanelIcon.Bandage, help: Loc.L("Заполнить область по соседним участкам до и после неё, сохраняя фазу"));
        // The label's text shows the chosen amount ("Attenuate by N dB"); it is set in Show.
        var content = Ui.Label(PanelIcon.SpeakerWave, "", PanelBrushes.Text);
        // Index 1 is taken to be the label's text block after its icon; the cast fails if Ui.Label
        // builds it otherwise.
        attenuateTitle = (TextBlock)content.Children[1];
        attenuate = new Button { Content = content, Classes = { "wide" } };
        ToolTip.SetTip(attenuate, Loc.L("Приглушить только выделенную область спектра"));
        attenuate.Click += (_, _) => c?.RepairArea(false);
        clearMask = Ui.Button(Loc.L("Очистить маску"), () => c?.ClearSpectralMask(),
            icon: PanelIcon.Eraser);
        Content = Ui.VStack(10, Ui.Subhead(Loc.L("Спектральный ремонт")), hint, attenuation,
            Ui.VStack(6, heal, attenuate), clearMask);
    }
    /// <summary>Shows the repair tools of the spectrum editor being shown.</summary>
    /// <param name="controller">The studio; the buttons act on its spectrum editor's selection.</param>
    public void Show(StudioController controller)
    {
        c = controller;
        hint.Text = controller.SpectralRepairHint;
        attenuation.Value = controller.SpectralAttenuation;
        // Rebuilt on every Show so the button's title follows the committed amount, for example
        // "Attenuate by 24 dB".
        attenuateTitle.Text = Loc.L("Ослабить на {0} дБ", PanelText.F(controller.SpectralAttenuation, 0));
        // Both actions need a spectrum selection; without one they are disabled together.
        heal.IsEnabled = attenuate.IsEnabled = controller.HasSpectralSelection;
        // Clearing is offered only while a mask is active.
        clearMask.IsVisible = controller.SpectralMaskActive;
    }
}
