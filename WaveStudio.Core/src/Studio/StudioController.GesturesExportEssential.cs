using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Export;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;
using WaveStudio.Core.Spectral;
using WaveStudio.Core.Settings;

namespace WaveStudio.Core.Studio
{
    /// <summary>
    /// The application controller: session, selection, tools, export options and loudness matching.
    /// </summary>
    public sealed partial class StudioController : ObservableObject, System.IDisposable
    {
        // MARK: tool enablement

        /// Trimming is Select-tool, waveform, not detailed work (Shift).
        public bool TrimEnabled(bool detailed) => !detailed && timelineTool != TimelineTool.Razor &&
            (!spectralView || spectralTool == SpectralTool.Rectangle || timelineTool == TimelineTool.Move);

        /// Envelopes are editable with the Select tool, on the waveform or with the spectral rectangle tool.
        public bool EnvelopesEditable => timelineTool == TimelineTool.Select &&
            (!spectralView || spectralTool == SpectralTool.Rectangle);

        // MARK: track lane gestures

        /// Rubber-band selection through empty lane space; lets go only on mouse-up.
        public void LaneDragChanged(Guid? laneId, double startTime, double time, double dx)
        {
            if (Locked) { return; }
            // The first change of a lane drag stops playback and selects the pressed lane,
            // replacing any previous lane selection.
            if (!laneSelecting)
            {
                laneSelecting = true;
                Stop();
                if (laneId is { } id) { SelectedId = null; SelectLane(id, clip: false); }
            }
            // Times are clamped to the timeline first and then snapped.
            double Time(double t) => Snapped(Math.Min(TimelineDuration, Math.Max(0, t)));
            var a = Time(startTime);
            var b = Time(time);
            Cursor = a;
            // The band is further limited to the session's length. A drag entirely past the end
            // gives lo equal to hi, and so no selection.
            var lo = Math.Min(Math.Min(a, b), session.Duration);
            var hi = Math.Min(Math.Max(a, b), session.Duration);
            // The razor never selects. More than 3 of horizontal travel is needed before a band
            // appears.
            Selection = timelineTool != TimelineTool.Razor && Math.Abs(dx) > 3 && hi > lo
                ? new ClosedRange(lo, hi)
                : null;
            // Rubber-band selection over track space focuses the clip under the band, so per-clip edits
            // have something to act on; the band itself still only marks the time range.
            if (laneId is { } lane && Selection is { } range &&
                session.Clip(lane, range)?.Id is var clip && SelectedId != clip)
            {
                SelectedId = clip;
            }
        }

        /// <summary>
        /// This is the only place laneSelecting is reset, so the next drag starts a new band.
        /// </summary>
        public void LaneDragEnded() => laneSelecting = false;

