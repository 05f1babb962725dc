using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WaveStudio.App.Logic;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views.Panels;

/// <summary>
/// The inspector's Essential Sound tab: the selected clip's sound type, the processors that type
/// offers (<see cref="EssentialLayout"/>) each with its switch and amount, loudness matching, and
/// the reset. The rows are rebuilt when the clip or its type changes; otherwise only their values.
/// </summary>
public sealed class EssentialSoundPanel : ControllerView
{
    private StudioController? c;
    private readonly TextBlock clipName;
    private readonly Segmented<SoundType?> type;
    private readonly TextBlock choose;
    private readonly StackPanel sections = new() { Spacing = 14 };
    private readonly StackPanel loudnessGroup;
    private readonly Toggle match;
    private readonly Picker<double> target;
    private readonly Button rematch;
    private readonly Button reset;
    private readonly Control withClip;
    private readonly TextBlock noClip;

    /// <summary>
    /// Rebuild fills this only for the options of the current type, and Refresh sets values through
    /// these entries.
    /// </summary>
    private readonly Dictionary<EssentialOption, (Toggle Switch, ValueSlider Amount)> rows = [];
    /// <summary>
    /// These are null when the current layout has no equalizer or ducking row, so Refresh checks
    /// them before setting values.
    /// </summary>
    private Picker<DialogueEQ>? eqPreset;
    private Toggle? duck;
    // The clip and type the rows were built for.
    private (Guid Clip, SoundType? Type)? built;

    public EssentialSoundPanel()
    {
        clipName = Ui.Text("", 12, null, FontWeight.Medium, false, false, true);
        // Choosing a segment sends the type. A null value, meaning no type, is never sent.
        type = new Segmented<SoundType?>(EssentialSoundInfo.SoundTypes.Select(t => ((SoundType?)t, EssentialSoundInfo.Title(t))),
            t => { if (t is { } picked) c?.SetEssentialType(picked); }, 10);
        choose = Ui.Hint(Loc.L("Выберите, что звучит в клипе: панель подберёт обработку для этого типа."), 11);

        match = new Toggle(Loc.L("Выровнять громкость"), on => c?.SetEssentialMatchLoudness(on));
        target = new Picker<double>(StudioController.EssentialTargets.Select(t => (t, EssentialLayout.TargetTitle(t))),
            t => c?.SetEssentialTarget(t), Loc.L("Цель громкости")) { Width = 120 };
        rematch = Ui.Button(Loc.L("Измерить заново"), () => c?.RematchEssentialLoudness(), small: true);
        loudnessGroup = Ui.VStack(8, Ui.Section(Loc.L("ГРОМКОСТЬ")), match,
            Ui.Row(Ui.Text(Loc.L("Цель"), 11), target), rematch);

        reset = Ui.Button(Loc.L("Сбросить"), () => c?.ResetEssentialSound(), wide: true,
            help: Loc.L("Убрать обработку основного звука с клипа; остальные эффекты цепочки остаются"));

        withClip = Ui.VStack(14, clipName, type, choose, sections, loudnessGroup, Ui.Divider(), reset);
        noClip = Ui.Text(Loc.L("Клип не выбран"), 12, PanelBrushes.Secondary);
        noClip.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;

        var root = new Panel { Margin = new Thickness(14), Children = { withClip, noClip } };
        Content = new ScrollViewer
        {
            Content = root,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Background = PanelBrushes.Panel,
        };
    }

    protected override void Build(StudioController controller) => c = controller;

    protected override void Refresh(StudioController controller)
    {
        c = controller;
        IsEnabled = !controller.Locked;
        var track = controller.SelectedTrack;
        withClip.IsVisible = track is not null;
        noClip.IsVisible = track is null;
        if (track is null)
        {
            // Forgetting the built key makes the next selected clip rebuild its rows, even when it
            // is the same clip.
            built = null;
            return;
        }

        var settings = track.EssentialSound;
        clipName.Text = track.Name;
        type.Value = settings?.Type;
        choose.IsVisible = settings is null;
        loudnessGroup.IsVisible = reset.IsVisible = settings is not null;
        // Rows are rebuilt only when the clip or its type differs. Otherwise the same controls
        // just take new values below.
        if (built != (track.Id, settings?.Type)) Rebuild(track.Id, settings?.Type);
        // With no settings there is no type, so Rebuild left no rows and nothing below applies.
        if (settings is null) return;

        foreach (var (option, (toggle, amount)) in rows)
        {
            var value = StudioController.EssentialValue(option, settings);
            toggle.Title = StudioController.EssentialOptionTitle(option, settings);
            toggle.Value = value.Enabled;
            amount.Value = value.Amount;
            // An amount can't be changed while its option is switched off.
            amount.IsEnabled = value.Enabled;
        }
        if (eqPreset is not null) eqPreset.Value = settings.EqPreset;
        if (duck is not null) duck.Value = settings.DuckUnderDialogue;
        match.Value = settings.MatchLoudness;
        target.Value = settings.TargetLUFS;
        // The target and re-measure apply only while loudness matching is on.
        target.IsEnabled = rematch.IsEnabled = settings.MatchLoudness;
    }

    /// <summary>The rows of the type's sections; none before a type is chosen.</summary>
    private void Rebuild(Guid clip, SoundType? soundType)
    {
        // Everything from the previous type is dropped first, so no control of an old layout keeps
        // receiving values.
        built = (clip, soundType);
        rows.Clear();
        eqPreset = null;
        duck = null;
        sections.Children.Clear();
        if (soundType is not { } kind) return;
        foreach (var section in EssentialLayout.Sections(kind))
        {
            var stack = Ui.VStack(10, Ui.Section(section.Title.ToUpperInvariant()));
            foreach (var row in section.Rows) stack.Children.Add(Row(row));
            sections.Children.Add(stack);
        }
    }

    private Control Row(EssentialRow row)
    {
        // A row without an option is the ducking switch.
        if (row.Option is not { } option)
        {
            duck = new Toggle(Loc.L("Приглушать под диалогом"), on => c?.SetEssentialDucking(on), row.Hint);
            return duck;
        }
        var (low, high) = EssentialLayout.AmountRange(option);
        // The toggle starts with an empty title, and Refresh titles it from the settings.
        var toggle = new Toggle("", on => c?.SetEssentialEnabled(option, on), row.Hint);
        var amount = new ValueSlider(Loc.L("Величина"), low, high, v => EssentialLayout.AmountText(option, v), true, 0.1);
        amount.Committed += v => c?.SetEssentialAmount(option, v);
        // If an option is listed twice, only its last row is kept in rows.
        rows[option] = (toggle, amount);
        var stack = Ui.VStack(4, toggle, amount);
        // The voice equalizer also picks its curve.
        if (option == EssentialOption.Eq)
        {
            eqPreset = new Picker<DialogueEQ>(EssentialSoundInfo.DialogueEQs.Select(e => (e, EssentialSoundInfo.Title(e))),
                e => c?.SetEssentialEqPreset(e), Loc.L("Пресет эквалайзера")) { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            stack.Children.Add(eqPreset);
        }
        return stack;
    }
}
