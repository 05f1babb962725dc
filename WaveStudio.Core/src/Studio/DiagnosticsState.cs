/*
 * Holds the diagnostics panel's state as observable properties that raise change notifications
 * through the inherited Set and OnPropertyChanged. The detection settings live in one immutable
 * DiagnosticSettings value, and the flattened properties read from it and write back by building a
 * modified copy, so every edit passes through the Settings setter. Scan results have internal
 * setters, so only code in this assembly writes them. Tool parameters are plain fields with their
 * own defaults.
 */
using System;
using System.Collections.Immutable;
using WaveStudio.Core.Diagnostics;
using WaveStudio.Core.Dsp;

namespace WaveStudio.Core.Studio;

/// <summary>
/// State of the diagnostics panel: the detection settings, the last scan and its
/// selection, and the parameters of the width, center-extract, tone, noise and
/// silence tools.
/// </summary>
public sealed class DiagnosticsState : ObservableObject
{
    /// <summary>Which module the panel is showing.</summary>
    DiagnosticKind kind;
    /// <summary>
    /// Kind is what the panel shows, kept apart from ScannedKind, so switching modules does not
    /// relabel the findings of an earlier scan.
    /// </summary>
    public DiagnosticKind Kind { get => kind; set => Set(ref kind, value); }

    DiagnosticSettings settings = new();
    public DiagnosticSettings Settings
    {
        get => settings;
        set
        {
            // When Set reports no change, the flattened properties are not announced again.
            if (!Set(ref settings, value)) return;
            // Each name here reads through settings, so a new settings value can change all of
            // them at once and each is announced. A property added to this group must join the
            // list, or bound views will not refresh when Settings is replaced whole.
            foreach (string property in new[]
            {
                nameof(ClickSensitivity), nameof(ClipThresholdDB), nameof(ClipMinRun),
                nameof(DeclipHeadroomDB), nameof(SilenceThresholdDB), nameof(SilenceMinDuration),
                nameof(SilenceDelete), nameof(SilenceKeepPause),
            })
            {
                OnPropertyChanged(property);
            }
        }
    }

    public double ClickSensitivity
    {
        get => settings.ClickSensitivity;
        // Each flattened setter builds a copy with one member changed and assigns it to Settings,
        // so notification and the fan-out above stay in one place.
        set => Settings = settings with { ClickSensitivity = value };
    }

    public double ClipThresholdDB
    {
        get => settings.ClipThresholdDB;
        set => Settings = settings with { ClipThresholdDB = value };
    }

    public int ClipMinRun
    {
        get => settings.ClipMinRun;
        // The clamp keeps the run within 1 to 64: 0 is stored as 1, 100 as 64. The getter then
        // returns the clamped value, not the value written.
        set => Settings = settings with { ClipMinRun = Math.Clamp(value, 1, 64) };
    }

    public double DeclipHeadroomDB
    {
        get => settings.DeclipHeadroomDB;
        set => Settings = settings with { DeclipHeadroomDB = value };
    }

    public double SilenceThresholdDB
    {
        get => settings.SilenceThresholdDB;
        set => Settings = settings with { SilenceThresholdDB = value };
    }

    /// <summary>The shortest pause counted as silence.</summary>
    public double SilenceMinDuration
    {
        get => settings.SilenceMinDuration;
        // Unlike ClipMinRun, the silence values and the other doubles pass through unclamped.
        set => Settings = settings with { SilenceMinDuration = value };
    }

    /// <summary>Delete detected silences outright instead of trimming</summary>
    public bool SilenceDelete
    {
        get => settings.SilenceDelete;
        set => Settings = settings with { SilenceDelete = value };
    }

    /// <summary>The duration a trimmed pause is held to.</summary>
    public double SilenceKeepPause
    {
        get => settings.SilenceKeepPause;
        set => Settings = settings with { SilenceKeepPause = value };
    }

    // ------------------------------------------------------------------
    // The scan.
    // ------------------------------------------------------------------

    ImmutableArray<DiagnosticFinding> findings = ImmutableArray<DiagnosticFinding>.Empty;
    /// <summary>The findings of the last scan.</summary>
    public ImmutableArray<DiagnosticFinding> Findings { get => findings; internal set => Set(ref findings, value); }

