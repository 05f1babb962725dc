/*
 * Shows a dialog that lowers the selected clip's volume while a chosen speech source plays, and
 * hands the chosen settings to the controller. Build does nothing. Refresh builds the whole
 * layout, and it rebuilds only when the selected clip changes, or when a clip appears or
 * disappears. The chosen voice and settings live in fields. The picker and sliders update those
 * fields, and the confirm button passes them to ConfirmAutoDuck.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using WaveStudio.App.Logic;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>
/// Диалог авто-приглушения: клип приглушается, пока звучит
/// выбранный источник речи, со спадом, восстановлением и удержанием пауз.
/// Текущая огибающая громкости клипа заменяется.
/// </summary>
public sealed class AutoDuckSheet : SheetContent
{
	/// <summary>Запомненная настройка переживает закрытие диалога.</summary>
	private AutoDuckSettings settings = new();

	/// <summary>
	/// Speech source chosen in the picker; it stays null until one is picked and survives rebuilds
	/// for other clips.
	/// </summary>
	private Guid? voice;

	// Пересборка только при смене клипа — чтобы не гасить правку слайдера бегущим опросом.
	private Guid? builtFor;
	/// <summary>
	/// Paired with builtFor so that the last build can be compared with the current selection,
	/// including the no-clip case.
	/// </summary>
	private bool builtWithTrack;

	public override string Title => Loc.L("Автоприглушение под речью");

	public override void Dismiss(StudioController controller) => controller.ShowAutoDuck = false;

	protected override void Build(StudioController c) { }

	protected override void Refresh(StudioController c)
	{
		// Runs on every refresh, even when the layout below is kept, so locking takes effect at
		// once.
		IsEnabled = !c.Locked;
		var clip = c.SelectedTrack;
		// When the same clip is polled again, the existing controls are kept and slider positions
		// are not reset; a null Content forces the first build.
		if (Content is not null && builtWithTrack == (clip is not null) && builtFor == clip?.Id) return;
		builtFor = clip?.Id;
		builtWithTrack = clip is not null;

		var col = new StackPanel { Margin = new Avalonia.Thickness(26), Spacing = 16 };
		col.Children.Add(Heading(Loc.L("Автоприглушение под речью")));

		// With no clip there is nothing to duck, so only a message and a Close button are shown.
		if (clip is null)
		{
			col.Children.Add(Ui.Text(Loc.L("Выберите клип с музыкой."), 12, PanelBrushes.Secondary));
			col.Children.Add(Buttons(null, Cancel(Loc.L("Закрыть"), () => c.ShowAutoDuck = false)));
			Content = col;
			return;
		}

		col.Children.Add(Ui.Hint(Loc.L("Клип «{0}» будет приглушаться, пока звучит речь. Текущая огибающая громкости будет заменена.", clip.Name), 11));

		// Value is restored from the field, so a rebuild for another clip keeps the earlier
		// choice.
		var voicePick = new Picker<Guid?>(
			c.AutoDuckVoiceChoices.Select(v => (v.Id, v.Title)), id => voice = id,
			Loc.L("Источник речи")) { Width = 210, Value = voice };
		col.Children.Add(Ui.Row(Ui.Text(Loc.L("Источник речи"), 12), voicePick));

		// Each slider setter replaces settings with a copy that has one property changed, and the
		// row starts at the remembered value.
		col.Children.Add(Row(Loc.L("Приглушение"), -30, -3, 1, settings.DuckDB, v => PanelText.F(v, 0) + " dB",
			v => settings = settings with { DuckDB = v }));
		col.Children.Add(Row(Loc.L("Порог речи"), -60, -10, 1, settings.ThresholdDB, v => PanelText.F(v, 0) + " dB",
			v => settings = settings with { ThresholdDB = v }));
		col.Children.Add(Row(Loc.L("Спад"), 20, 2000, 10, settings.FadeDownMS, v => Loc.L("{0} мс", PanelText.F(v, 0)),
			v => settings = settings with { FadeDownMS = v }));
		col.Children.Add(Row(Loc.L("Восстановление"), 50, 3000, 10, settings.FadeUpMS, v => Loc.L("{0} мс", PanelText.F(v, 0)),
			v => settings = settings with { FadeUpMS = v }));
		col.Children.Add(Row(Loc.L("Удержание пауз"), 0, 2000, 50, settings.HoldMS, v => Loc.L("{0} мс", PanelText.F(v, 0)),
			v => settings = settings with { HoldMS = v }));

		col.Children.Add(Buttons(null,
			Cancel(Loc.L("Отмена"), () => c.ShowAutoDuck = false),
			Default(Loc.L("Приглушить"), () => c.ConfirmAutoDuck(settings, voice), accent: true)));
		Content = col;
	}

	/// <summary>
	/// Builds a labelled slider with a value readout; both dragging and committing store the value
	/// and refresh the readout text.
	/// </summary>
	private static Control Row(string title, double min, double max, double step, double value,
		Func<double, string> display, Action<double> set)
	{
		var readout = Ui.Text(display(value), 12, PanelBrushes.Secondary);
		var slider = new CommitSlider(min, max, step);
		slider.Show(value);
		Ui.AutomationHelp(slider, title);
		void update(double v) { set(v); readout.Text = display(v); }
		slider.Dragged += update;
		slider.Committed += update;
		return Ui.VStack(4, Ui.Row(Ui.Text(title, 12), readout), slider);
	}
}
