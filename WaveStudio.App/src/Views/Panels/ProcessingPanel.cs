/*
 * Builds the processing panel's Avalonia control tree once in the constructor, then receives a
 * StudioController through Build and Refresh. Refresh reads the controller's selection and
 * settings and shows exactly one of three groups: a hint when nothing is selected, a lane notice
 * when only a lane is selected, or the clip group with edit tiles, gain, effect, noise reduction
 * and, in spectral mode, spectral repair. Every button and slider handler forwards to the stored
 * controller and does nothing while it is null. The master mix slider sits below these groups and
 * is refreshed whatever the selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.Core;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;
using WaveStudio.App.Controls;
using WaveStudio.App.Logic;

namespace WaveStudio.App.Views.Panels;

/// <summary>
/// Левая панель — вкладка «Обработка»: состав выбранного клипа, нормализация выбранного или
/// выделенной части, эффекты процессора DSP и спектральный ремонт выделенного
/// (StudioController.SpectralView) **отдельной группой**.
/// </summary>
public sealed class ProcessingPanel : ControllerView
{
    /// <summary>
    /// Set by Build and by every Refresh; null until the first Build, which is why each handler
    /// guards with c?. or a null check.
    /// </summary>
    private StudioController? c;

    // Состав — состояние/команды выбранного клипа (ClipPropertiesView заменяется при смене клипа).
    private readonly StackPanel clipGroup;
    private readonly ContentControl clipProperties;
    /// <summary>
    /// Kept between refreshes so the same clip reuses its view; cleared when no clip is selected,
    /// so selecting that clip again builds a fresh view.
    /// </summary>
    private ClipPropertiesView? clipView;

    // Нормализация.
    private readonly TextBlock peak;
    private readonly TextBlock scope;
    private readonly NumberField gain;

    // Спектральный ремонт — отдельная группа (видна только в спектральном режиме).
    private readonly StackPanel spectralGroup;
    private readonly SpectralRepairView spectral;

    // DSP — подбор эффекта (Picker по EffectPreset) и шумоподавление.
    private readonly Picker<EffectPreset> effect;
    private readonly TextBlock noiseHint;
    private readonly Button learnNoise;
    private readonly Button reduceNoise;
    private readonly ValueSlider strength;

    // Дорожка без выбранного клипа и текст при отсутствии выбора.
    private readonly StackPanel laneGroup;
    private readonly TextBlock laneTitle;
    private readonly TextBlock noClip;

    // Мастер.
    private readonly ValueSlider master;

    public ProcessingPanel()
    {
        noClip = Ui.Hint(Loc.L("Выберите клип на дорожке, чтобы обработать его звук."), 11);
        laneTitle = Ui.Subhead("");
        laneGroup = Ui.VStack(6, laneTitle, Ui.Hint(Loc.L("Щёлкните клип на дорожке, чтобы обработать его звук.")));

        clipProperties = new ContentControl();
        // Four equal columns, one tile per edit action; each tile sends its action to the
        // controller's Edit.
        var tiles = Ui.Columns(4, 6, 6,
            [EditTile(EditAction.Normalize), EditTile(EditAction.Reverse), EditTile(EditAction.FadeIn), EditTile(EditAction.FadeOut)]);
        // Trim goes through the same Edit call as the tiles, while duplicate and remove use
        // dedicated controller methods.
        var clipCommands = Ui.VStack(6,
            Ui.Columns(2, 6, 6,
            [
                Ui.Button(Loc.L("Дублировать клип"), duplicateClip, wide: true, small: true),
                Ui.Button(Loc.L("Удалить клип"), removeClip, wide: true, small: true),
            ]),
            Ui.Button(EditActionInfo.Title(EditAction.Trim), cropClip, wide: true, small: true));

        // Усиление: пик клипа, область действия и величина в дБ.
        peak = Ui.Text("", 11, PanelBrushes.Accent, FontWeight.Normal, true);
        scope = Ui.Hint("", 10);
        gain = new NumberField(1, 70);
        // Committing only stores the amount in the controller's GainAmount; nothing is applied
        // until the Apply button is pressed.
        gain.Committed += onGainCommitted;
        Ui.AutomationHelp(gain, EditActionInfo.Title(EditAction.Gain));
        var gainRow = Ui.Row(Ui.Text(Loc.L("Усиление, дБ"), 11), gain,
            Ui.Button(Loc.L("Применить"), applyNumericGain, small: true));

        // Items come from EffectPresetInfo.ProcessingCases paired with their titles; picking one
        // only records ChosenEffect, and applyEffect performs it.
        effect = new Picker<EffectPreset>(
            EffectPresetInfo.ProcessingCases.Select(p => (p, EffectPresetInfo.Title(p))),
            onEffect, Loc.L("Эффект")) { HorizontalAlignment = HorizontalAlignment.Stretch };
        var effectRow = Ui.Row(effect, Ui.Button(Loc.L("Применить"), applyEffect, small: true));
        var timePitch = Ui.Button(Loc.L("Скорость и тон"), openTimePitch, wide: true, small: true);

        noiseHint = Ui.Hint("", 10);
        noiseHint.TextWrapping = TextWrapping.Wrap;
        learnNoise = Ui.Button(Loc.L("Запомнить шум"), learnProfile, wide: true, small: true);
        // Strength runs from 0 to 1 and is displayed as a percent; a commit writes it to
        // NoiseStrength.
        strength = new ValueSlider(Loc.L("Сила подавления"), 0, 1, PanelText.Percent, false);
        strength.Committed += onStrength;
        reduceNoise = Ui.Button(Loc.L("Подавить шум"), applyReduce, wide: true, accent: true);

        spectral = new SpectralRepairView();
        spectralGroup = Ui.VStack(14, Ui.Divider(), spectral);

        clipGroup = Ui.VStack(14,
            clipProperties,
            Ui.Divider(),
            Ui.Section(Loc.L("ПРАВКА")), tiles, clipCommands,
            Ui.VStack(8, Ui.Row(Ui.Text(Loc.L("Пик"), 11), peak), scope, gainRow),
            Ui.Divider(),
            Ui.Section(Loc.L("ЭФФЕКТ")), effectRow, timePitch,
            Ui.Divider(),
            Ui.Section(Loc.L("ШУМОПОДАВЛЕНИЕ")), noiseHint, learnNoise, strength, reduceNoise,
            spectralGroup);

        // The master level applies to the whole mix, so it stays below whatever is selected.
        master = new ValueSlider(Loc.L("Громкость микса"), -60, 12, StudioController.Decibels, false);
        // Playback is stopped as soon as dragging begins, before any master value is committed
        // through SetMaster.
        master.Began += stopPlayback;
        master.Committed += onMaster;

        // Refresh makes exactly one of noClip, laneGroup and clipGroup visible, so they stack in
        // the same slot above the master slider.
        var root = Ui.VStack(14, noClip, laneGroup, clipGroup, Ui.Divider(), master);
        root.Margin = new Thickness(14);
        Content = new ScrollViewer
        {
            Content = root,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Background = PanelBrushes.Panel,
        };
    }

    /// <summary>Плитка одного действия правки.</summary>
    private Button EditTile(EditAction action)
    {
        var caption = new TextBlock
        {
            Text = EditActionInfo.Title(action),
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Вертикальная плитка с иконкой и текстом подписи.
        var stack = new StackPanel
        {
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(new Border
        {
            Child = PanelIcons.Make(Icon(action), PanelBrushes.Text, 18, 1.4),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(caption);

        var button = new Button
        {
            Content = stack,
            Height = 64,
            Padding = new Thickness(4, 0),
            Background = PanelBrushes.Raised,
            Foreground = PanelBrushes.Text,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Classes.Add("chip");
        ToolTip.SetTip(button, EditActionInfo.Title(action));
        // The lambda reads c at click time, so tiles created before Build still reach the
        // controller once it is set.
        button.Click += (_, _) => c?.Edit(action);
        return button;
    }

    /// <summary>
    /// Actions without their own icon, such as Trim or Gain, fall back to the Sliders icon.
    /// </summary>
    private static PanelIcon Icon(EditAction action) => action switch
    {
        EditAction.Normalize => PanelIcon.Normalize,
        EditAction.Reverse => PanelIcon.Reverse,
        EditAction.FadeIn => PanelIcon.FadeIn,
        EditAction.FadeOut => PanelIcon.FadeOut,
        _ => PanelIcon.Sliders,
    };

    // ------------------------------------------------------------------ жизненный цикл

    protected override void Build(StudioController controller) => c = controller;

    protected override void Refresh(StudioController controller)
    {
        c = controller;
        // A locked controller disables the whole panel, master slider included.
        IsEnabled = !controller.Locked;

        // Состав драйвится выбранным клипом; без него операций нет — вместо них текст о выборе.
        var clip = controller.SelectedTrack;
        clipGroup.IsVisible = clip is not null;
        // A lane is considered only when no clip is selected; with a clip selected the lane notice
        // stays hidden.
        var lane = clip is null ? controller.SelectedLane : null;
        laneGroup.IsVisible = lane is not null;
        noClip.IsVisible = clip is null && lane is null;
        if (lane is not null)
            laneTitle.Text = Loc.L("Дорожка «{0}»: клип не выбран", lane.Name);

        if (clip is not null)
        {
            // When clipView is null the lifted comparison is true, so a view is always created for
            // the first clip; afterwards it is rebuilt only when the clip id changes, and Show
            // refreshes it on every pass.
            if (clipView?.TrackId != clip.Id)
                clipProperties.Content = clipView = new ClipPropertiesView(controller, clip.Id);
            clipView.Show(clip);

            peak.Text = StudioController.PeakText(clip);
            // The peak text turns red when PeakOver reports the clip's peak as over, otherwise it
            // uses the accent colour.
            peak.Foreground = StudioController.PeakOver(clip) ? PanelBrushes.Red : PanelBrushes.Accent;
            scope.Text = controller.SelectionScopeText;
            gain.Value = controller.GainAmount;

            // The spectral group is visible only while a clip is selected and the controller is in
            // spectral view, and its Show is called only in that case.
            spectralGroup.IsVisible = controller.SpectralView;
            if (controller.SpectralView)
                spectral.Show(controller);

            effect.Value = controller.ChosenEffect;
            // The hint text depends only on whether a noise profile has been learned.
            noiseHint.Text = PanelText.NoiseHint(controller.NoiseProfile is not null);
            learnNoise.IsEnabled = controller.CanLearnNoise;
            strength.Value = controller.NoiseStrength;
            reduceNoise.IsEnabled = controller.CanReduceNoise;
        }
        else
        {
            clipView = null;
        }

        // Updated on every refresh, even with nothing selected, because the master slider is
        // always in the tree.
        master.Value = controller.Session.MasterDB;
    }

    private void onGainCommitted(double value) { if (c is not null) c.GainAmount = value; }

    private void applyNumericGain()
    {
        if (c is null) return;
        // If the field text does not parse, GainAmount keeps its last committed value and
        // ApplyGain still runs with it; for example, committing 6 and then typing text ParseField
        // rejects applies 6 dB.
        if (PanelText.ParseField(gain.Text) is { } value)
            c.GainAmount = value;
        c.ApplyGain();
    }

    private void onEffect(EffectPreset p) { if (c is not null) c.ChosenEffect = p; }

    private void applyEffect() => c?.ApplyEffect();

    private void openTimePitch() => c?.OpenTimePitch();

    private void learnProfile() => c?.LearnNoise();

    private void onStrength(double value) { if (c is not null) c.NoiseStrength = value; }

    private void applyReduce() => c?.ReduceNoise();

    private void duplicateClip() => c?.DuplicateClip();

    private void cropClip() => c?.Edit(EditAction.Trim);

    private void removeClip() => c?.RemoveClip();

    private void stopPlayback() => c?.Stop();

    private void onMaster(double value) => c?.SetMaster(value);
}
