/*
 * Holds the controller's static menu and property-name tables, and runs spectral repair and the
 * loudness-match rows. RepairSpectral picks a mask from painted strokes or from the time and
 * frequency selections and checks that it overlaps the selected clip. Only then does it stop
 * playback, set Busy and Status, and pass SpectralRepair.Repair to RunDspAsync inside Launch. It
 * recolors the live spectrogram once the audio has changed. BuildMatchRow turns a cached,
 * still-current measurement into display strings for one track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Dsp;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Export;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;
using WaveStudio.Core.Spectral;

namespace WaveStudio.Core.Studio;

public sealed partial class StudioController : ObservableObject, IDisposable
{
    /// <summary>
    /// Names of command-availability and title properties; derived spreads this whole list at its
    /// end, so every name added here is also part of derived.
    /// </summary>
    static readonly string[] CommandFlags =
    [
        "CanNewProject", "CanOpen", "CanSave", "CanExport", "CanUndo", "CanRedo", "UndoTitle", "RedoTitle", "CanCopy",
        "CanPaste", "CanSelectAll", "CanNewLane", "CanSplit", "CanDuplicateClip", "CanDuplicateLane", "CanRemoveClip",
        "CanRemoveLane", "CanMoveLaneUp", "CanMoveLaneDown", "CanSetLaneColor", "CanToggleAutoCrossfade", "AutoCrossfade",
        "CanSetEssentialType", "CanResetEssentialSound", "CanOpenAutoDuck", "CanClearEnvelopes", "CanBounce", "CanSwitchMode",
        "CanZoomIn", "CanZoomOut", "CanZoomToSelection", "CanAddMarker", "CanExportMarkerRanges", "CanExportMarkerCsv",
        "CanGoToMarker", "CanEdit", "CanApplyEffect", "CanLearnNoise", "CanReduceNoise", "CanMatchLoudness", "CanTimePitch",
        "CanRepairSpectral", "CanApplyChannelOperation", "CanSaveFavorite", "CanApplyFavorite", "CanManageFavorites",
        "CanBatch", "CanGenerate", "CanInsertSilence", "CanSeekToStart", "CanStop", "CanPlay", "CanRecord", "CanToggleLoop",
        "CanFlattenRack", "CanScanDiagnostics", "CanFixSelectedFindings", "CanFixAllFindings", "CanAmplitudeZoomIn",
        "CanAmplitudeZoomOut", "CanExportSelection", "CanExportSelectedTrack", "ExportSelectedTrackTitle", "CanDither",
        "CanAddRackEffect", "CanClearSpectralMask", "CanShowSpectralTools", "CanToggleEnvelopes"
    ];

    /// <summary>
    /// Equalizer presets come first, in the order of EffectPresetInfo.All, followed by every
    /// processing case.
    /// </summary>
    public static readonly IReadOnlyList<EffectPreset> RackMenuPresets =
        [.. EffectPresetInfo.All.Where(p => EffectPresetInfo.IsEqualizer(p)), .. EffectPresetInfo.ProcessingCases];

    /// <summary>
    /// State property names, followed by all CommandFlags through the spread.
    /// </summary>
    static readonly string[] derived =
    [
        "Locked", "RecordArmed", "SelectedIndex", "SelectedTrack", "SelectedLane", "Title", "WindowSubtitle",
        "TimelineDuration", "ProjectMegabytes", "Playhead", "TimeReadout", "RulerStep", "SheetShowsError",
        "RescansPreviousRange", "SpectralMaskActive", "HasSpectralSelection", "ExportOptions", "ExportEffectiveRateNote",
        "ShouldFollowPlayhead", "PlayButtonTitle", "RecordButtonTitle", "DiagnosticsScopeText", "DiagnosticsFindingsTitle",
        "DiagnosticsFindingsClip", "SpectralRepairHint", "RepairAttenuationTitle", "EssentialOwnedSlotCount", "BatchRack",
        "BatchRackSummary", "SavedInputMissing", "MatchLoudnessRows", "CanApplyMatchLoudness", "SelectionScopeText",
        "AutoDuckVoiceChoices", "BatchSources", "CanStartBatch", "DefaultFavoriteName", "TimePitchScopeText",
        "ExportSelectedTrackHelp", "MatchCeilingLabel", "MatchLoudnessHint", "EnvelopesEditable", "SavedOutputMissing",
        "LoopText", "SelectionFormatted", "SelectedLength", "FrequencySelection", "TotalLength", "TrackOffsetText",
        .. CommandFlags
    ];

    public static readonly IReadOnlyList<ChannelOperation> MenuChannelOperations =
    [
        ChannelOperation.Swap, ChannelOperation.Mono, ChannelOperation.LeftToBoth, ChannelOperation.RightToBoth,
        ChannelOperation.InvertLeft
    ];

    public static readonly IReadOnlyList<double> EssentialTargets = [-23, -19, -16, -14];

    /// <summary>
    /// Every loudness target except the type's default value.
    /// </summary>
    public static readonly IReadOnlyList<LoudnessTarget> MatchTargets = [.. LoudnessTargetInfo.All.Where(t => t != default)];

    /// <summary>Восстановление или ослабление выделенной спектральной области. Сначала берётся рисованная маска,
    /// а без неё — прямоугольник из выделения по времени и по частоте.</summary>
    public Task RepairSpectral(SpectralRepairMode mode)
    {
        // A locked session or a missing track returns a completed task and sets no Error, unlike
        // the checks below.
        if (Locked || SelectedTrack is not { } track) return Task.CompletedTask;
        bool painted = SpectralMaskActive;
        SpectralMask mask;
        // A painted mask takes priority; otherwise the rectangle is built in clip-relative time,
        // so a 12–14 s selection on a clip starting at 10 s becomes 2–4 s.
        if (painted) mask = spectralMask;
        else if (selection is { } span && freqSelection is { } band)
            mask = new SpectralMask([new SpectralRegion(
                new SpectralShape.Rectangle((span.Lower - track.Start, span.Upper - track.Start), (band.Lower, band.Upper)), false)]);
        else
        { Error = Loc.L("В режиме «Спектр» выделите область прямоугольником, кистью или лассо."); return Task.CompletedTask; }
        // Item1 of the extent is the time range. A null extent is rejected, as is a region ending
        // at or before 0, or starting at or past the clip duration (a 6–7 s region on a 5 s clip).
        if (mask.Extent is not { } extent || extent.Item1.Item2 <= 0 || extent.Item1.Item1 >= track.Audio.Duration)
        { Error = Loc.L("Выделите область внутри выбранного клипа."); return Task.CompletedTask; }
        // Playback stops only after validation, so a rejected request leaves it running.
        Stop();
        bool heal = mode.IsHeal;
        string title = heal ? Loc.L("Спектральное восстановление") : Loc.L("Ослабление области на {0} дБ", Fmt.F(mode.AttenuationDB, 0));
        Busy = true; Status = heal ? Loc.L("Спектральное восстановление…") : Loc.L("Ослабление области…");
        return Launch(async () =>
        {
            // The spectrogram is recolored after the DSP call is awaited, so it shows the repaired
            // audio.
            await RunDspAsync(title, track, data => SpectralRepair.Repair(data, mask, mode), false);
            await RecolorLiveSpectrogram(track);
        }); }

    /// <summary>
    /// The int cast truncates, so 12.7 dB shows as 12.
    /// </summary>
    public string RepairAttenuationTitle => Loc.L("Ослабить область спектра на {0} дБ", (int)spectralAttenuation);

    /// <summary>
    /// Any spectral selection switches to the action hint. Tools other than Rectangle and Brush get
    /// the lasso text.
    /// </summary>
    public string SpectralRepairHint =>
        HasSpectralSelection ? Loc.L("«Восстановить» заполнит область по соседним участкам, «Ослабить» приглушит только её.")
        : spectralTool switch
        {
            SpectralTool.Rectangle => Loc.L("Выделите на спектрограмме прямоугольник: время по горизонтали, частоты по вертикали."),
            SpectralTool.Brush => Loc.L("Закрасьте кистью щелчок, писк или шум на спектрограмме. Alt + кисть стирает из маски."),
            _ => Loc.L("Обведите лассо область спектра. Alt + лассо вычитает область из маски.")
        };

    /// <summary>
    /// After rounding, the value is clamped to the range from MinAttenuation to MaxAttenuation.
    /// </summary>
    public void SetSpectralAttenuation(double value) =>
        // Принимаются только конечные значения; NaN и ±∞ заменяются на 40 дБ.
        SpectralAttenuation = Math.Min(SpectralRepairMode.MaxAttenuation, Math.Max(SpectralRepairMode.MinAttenuation, Num.Rounded(double.IsFinite(value) ? value : 40)));

    private MatchLoudnessRow BuildMatchRow(Track track)
    {
        // A cached entry that IsCurrent rejects is treated as missing, so the row shows "…" and no
        // gain.
        var entry = matchEntries.TryGetValue(track.Id, out var cached) && LoudnessMatch.IsCurrent(cached, track) ? cached : null;
        // When matching processes the audio itself, the lane fader is ignored (0). Otherwise the
        // lane's gain is used, or 0 if the track has no lane.
        double fader = matchProcessAudio ? 0 : session.LaneFor(track)?.GainDB ?? 0;
        double? gain = entry is null ? null : LoudnessMatch.FaderGain(entry.Measurement, matchTarget, fader);
        // Resulting peak is true peak + gain + fader; for example −3 + 4 + (−2) gives −1.
        double? peak = entry is not null && gain is { } applied ? entry.Measurement.TruePeak + applied + fader : null;
        // A missing peak is negative infinity and never counts as limited. With a ceiling of −1, a
        // peak of −0.9 exceeds −0.95 and is flagged.
        bool limited = peak.GetValueOrDefault(double.NegativeInfinity) > LoudnessTargetInfo.Ceiling(matchTarget) + 0.05;
        // The "лимитер" label replaces the peak only in audio-processing mode; the limited flag is
        // passed in both modes.
        return new MatchLoudnessRow(track.Id, track.Name,
            entry is null ? "…" : Fmt.Minus(entry.Measurement.Lufs ?? double.NegativeInfinity, 1, false),
            entry is null ? "…" : Fmt.Minus(entry.Measurement.TruePeak, 1, false),
            gain is { } gainDb ? Fmt.Minus(gainDb, 1, true) + " dB" : "—",
            matchProcessAudio && limited ? Loc.L("лимитер") : peak is { } resulting ? Fmt.Minus(resulting, 1, false) : "—",
            limited);
    }
}