        public void ClipDragChanged(ClipPointer p)
        {
            if (Locked || session.TrackWithId(p.ClipId) is not { } track) { return; }
            // A trim can start only on the first event of a gesture that began on a clip edge, and
            // only when no selection or move is under way. After that, every event goes to
            // DragTrim until release.
            if (gestureTrim is null && !gestureSelecting && !gestureMoving && TrimEnabled(p.Detailed) &&
                p.StartEdge is { } edge)
            {
                gestureTrim = edge;
                BeginTrim(track.Id, edge);
            }

            // The delta is measured from the press, not from the previous event. Trim and move
            // handlers therefore receive the total travel so far.
            var delta = p.Time - p.StartTime;
            if (gestureTrim is { } trim)
            {
                DragTrim(track.Id, delta);
                return;
            }
            else if (timelineTool == TimelineTool.Razor)
            {
                // The razor only places the cut point; the cut happens on release.
                SelectedId = track.Id;
                Cursor = Snapped(Math.Min(session.Duration, Math.Max(0, p.Time)));
                return;
            }
            else if (spectralView && spectralTool != SpectralTool.Rectangle &&
                     timelineTool != TimelineTool.Move && !gestureMoving)
            {
                // The spectrogram has its own selection tools, except while the Move tool is active
                // or a clip is being moved.
                var first = !gestureSelecting;
                if (first)
                {
                    Stop();
                    gestureSelecting = true;
                    SelectedId = track.Id;
                }
                // The time is passed relative to the track start. `first` is true only on the
                // event that started this spectral gesture.
                PaintSpectral(track.Id,
                              p.Time - track.Start,
                              p.Frequency,
                              first,
                              p.Alt,
                              p.SecondsPerPixel,
                              p.PositionPerPixel);
                return;
            }
            else if (!gestureSelecting && !gestureMoving &&
                     (p.Alt || timelineTool == TimelineTool.Move))
            {
                // Travel of 3 or less on both axes does not start a move. Each such event repeats
                // the click, and the first event beyond the threshold starts the drag.
                if (Math.Max(Math.Abs(p.TranslationX), Math.Abs(p.TranslationY)) <= 3)
                {
                    // A press without travel is a click on the clip.
                    ClickClipAt(track.Id, p.StartTime);
                    return;
                }
                gestureMoving = true;
                BeginTrackDrag(track.Id);
            }

            if (gestureMoving)
            {
                // Vertical travel moves the clip to another lane unless the work is detailed;
                // horizontal travel moves it in time.
                var offset = p.Detailed ? 0 : LaneLayout.LaneOffset(p.TranslationY, p.RowHeight);
                DragTrack(track.Id, delta, offset);
                return;
            }
            else if (!gestureSelecting)
            {
                Stop();
                gestureSelecting = true;
                SelectedId = track.Id;
            }

            if (gestureSelecting)
            {
                // The press point and the current point are clamped to the session and snapped. A
                // range appears only after more than 3 of horizontal travel, so a plain press
                // leaves just the cursor.
                var pressed = Snapped(Math.Max(0, Math.Min(session.Duration, p.StartTime)));
                var current = Snapped(Math.Max(0, Math.Min(session.Duration, p.Time)));
                Cursor = pressed;
                Selection = Math.Abs(p.TranslationX) > 3 ? new ClosedRange(Math.Min(pressed, current), Math.Max(pressed, current)) : null;
                // A frequency range is set only in spectral view and only together with a time
                // range.
                if (spectralView && Selection is not null)
                {
                    FreqSelection = new ClosedRange(Math.Min(p.StartFrequency, p.Frequency),
                                                    Math.Max(p.StartFrequency, p.Frequency));
                }
            }
        }

        public void ClipDragEnded()
        {
            // A trim ends the gesture by itself. The return keeps a release after trimming from
            // also running the razor or move endings.
            if (gestureTrim is not null) { EndTrim(); gestureTrim = null; return; }
            // The razor cuts here, on release, even when the drag only placed the cut point.
            if (timelineTool == TimelineTool.Razor) { Split(); }
            if (gestureMoving) { EndTrackDrag(); }
            if (gestureSelecting && spectralView && spectralTool != SpectralTool.Rectangle)
            {
                FinishSpectralShape();
            }
            // These flags are cleared on every non-trim release, whatever the gesture was.
            gestureSelecting = false;
            gestureMoving = false;
        }

        public void ClickClipAt(Guid clipId, double time)
        {
            Stop();
            SelectedId = clipId;
            Selection = null;
            Cursor = Snapped(Math.Min(session.Duration, Math.Max(0, time)));
        }

        // MARK: export

        /// The export dialog is open.
        public bool ShowExport { get => showExport; set => Set(ref showExport, value); }

        /// Only the selected clip rather than the whole project.
        public bool ExportSelection { get => exportSelection; set => Set(ref exportSelection, value); }

        /// Only the selected track, whole and unchanged — the clips and their slips, nothing the
        /// track's level faders do.
        public bool ExportSelectedTrack { get => exportSelectedTrack; set => Set(ref exportSelectedTrack, value); }

        public ExportFormat ExportFormat
        {
            get => exportFormat;
            set { if (Set(ref exportFormat, value)) { RaiseDerived(); } }
        }

        /// Whether the loudness target normalizes the export.
        public bool ExportNormalize
        {
            get => exportNormalize;
            private set => Set(ref exportNormalize, value);
        }

        public LoudnessTarget ExportLoudness
        {
            get => exportLoudness;
            set { if (Set(ref exportLoudness, value)) { RaiseDerived(); } }
        }

        public ExportSampleRate ExportSampleRate
        {
            get => exportSampleRate;
            set { if (Set(ref exportSampleRate, value)) { RaiseDerived(); } }
        }

