using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Controls;
using WaveStudio.App.Logic;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views.Panels;

/// <summary>Properties of the selected clip (Studio One's Info tab): its name and bounds, plus picked controls that apply to that clip alone
/// while the track's strip keeps the shared level, pan and mute.</summary>
public sealed class ClipPropertiesView : UserControl
{
    private readonly StudioController c;
    private readonly Border bar = new() { Width = 3, CornerRadius = new CornerRadius(2) };
    private readonly TextBox name;
    private readonly TextBlock summary = Ui.Hint("");
    private readonly NumberField start = new(3, 82);
    private readonly ValueSlider gain;
    private readonly ValueSlider pan;
    /// <summary>Silences this clip alone; the track's other clips keep sounding.</summary>
    private readonly Toggle mute;
    private Track? track;

    public Guid TrackId { get; }

    /// <param name="controller">Where the clip is changed.</param>
    /// <param name="trackId">The track whose clip is shown.</param>
    public ClipPropertiesView(StudioController controller, Guid trackId)
    {
        c = controller;
        TrackId = trackId;
        name = new TextBox { Classes = { "plain" }, FontSize = 14, FontWeight = FontWeight.Medium, MinHeight = 0, Watermark = Loc.L("Название клипа") };
        ToolTip.SetTip(name, Loc.L("Название клипа"));
        Ui.AutomationHelp(name, Loc.L("Название клипа"));
        // Enter and leaving the box both commit.
        name.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { CommitName(); e.Handled = true; }
        };
        name.LostFocus += (_, _) => CommitName();

        var text = new StackPanel { Spacing = 5, Margin = new Thickness(8, 0, 0, 0), Children = { name, summary } };
        // The color bar reaches the content's top and height (Studio One) instead of floating in the middle of the strip.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // The bar stays in the Auto column 0 and stretches to the text stack's height.
        Grid.SetColumn(text, 1);
        header.Children.Add(bar);
        header.Children.Add(text);

        start.Committed += value => c.SetClipStart(TrackId, value);
        ToolTip.SetTip(start, Loc.L("Начало клипа, секунды"));
        gain = new ValueSlider(Loc.L("Громкость клипа"), Lane.GainRange.Lower, Lane.GainRange.Upper, StudioController.Decibels, false);
        // Starting to drag stops the studio before the clip level changes.
        gain.Began += c.Stop;
        gain.Committed += value => c.SetClipGain(TrackId, value);
        ToolTip.SetTip(gain, Loc.L("Громкость только этого клипа; громкость всей дорожки — в заголовке дорожки"));
        // While the clip has a pan envelope the slider's readout shows the envelope label in place
        // of a pan value.
        pan = new ValueSlider(Loc.L("Панорама клипа"), -1, 1, value => track is { PanEnvelope.IsEmpty: false }
            ? Loc.L("Огибающая") : StudioController.PanText(value), false);
        pan.Began += c.Stop;
        pan.Committed += value => c.SetClipPan(TrackId, value);
        mute = new Toggle(Loc.L("Выключить клип"), muted => c.SetClipMuted(TrackId, muted),
            Loc.L("Клип не звучит, остальные клипы дорожки звучат"));
        Content = Ui.VStack(14, header, Ui.Row(Ui.Text(Loc.L("Начало, с"), 11, weight: FontWeight.Normal), start),
            gain, pan, mute);
    }

    /// <summary>Shows the selected track's clip.</summary>
    /// <param name="track">The track.</param>
    public void Show(Track track)
    {
        // Focused text that still shows the old name is no edit in progress: it follows the new one.
        var untouched = name.Text == this.track?.Name;
        this.track = track;
        bar.Background = PanelBrushes.Track(track.Color);
        // Skipping the refresh while focused keeps a half-typed name from being replaced by the
        // stored one.
        if (!name.IsFocused || untouched) name.Text = track.Name;    // don't overwrite text being typed
        summary.Text = c.ClipSummary(track);
        start.Value = track.Start;
        gain.Value = track.GainDB;
        pan.Value = track.Pan;
        // A non-empty pan envelope owns the clip's pan, so the knob is disabled until the envelope
        // is cleared.
        var panLocked = !track.PanEnvelope.IsEmpty;
        pan.IsEnabled = !panLocked;
        ToolTip.SetTip(pan, panLocked ? Loc.L("Панорамой управляет огибающая клипа; очистите огибающие, чтобы вернуть ручку")
            : Loc.L("Панорама только этого клипа; панорама дорожки — в заголовке дорожки"));
        mute.Value = track.Muted;
    }

    private void CommitName()
    {
        // Commits can arrive before any Show call; with no track yet there is nothing to rename.
        if (track is null) return;
        // Only spaces and tabs are trimmed, so other whitespace stays part of the name.
        var typed = (name.Text ?? "").Trim(' ', '\t');
        // An empty name is refused: the box reverts to the clip's current name instead of
        // renaming.
        if (typed.Length == 0) { name.Text = track.Name; return; }
        // Enter followed by losing focus commits twice; the second call finds the name unchanged
        // and sends nothing.
        if (typed != track.Name) c.RenameClip(TrackId, typed);
    }
}
