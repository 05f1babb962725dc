/*
 * Puts a metronome toggle and a tempo/meter button in the toolbar; the tempo/meter button opens a
 * popup for editing the session tempo and beats per bar. The popup works on a local draft: opening
 * it loads the session values into the text field and combo box, the step buttons only change the
 * text, and nothing reaches the controller until Apply calls SetTempo. Watch callbacks keep the
 * button face, metronome state and enabled state in step with the controller. The popupOpen
 * callback is told when the popup opens and closes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Controls;
using WaveStudio.Core;
using WaveStudio.Core.Navigation;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views;

/// <summary>Кнопка метронома и кнопка темпа с попапом темпа и размера.</summary>
public sealed class TempoControl : StackPanel
{
    public TempoControl(StudioController c, Watch watch, Action<bool> popupOpen)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 2;
        VerticalAlignment = VerticalAlignment.Center;

        var metronome = UI.Tool("metronome", Loc.L("Метроном при воспроизведении"), () => c.ToggleMetronome(), WaveStudio.App.Theme.Paint.Accent);
        watch.On(() => metronome.IsActive = c.Metronome, nameof(StudioController.Metronome));

        var bpm   = UI.Label("", 11, weight: FontWeight.Medium);
        var meter = UI.Label("", 9, WaveStudio.App.Theme.Paint.Secondary);
        var face  = UI.Column(1, bpm, meter);
        face.Width = 70;
        // The click handler does nothing; the attached flyout is what opens the popup.
        var open = UI.Flat(face, () => { }, Loc.L("Темп и размер проекта для сетки тактов и метронома"));

        watch.On(() => {
            bpm.Text = Timeline.TimelineMath.TempoLabel(c.Session.Tempo);
            // The denominator is fixed, so 3 beats per bar reads 3/4.
            meter.Text = c.Session.BeatsPerBar + "/4";
        }, nameof(StudioController.Session));

        var tempoField = new TextBox { Width = 70, FontSize = 12, Classes = { "number" } };
        var stepper = UI.Column(1,
            Step("chevron.up", 1),
            Step("chevron.down", -1));
        stepper.VerticalAlignment = VerticalAlignment.Center;
        var tempoLine = UI.Row(4, tempoField, stepper);
        var meterBox = new ComboBox { Width = 90, FontSize = 12 };
        for (var n = BeatGrid.MinBeatsPerBar; n <= BeatGrid.MaxBeatsPerBar; n++) meterBox.Items.Add(n + "/4");
        // Unparseable text falls back to the current session tempo, and parsed values are clamped
        // into the allowed tempo range before use.
        double TempoValue() => NumberField.Parse(tempoField.Text) is { } parsed
            ? Math.Clamp(parsed, BeatGrid.TempoRange.Lower, BeatGrid.TempoRange.Upper)
            : c.Session.Tempo;
        void LoadField(double t) => tempoField.Text = t.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        Button Step(string icon, double delta)
        {
            // Not focusable, so clicking a step does not take focus away from the tempo field.
            var b = new Button
            {
                Content = new IconView { Icon = icon, Width = 9, Height = 9, Foreground = WaveStudio.App.Theme.Paint.Primary },
                Width = 20, Height = 11, MinHeight = 0, Padding = new Thickness(0),
                CornerRadius = new CornerRadius(3), Focusable = false,
            };
            // Rounds to a whole BPM before stepping, so 120.4 with the up arrow becomes 121; the
            // result is clamped and written back to the field only.
            b.Click += (_, _) => LoadField(Math.Clamp(Math.Round(TempoValue()) + delta,
                BeatGrid.TempoRange.Lower, BeatGrid.TempoRange.Upper));
            return b;
        }

        var flyout = new Flyout { Placement = PlacementMode.Top };
        var cancel = UI.Button(Loc.L("Отмена"), () => flyout.Hide(), size: 12);
        var apply  = UI.Button(Loc.L("Применить"), () =>
        {
            // The combo index maps to beats per bar by adding one, matching the list while
            // BeatGrid.MinBeatsPerBar is 1.
            c.SetTempo(TempoValue(), meterBox.SelectedIndex + 1);
            flyout.Hide();
        }, accent: true, size: 12);

        var tempoRow = new DockPanel
        {
            Children = { UI.Dock(tempoLine, Dock.Right), UI.Label(Loc.L("Темп, BPM"), 11, null, false) },
        };
        var meterRow = new DockPanel
        {
            Children = { UI.Dock(meterBox, Dock.Right), UI.Label(Loc.L("Долей в такте"), 11, null, false) },
        };
        var hint = UI.Label(
            Loc.L("Сетка тактов видна в формате времени «Такты и доли»; там же включается привязка к долям."),
            10, WaveStudio.App.Theme.Paint.Secondary, false);
        hint.TextWrapping = TextWrapping.Wrap;
        var buttons = UI.Row(8, cancel, apply);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        var content = UI.Column(12,
            UI.Label(Loc.L("Темп и размер"), 13, null, false, FontWeight.SemiBold),
            tempoRow,
            meterRow,
            hint,
            buttons);
        content.Width = 248;
        // Enter applies and Escape cancels while the popup has focus.
        apply.IsDefault = true;
        cancel.IsCancel = true;
        flyout.Content = content;
        flyout.Opened += (_, _) =>
        {
            // Reloads the draft from the session on every open, discarding edits from a popup
            // closed with Cancel.
            LoadField(c.Session.Tempo);
            meterBox.SelectedIndex = c.Session.BeatsPerBar - 1;
            popupOpen(true);
        };
        flyout.Closed += (_, _) => popupOpen(false);
        open.Flyout = flyout;

        Children.Add(metronome);
        Children.Add(open);
        // A locked controller disables both buttons.
        watch.On(() => IsEnabled = !c.Locked, nameof(StudioController.Locked));
    }
}