        public bool ExportDither
        {
            get => exportDither;
            set { if (Set(ref exportDither, value)) { RaiseDerived(); } }
        }

        /// The options sheet as the dialog's selections stand.
        public ExportOptions ExportOptions => new ExportOptions
        {
            Format = exportFormat,
            SampleRate = exportSampleRate,
            Loudness = exportLoudness,
            Dither = exportDither,
        };

        /// Dither applies to 16-bit integer output only.
        public bool CanDither => exportFormat == ExportFormat.Wav16;

        /// Label of the "selected only" export option, by editor mode.
        public string ExportSelectedTrackTitle => editorMode != default
            ? Loc.L("Только выбранная дорожка")
            : Loc.L("Только выбранный клип");

        /// Help text of the "selected only" export option, by editor mode.
        public string ExportSelectedTrackHelp => editorMode != default
            ? Loc.L("Все клипы выбранной дорожки; громкость, панорама и выключение дорожки не учитываются")
            : Loc.L("Клип так, как он звучит в редакторе «Волна»: без громкости, панорамы и автоматизации клипа и дорожки");

        /// Lossless formats always; lossy ones only when the current codec can encode them.
        public IReadOnlyList<ExportFormat> AvailableExportFormats => ExportFormatInfo.All
            .Where(f => !ExportFormatInfo.IsLossy(f) || AudioCodecs.Current?.CanEncode(f) == true).ToList();

        /// The effective output rate, noting when the format caps the chosen one.
        public string ExportEffectiveRateNote
        {
            get
            {
                var rate = ExportOptions.EffectiveSampleRate;
                // The note appears only when the effective rate differs from the one chosen.
                var capped = rate != exportSampleRate ? Loc.L(" (AAC и MP3 — не выше 48 кГц)") : "";
                return Loc.L("Стерео, {0}{1}; пересчёт частоты — мастеринг-качество. FLAC сжимает без потерь; AAC и MP3 — компактные форматы с потерями.",
                             ExportSampleRateInfo.Title(rate), capped);
            }
        }

        /// Fills the dialog from the stored settings; a missing loudness setting is written back.
        public void LoadExportDefaults()
        {
            var options = settings.ExportOptions;
            ExportFormat = options.Format;
            ExportNormalize = settings.ExportNormalize;
            ExportLoudness = options.Loudness;
            if (settings.ExportLoudness == null)
            {
                // A settings file without a loudness entry gets the loaded target's raw name
                // written back, so later loads find one.
                UpdateSettings(s => s with { ExportLoudness = LoudnessTargetInfo.RawName(options.Loudness) });
            }
            ExportSampleRate = options.SampleRate;
            ExportDither = options.Dither;
        }

        /// Stores the dialog's selections as the new defaults.
        public void SaveExportDefaults()
        {
            // Normalization is stored as on exactly when a non-default loudness target is chosen.
            ExportNormalize = exportLoudness != default;
            UpdateSettings(s => s.WithExportOptions(ExportOptions));
        }

        // MARK: loudness matching

        /// Matching dialog, off while the window is closed.
        public bool ShowMatchLoudness
        {
            get => showMatchLoudness;
            set
            {
                // Setting the same value again neither re-measures nor cancels anything.
                if (!Set(ref showMatchLoudness, value)) { return; }
                // A dialog that opens is measured again; one that closes cancels whatever is running.
                RaiseDerived();
                if (value)
                {
                    // Old readings are dropped before the new run, so rows from earlier edits
                    // never mix with fresh ones.
                    MatchLoudnessEntries = ImmutableDictionary<Guid, LoudnessMatch.Entry>.Empty;
                    MeasureLoudness();
                }
                else
                {
                    matchCancellation?.Cancel();
                    matchCancellation = null;
                    MatchMeasuring = false;
                }
            }
        }

        /// Measured entry per track id.
        public ImmutableDictionary<Guid, LoudnessMatch.Entry> MatchLoudnessEntries
        {
            get => matchEntries;
            private set { matchEntries = value; OnPropertyChanged(); RaiseDerived(); }
        }

