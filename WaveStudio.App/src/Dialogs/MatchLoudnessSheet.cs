/*
 * Measures the loudness and true peak of the selected clips, shows them in a table, and lets the
 * user match them to a chosen target. Every control is built once in the constructor, and each
 * Refresh then syncs it from controller state. The table rows are rebuilt only when the
 * controller's row list differs element by element from the rows last shown. The target picker and
 * the two mode radio buttons write back to the controller, and the Apply and Cancel buttons call
 * controller methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Export;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>
/// Диалог «Сопоставить громкость»: показывает измеренные
/// громкость и пик клипов выделения и выравнивает их к выбранной цели —
/// громкостью клипа или обработкой звука.
/// </summary>
public sealed class MatchLoudnessSheet : SheetContent
{
	private readonly StackPanel rows = new();
	private readonly ScrollViewer rowsScroll;
	private readonly Picker<LoudnessTarget> target;
	private readonly RadioButton keepAudio;
	private readonly RadioButton processAudio;
	private readonly TextBlock hint = Ui.Hint("", 10);
	private readonly ErrorText error = new();
	private readonly StackPanel measuring;
	private readonly Button apply;
	/// <summary>
	/// Stays null until Build or Refresh runs, so every handler wired in the constructor checks it
	/// first.
	/// </summary>
	private StudioController? c;
	/// <summary>
	/// Rows last drawn, kept so that an unchanged list does not rebuild the table.
	/// </summary>
	private IReadOnlyList<MatchLoudnessRow>? shownRows;

	public override string Title => Loc.L("Сопоставить громкость");
	public override double SheetWidth => 560;

	public override void Dismiss(StudioController controller) => controller.CancelMatchLoudness();

	public MatchLoudnessSheet()
	{
		// With horizontal scrolling disabled, the star-width name column shrinks to fit the
		// available width.
		rowsScroll = new ScrollViewer { Content = rows, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
		var header = TableRow(Loc.L("Клип"), "LUFS", Loc.L("Пик dBTP"), Loc.L("Усиление"), Loc.L("Пик после"),
			PanelBrushes.Secondary, FontWeight.SemiBold, 10, null);
		header.Margin = new Thickness(0, 6);
		var table = new Border
		{
			Background = PanelBrushes.Panel, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 0),
			Child = Ui.VStack(0, header, Ui.Divider(), rowsScroll)
		};

		target = new Picker<LoudnessTarget>(
			StudioController.MatchTargets.Select(t => (t, LoudnessTargetInfo.Title(t))),
			t => { if (c is not null) c.MatchTarget = t; }, Loc.L("Цель")) { Width = 230 };
		keepAudio = new RadioButton { Content = Loc.L("Изменить громкость клипа (без изменения звука)"), GroupName = "match-mode", Classes = { "compact" } };
		processAudio = new RadioButton { Content = Loc.L("Обработать звук"), GroupName = "match-mode", Classes = { "compact" } };
		// IsCheckedChanged fires on both checking and unchecking, so only the newly checked button
		// writes; one toggle gives one write.
		keepAudio.IsCheckedChanged += (_, _) => { if (keepAudio.IsChecked == true && c is not null) c.MatchProcessAudio = false; };
		processAudio.IsCheckedChanged += (_, _) => { if (processAudio.IsChecked == true && c is not null) c.MatchProcessAudio = true; };

		measuring = Ui.HStack(8,
			new ProgressBar { IsIndeterminate = true, Width = 60, VerticalAlignment = VerticalAlignment.Center },
			Ui.Text(Loc.L("Измерение…"), 11, PanelBrushes.Secondary));
		apply = Default(Loc.L("Применить"), () => c?.ApplyMatchLoudness(), accent: true);

		var col = new StackPanel { Margin = new Thickness(26), Spacing = 16 };
		col.Children.Add(Heading(Loc.L("Сопоставить громкость")));
		col.Children.Add(Ui.Hint(Loc.L("Интегральная громкость (BS.1770) и истинный пик каждого клипа после цепочки эффектов, до громкости клипа и дорожки."), 11));
		col.Children.Add(table);
		col.Children.Add(Ui.Row(Ui.Text(Loc.L("Цель"), 12), target));
		col.Children.Add(Ui.VStack(4, keepAudio, processAudio));
		col.Children.Add(hint);
		col.Children.Add(error);
		col.Children.Add(Buttons(measuring, Cancel(Loc.L("Отмена"), () => c?.CancelMatchLoudness()), apply));
		Content = col;
	}

	private static Grid TableRow(string name, string lufs, string peak, string gain, string after, IBrush brush,
		FontWeight weight, double size, IBrush? afterBrush)
	{
		// A stretching name column is followed by four fixed-width numeric columns.
		var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,64,68,70,72") };
		string[] cells = [name, lufs, peak, gain, after];
		for (var i = 0; i < cells.Length; i++)
		{
			// The optional afterBrush colours only the last column, the peak after gain.
			var t = Ui.Text(cells[i], size, i == 4 && afterBrush is not null ? afterBrush : brush, weight, false, false, i == 0);
			t.TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Right;
			t.HorizontalAlignment = i == 0 ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
			// An 8-pixel left margin separates each numeric column from the one before it.
			t.Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0);
			Grid.SetColumn(t, i);
			g.Children.Add(t);
		}
		return g;
	}

	protected override void Build(StudioController controller) => c = controller;

	protected override void Refresh(StudioController controller)
	{
		c = controller;
		var list = controller.MatchLoudnessRows;
		// SequenceEqual compares the lists element by element with Equals, so a fresh list with
		// equal rows does not rebuild the table.
		if (shownRows is null || !list.SequenceEqual(shownRows))
		{
			shownRows = list;
			rows.Children.Clear();
			foreach (var r in list)
			{
				var line = TableRow(r.Name, r.Lufs, r.TruePeak, r.Gain, r.After, PanelBrushes.Text, FontWeight.Normal, 11,
					r.OverCeiling ? PanelBrushes.Orange : null);
				line.Height = 26;
				// The bottom border adds 1 pixel, so each row takes 27 pixels in total.
				rows.Children.Add(new Border { Child = line, BorderBrush = PanelBrushes.Line, BorderThickness = new Thickness(0, 0, 0, 1) });
			}
			// The height is 27 per row plus 4, counting at least one row and capped at 260; for
			// example, 3 rows give 85, an empty list gives 31, and 10 rows give 274, which is
			// capped to 260.
			rowsScroll.Height = Math.Min(260, Math.Max(1, list.Count) * 27 + 4);
		}
		// These controls are synced on every refresh, whether or not the table changed.
		target.Value = controller.MatchTarget;
		keepAudio.IsChecked = !controller.MatchProcessAudio;
		processAudio.IsChecked = controller.MatchProcessAudio;
		hint.Text = controller.MatchLoudnessHint;
		error.Show(controller);
		// The indeterminate bar sits in the button row and shows only while measurement runs.
		measuring.IsVisible = controller.MatchMeasuring;
		apply.IsEnabled = controller.CanApplyMatchLoudness;
	}
}