    /// <summary>
    /// Starts empty, like Findings, so a panel with no scan has nothing selected.
    /// </summary>
    ImmutableHashSet<Guid> selected = ImmutableHashSet.Create<Guid>();
    /// <summary>The selected findings.</summary>
    public ImmutableHashSet<Guid> Selected { get => selected; internal set => Set(ref selected, value); }

    Guid? trackId;
    /// <summary>
    /// TrackId, Revision, ScannedKind and ScannedRange stay null or default until assigned from
    /// inside the assembly.
    /// </summary>
    public Guid? TrackId { get => trackId; internal set => Set(ref trackId, value); }

    Guid? revision;
    public Guid? Revision { get => revision; internal set => Set(ref revision, value); }

    DiagnosticKind scannedKind;
    public DiagnosticKind ScannedKind { get => scannedKind; internal set => Set(ref scannedKind, value); }

    FrameRange? scannedRange;
    public FrameRange? ScannedRange { get => scannedRange; internal set => Set(ref scannedRange, value); }

    ClosedRange? findingSelection;
    /// <summary>The span the selected findings cover; null with no selection.</summary>
    public ClosedRange? FindingSelection { get => findingSelection; internal set => Set(ref findingSelection, value); }

    /// <summary>
    /// Starts false on each new instance.
    /// </summary>
    bool headroomApplied;
    /// <summary>Whether a Process already consumed the headroom</summary>
    public bool HeadroomApplied { get => headroomApplied; internal set => Set(ref headroomApplied, value); }

    // ------------------------------------------------------------------
    // Tool parameters.
    // ------------------------------------------------------------------

    /// <summary>The stereo width in percent</summary>
    public double WidthPercent { get => widthPercent; set => Set(ref widthPercent, value); }

    /// <summary>
    /// Starts at 100.
    /// </summary>
    double widthPercent = 100;

    public CenterExtractSettings Center { get => center; set => Set(ref center, value); }

    /// <summary>
    /// Starts from the default constructor of CenterExtractSettings.
    /// </summary>
    CenterExtractSettings center = new();

    /// <summary>The open processing sheet; null when closed.</summary>
    public ProcessingSheet? Sheet { get => sheet; set => Set(ref sheet, value); }

    ProcessingSheet? sheet;

    public ToneWaveform ToneWaveform { get => toneWaveform; set => Set(ref toneWaveform, value); }

    /// <summary>
    /// With no initializer, the waveform starts as the enum's zero value.
    /// </summary>
    ToneWaveform toneWaveform;

    public double ToneFrequency { get => toneFrequency; set => Set(ref toneFrequency, value); }

    /// <summary>
    /// The tone defaults to 1000, -6 dB and 5 for duration.
    /// </summary>
    double toneFrequency = 1000;

    public double ToneLevelDB { get => toneLevelDB; set => Set(ref toneLevelDB, value); }

    double toneLevelDB = -6;

    public double ToneDuration { get => toneDuration; set => Set(ref toneDuration, value); }

    double toneDuration = 5;

    public NoiseColor NoiseColor { get => noiseColor; set => Set(ref noiseColor, value); }

    /// <summary>
    /// The noise defaults to Pink, -20 dB and 5 for duration.
    /// </summary>
    NoiseColor noiseColor = NoiseColor.Pink;

    public double NoiseLevelDB { get => noiseLevelDB; set => Set(ref noiseLevelDB, value); }

    double noiseLevelDB = -20;

    public double NoiseDuration { get => noiseDuration; set => Set(ref noiseDuration, value); }

    double noiseDuration = 5;

    /// <summary>The seed of the generated noise.</summary>
    public int NoiseSeed { get => noiseSeed; set => Set(ref noiseSeed, value); }

    /// <summary>
    /// The seed starts at 1 rather than the int default of 0.
    /// </summary>
    int noiseSeed = 1;

    public double SilenceDuration { get => silenceDuration; set => Set(ref silenceDuration, value); }

    /// <summary>
    /// This silence length is a tool parameter, separate from SilenceMinDuration and
    /// SilenceKeepPause in the detection settings.
    /// </summary>
    double silenceDuration = 1;
}