        /// Tracks are being measured.
        public bool MatchMeasuring { get => matchMeasuring; private set { if (Set(ref matchMeasuring, value)) { RaiseDerived(); } } }

        public LoudnessTarget MatchTarget { get => matchTarget; set { if (Set(ref matchTarget, value)) { RaiseDerived(); } } }

        public bool MatchProcessAudio { get => matchProcessAudio; set { if (Set(ref matchProcessAudio, value)) { RaiseDerived(); } } }

        /// Something measurable to apply: not while measuring, and only on an unlocked timeline.
        public bool CanApplyMatchLoudness => !matchMeasuring && !matchEntries.IsEmpty && !Locked;

        /// The ceiling as text, for the hint.
        public string MatchCeilingLabel => (Fmt.F(LoudnessTargetInfo.Ceiling(matchTarget), 0) + " dBTP").Replace("-", "−");

        /// What the chosen mode will do, spelled out next to its checkbox.
        public string MatchLoudnessHint => matchProcessAudio
            ? Loc.L("Цепочка эффектов, усиление и лимитер истинного пика (потолок {0}) записываются в звук, громкость клипа сбрасывается на 0 dB.", MatchCeilingLabel)
            : Loc.L("Меняется только громкость клипа (−60…+12 dB), фейдеры дорожек не трогаются. Если пик после превысит потолок {0}, он подсвечивается оранжевым.", MatchCeilingLabel);

        /// One row per track for the matching dialog.
        public IReadOnlyList<MatchLoudnessRow> MatchLoudnessRows => session.Tracks
            .Select(BuildMatchRow).ToList();

        /// Decode every track off the main actor and merge each one's reading as it lands, so the dialog
        /// has something to show before the last track is done; a new run cancels the previous one.
        private Task MeasureLoudness()
        {
            matchCancellation?.Cancel();
            // Each run keeps its own token source in a local captured by the closure. Cancelling
            // an older run therefore never stops the newer one that replaced it in
            // matchCancellation.
            var cancellation = new CancellationTokenSource();
            matchCancellation = cancellation;
            MatchMeasuring = true;
            // The track list is read once here. Tracks added while measuring are not measured in
            // this run.
            var tracks = session.Tracks;
            return Launch(async () =>
            {
                foreach (var track in tracks)
                {
                    // Cancellation is checked both before and after each await. A reading from a
                    // cancelled run is never merged, even if its decode had already finished.
                    if (cancellation.IsCancellationRequested) { return; }
                    var entry = await Background(() =>
                    {
                        // A track that fails to measure yields null and is simply left out, and
                        // the remaining tracks are still measured.
                        try { return LoudnessMatch.Measure(track); }
                        catch (Exception) { return null; }
                    });
                    if (cancellation.IsCancellationRequested) { return; }
                    if (entry is not null) { MatchLoudnessEntries = matchEntries.SetItem(track.Id, entry); }
                }
                // MatchMeasuring is cleared here only when the run finishes uncancelled. A closing
                // dialog clears it itself.
                MatchMeasuring = false;
            });
        }

        /// Applies the measured matching; the previous error is cleared first.
        public Task ApplyMatchLoudness()
        {
            // The old error is cleared first, so any error shown afterwards comes from this
            // attempt.
            Error = null;
            return MatchLoudness(matchEntries, matchTarget, matchProcessAudio);
        }

        /// Cancel matching; the changes are only what Apply wrote.
        public void CancelMatchLoudness()
        {
            Error = null;
            ShowMatchLoudness = false;
        }
    }

    partial class StudioController
    {
        // MARK: Essential Sound

        /// The amount of one Essential Sound option in the given settings.
        public static EssentialAmount EssentialValue(EssentialOption option, EssentialSound settings) =>
            option switch
            {
                EssentialOption.ReduceNoise => settings.ReduceNoise,
                EssentialOption.ReduceRumble => settings.ReduceRumble,
                EssentialOption.RemoveHum => settings.RemoveHum,
                EssentialOption.Deess => settings.Deess,
                EssentialOption.Dynamics => settings.Dynamics,
                EssentialOption.Eq => settings.Eq,
                EssentialOption.Enhance => settings.Enhance,
                EssentialOption.Reverb => settings.Reverb,
                _ => settings.Panorama,
            };

        /// <summary>
        /// Copies an <see cref="EssentialSound"/> with the option's <see cref="EssentialAmount"/>
        /// replaced; every other option keeps its settings.
        /// </summary>
        private static EssentialSound WithValue(EssentialSound settings, EssentialOption option,
                                                EssentialAmount value) =>
            option switch
            {
                EssentialOption.ReduceNoise => settings with { ReduceNoise = value },
                EssentialOption.ReduceRumble => settings with { ReduceRumble = value },
                EssentialOption.RemoveHum => settings with { RemoveHum = value },
                EssentialOption.Deess => settings with { Deess = value },
                EssentialOption.Dynamics => settings with { Dynamics = value },
                EssentialOption.Eq => settings with { Eq = value },
                EssentialOption.Enhance => settings with { Enhance = value },
                EssentialOption.Reverb => settings with { Reverb = value },
                _ => settings with { Panorama = value },
            };

        /// <summary>Enables or disables one of the selected track' Essential Sound options.</summary>
        public Task SetEssentialEnabled(EssentialOption option, bool enabled)
        {
            if (SelectedTrack?.EssentialSound is not { } settings) { return Task.CompletedTask; }
            var value = EssentialValue(option, settings) with { Enabled = enabled };
            return UpdateEssential(EssentialOptionTitle(option, settings), s => WithValue(s, option, value));
        }

        /// Sets the amount of one of the selected track' Essential Sound options, rounded to a tenth.
        public Task SetEssentialAmount(EssentialOption option, double amount)
        {
            // A non-finite amount such as NaN or infinity is ignored without any change.
            if (SelectedTrack?.EssentialSound is not { } settings || !double.IsFinite(amount)) { return Task.CompletedTask; }
            // Worked example: an amount of 0.347 becomes 3.47 × 10, rounds to 3, and is stored as
            // 0.3.
            var value = EssentialValue(option, settings) with { Amount = Num.Rounded(amount * 10) / 10 };
            return UpdateEssential(EssentialOptionTitle(option, settings), s => WithValue(s, option, value));
        }

        /// Audio Rack slots the selected track carries that the Essential Sound chain renders — the
        /// scope shown in the Remove Essential Sound confirmation.
        public int EssentialOwnedSlotCount
        {
            get
            {
                if (SelectedTrack is not { } track || track.EssentialSound is not { } s) { return 0; }
                // Only slots named in the settings' slot map and still present in the rack are
                // counted.
                var owned = s.SlotIds.Values.ToHashSet();
                return track.Rack.Count(slot => owned.Contains(slot.Id));
            }
        }

        /// Commits an Essential Sound change: re-derives the chain and its track side effects (pan, fader,
        /// Match Loudness metadata, ducking automation cleanup), and reruns the analyzers when the hum
        /// frequency is unknown or when loudness needs measuring.
        /// A change with nothing to measure completes inline; everything else runs on a background task.
        private Task CommitEssential(Guid id, EssentialSound settings, string name, bool forceMatch = false)
        {
            if (Locked || session.TrackWithId(id) is not { } track) { return Task.CompletedTask; }
            var previous = track.EssentialSound;
            // Dialogue with hum removal and no known hum frequency needs the hum detected from the recording.
            bool needsHum = settings is { Type: SoundType.Dialogue, RemoveHum.Enabled: true }
                            && settings.HumFrequency is null;
            // Loudness is measured only when matching is on and something that moves the result
            // has changed: a first setup, a change of sound type, matching just turned on, a new
            // target, a different chain signature, or a caller that forces it.
            bool needsMatch = settings?.MatchLoudness == true &&
                (forceMatch || previous is null || previous.Type != settings.Type || !previous.MatchLoudness ||
                 previous.TargetLUFS != settings.TargetLUFS ||
                 !previous.ChainSignature.SequenceEqual(settings.ChainSignature));
            if (!needsHum && !needsMatch)
            {
                try
                {
                    // Apply runs before Stop and Checkpoint. If it throws, the error is shown and
                    // neither an undo step nor a session change is made.
                    var result = EssentialSoundEngine.Apply(settings, previous, track.Rack);
                    Stop();
                    // The checkpoint is taken before the store, so undoing restores the track as
                    // it was before this change.
                    Checkpoint(name);
                    StoreEssential(id, result, previous, null);
                    Status = settings == null ? Loc.L("Основной звук сброшен") : Loc.L("Основной звук обновлён");
                }
                catch (Exception exception) { Error = Describe(exception); }
                return Task.CompletedTask;
            }
            // Loudness matching and hum both analyze the audio, so the change waits for them on the
            // background path: the whole update is one undo step, taken only when it finishes, and
            // the result is applied against the caller's `previous` snapshot.
            Stop();
            Busy = true;
            Status = Loc.L("Основной звук: анализ дорожки…");
            return Launch(async () =>
            {
                try
                {
                    double? matched = null;
                    if (needsMatch)
                    {
                        // The loudness is read from the track snapshot taken before the await,
                        // rendered through the chain this change derives.
                        var rack = EssentialSoundEngine.Apply(settings, previous, track.Rack).Rack;
                        matched = await Background(() => EssentialSoundEngine.MatchedGain(track with { Rack = rack }, settings.TargetLUFS));
                        // Between the await and this check the track may have been removed, a
                        // recording started, or its Essential Sound settings replaced. The change is
                        // dropped unless the settings are still the exact `previous` instance this
                        // commit started from, so a stale analysis never overwrites a newer edit.
                        if (Transport.Recording || session.TrackWithId(id) is not { } current ||
                            !ReferenceEquals(current.EssentialSound, previous)) { return; }
                    }
                    int? humHz = null;
                    if (needsHum)
                    {
                        humHz = await Background(() => EssentialSoundEngine.DetectHum(track.Audio));
                        // This is the same staleness guard after hum detection. Both awaits need
                        // it because either one can outlast another edit.
                        if (Transport.Recording || session.TrackWithId(id) is not { } current ||
                            !ReferenceEquals(current.EssentialSound, previous)) { return; }
                        settings = settings with { HumFrequency = humHz };
                    }
                    var result = EssentialSoundEngine.Apply(settings, previous, track.Rack);
                    Stop();
                    Checkpoint(name);
                    StoreEssential(id, result, previous, matched);
                    Status = settings == null ? Loc.L("Основной звук сброшен") : Loc.L("Основной звук обновлён");
                }
                catch (Exception exception) { Error = Describe(exception); }
            });
        }

        /// <summary>
        /// Stores an Essential Sound result: the derived rack and settings, the given gain, the panorama
        /// as the track pan (a new result carries one, a leaving panorama resets it), and — when ducking
        /// changed — a clearing of the track's volume automation and a re-derivation of the ducking;
        /// a gained or lost Dialogue role does the same for every ducked track.
        /// </summary>
        private void StoreEssential(Guid id,
                                    (ImmutableArray<EffectSlot> Rack, EssentialSound Settings) result,
                                    EssentialSound previous,
                                    double? gain)
        {
            // The ducking change is derived from the old and new settings before the session is
            // replaced. Both the automation clearing and the re-derivation below depend on it.
            var ducking = EssentialSoundEngine.DuckingChange(previous, result.Settings);
            Session = session.UpdateTrack(id, track =>
            {
                track = track with { Rack = result.Rack, EssentialSound = result.Settings };
                if (gain is { } g) { track = track with { GainDB = g }; }
                // A result with a panorama sets the track pan. A panorama that goes away resets
                // pan to 0. If neither side has one, the user's pan is left as it is.
                if (result.Settings?.Pan is { } pan) { track = track with { Pan = pan }; }
                else if (previous?.Pan is not null) { track = track with { Pan = 0 }; }
                // A ducking change drops the track's volume automation.
                if (ducking.On || ducking.Off) { track = track with { VolumeEnvelope = ImmutableArray<AutomationPoint>.Empty }; }
                return track;
            });
            // A track that gains or loses the Dialogue role changes what every ducked track ducks
            // under, so their ducks are dropped and all of them derived again.
            bool voice = (previous?.Type == SoundType.Dialogue) != (result.Settings?.Type == SoundType.Dialogue);
            if (voice) { Session = EssentialDuckingPlan.Ducked.Aggregate(session, (next, ducked) => next.UpdateTrack(ducked, t => t with { VolumeEnvelope = ImmutableArray<AutomationPoint>.Empty })); }
            // Ducking is re-derived later through Defer, tagged with the edit counter current at
            // this store.
            if (ducking.On || ducking.Off || voice) { EssentialDuckingChanged(voice ? null : new[] { id }, editCounter); }
        }

        /// <summary>
        /// Tracks in the Essential Sound's auto-ducking group and the Dialogue tracks that drive the ducking.
        /// </summary>
        public (IReadOnlyList<Guid> Ducked, IReadOnlyList<Guid> Dialogue) EssentialDuckingPlan =>
            (session.Tracks.Where(t => t.EssentialSound?.Ducks == true).Select(t => t.Id).ToList(),
             session.Tracks.Where(t => t.EssentialSound?.Type == SoundType.Dialogue).Select(t => t.Id).ToList());

        /// <summary>
        /// Re-derives the auto-ducking of the session's tracks, deferred until the current work is done.
        /// Passing <paramref name="only"/> limits it to those tracks.
        /// </summary>
        public void EssentialDuckingChanged(IReadOnlyList<Guid> only = null, int? step = null) =>
            Defer(() => RunEssentialDucking(only, step));

        private void RunEssentialDucking(IReadOnlyList<Guid> only, int? step)
        {
            var plan = EssentialDuckingPlan;
            // With `only` null the comparison is `null != false`, which is true, so every ducked
            // track is kept. With a list, only ducked tracks named in it remain.
            var ducked = plan.Ducked.Where(id => only?.Contains(id) != false).ToList();
            // Nothing to duck, or a locked timeline, ends the pass quietly with no status.
            if (ducked.Count == 0 || Locked) { return; }
            // Ducking needs at least one Dialogue track to listen to. Without one, the user gets a
            // hint instead of a run.
            if (plan.Dialogue.Count == 0)
            {
                Status = Loc.L("Приглушение: отметьте дорожку с речью как «Диалог»");
                return;
            }
            var settings = new AutoDuckSettings();
            // Voices are collected on the calling thread before any background work. A voice
            // counts as silent when its track or lane is muted, and is left out; its clip and lane
            // gain scale the threshold.
            var voices = session.Tracks.Where(t => t.EssentialSound?.Type == SoundType.Dialogue && !session.IsMuted(t))
                .Select(t => new WaveStudio.Core.Model.AutoDuck.Voice(t.Audio, t.Start,
                    t.GainDB + (session.LaneFor(t)?.GainDB ?? 0))).ToList();
            // Only the ducked tracks receive the voice info.
            var targets = session.Tracks.Where(t => ducked.Contains(t.Id))
                .Select(t => (Id: t.Id, Start: t.Start, Duration: t.Audio.Duration)).ToList();
            Stop();
            Busy = true;
            Status = Loc.L("Поиск речи…");
            Launch(async () =>
            {
                try
                {
                    var regions = await Background(() => WaveStudio.Core.Model.AutoDuck.SpeechRegions(voices, settings.ThresholdDB, settings.HoldMS / 1000));
                    // An empty envelope would erase the track's volume automation, so it is left
                    // out.
                    var changes = await Background(() => targets
                        .Select(target => (target.Id, Envelope: WaveStudio.Core.Model.AutoDuck.Keyframes(regions, target.Start, target.Duration, settings)))
                        .Where(change => !change.Envelope.IsEmpty).ToList());
                    if (changes.Count == 0) { Status = Loc.L("Речь под дорожками не найдена"); return; }
                    // The edits are applied to the session as it stands after both awaits. A null
                    // result from TryUpdateSession means nothing was stored, so the success status
                    // is skipped. With a step number, the undo label names the step.
                    if (Transport.Recording || TryUpdateSession(changes.Select(change => session.TrackWithId(change.Id) is { } track
                            ? track with { VolumeEnvelope = change.Envelope } : null).OfType<Track>().ToArray(),
                        step is { } n ? Loc.L("ReplaceAutomation {0}", n) : Loc.L("Приглушение")) == null) { return; }
                    // The count is the number of tracks asked for, not how many actually changed.
                    Status = Loc.L("Приглушение: к {0} дорожкам", ducked.Count);
                }
                catch (Exception exception) { Error = Describe(exception); }
            });
        }
    }
}
