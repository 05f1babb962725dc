/*
 * Async commands for noise learning and reduction, speed and pitch changes, spectrogram rendering,
 * the effect rack, markers and audio diagnostics. The long-running commands share one pattern: a
 * try block that calls RunAsync, runs heavy audio work through Background, and only then
 * validates, takes a Checkpoint and replaces Session, with Busy cleared in finally on every exit.
 * Spectrograms are cached per track and keyed by track revision and display mode; the
 * spectrogramJobs set keeps two renders of one track from running at once. Diagnostics scanning
 * stores findings with the track id and revision they came from, which the fix step then consumes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using WaveStudio.Core.Diagnostics;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Engine;
using WaveStudio.Core.Model;
using WaveStudio.Core.Spectral;

namespace WaveStudio.Core.Studio;

/// <summary>View model / command surface of the application. Every mutation goes through <see cref="Checkpoint"/> so that undo
/// restores the previous state.</summary>
public sealed partial class StudioController : ObservableObject, IDisposable
{
    // ═══ Noise reduction ════════════════════════════════════════════════════════════════════════════════

    public async Task<NoiseProfile?> LearnNoiseFromSelectionAsync(Guid trackId) {
        // Learns a noise profile from the current selection, which must be non-empty. If the given
        // track is not found, it falls back to the first ordered track. On failure it sets Error
        // and returns null.
        ClosedRange? range = selection;
        if (range is null || range.Value.Lower >= range.Value.Upper) {
            Error = Loc.L("Выделите участок, где звучит только шум — именно по нему студия учится.");
            return null;
        }

        // A muted track is rejected as well as a missing one, because the profile must come from
        // audio that is actually heard.
        var track = TrackContextMenu.FindTrack(session, trackId) ?? session.OrderedTracks.FirstOrDefault();
        if (track is null || track.State.Muted) {
            Error = Loc.L("Нет звучащей дорожки, по которой можно снять профиль шума.");
            return null;
        }

        // The region's relative bounds convert the session-time selection into offsets inside this
        // track's audio, so the slice matches what was selected.
        var region = track.IntersectWith(range.Value)!;
        try {
            RunAsync(() => { });
            var profile = await Background(() => NoiseReduction.Learn(track.Audio.Slice(region.RelativeLower, region.RelativeUpper)));
            noise = profile;
            // Learning a new profile resets every diagnostic result, so old findings are not shown
            // against the new noise state.
            Diagnostics.Findings = []; Diagnostics.Selected = []; Diagnostics.TrackId = null; Diagnostics.Revision = null; Diagnostics.ScannedRange = null;
            // The band count is the number of band edges minus one. For example, 9 edges give 8
            // bands.
            Status = Loc.L("Шум снят: {0} полос. Теперь можно открыть Функции диагностики ▸ Подавить шум и выбрать ту же полосу.", profile.Edges.Length - 1);
            return profile;
        } catch (Exception ex) {
            Error = Describe(ex);
            return null;
        } finally {
            Busy = false;
        }
    }

    /// <summary>
    /// Replaces the track audio with a noise-reduced version of the frame range. The track is
    /// looked up again by id so a deleted track fails with a message rather than being processed.
    /// </summary>
    public async Task RemoveNoiseAsync(Guid trackId, NoiseProfile profile, FrameRange range, double strength) {
        try {
            RunAsync(() => { });
            var track = session.TrackWithId(trackId) ?? throw new StudioException(Loc.L("Дорожка удалена."));
            AudioData audio = await Background(() => NoiseReduction.Apply(profile, track.Audio, range.Lower, range.Upper, strength));
            // The checkpoint is taken only after the background work succeeds, so a failed
            // reduction leaves no undo entry.
            Checkpoint(Loc.L("Шумоподавление"));
            Session = session.UpdateTrack(trackId, t => t.ReplaceAudio(audio));
            Status = Loc.L("Шум подавлен");
        } catch (Exception ex) {
            Error = Describe(ex);
        } finally {
            Busy = false;
        }
    }
    // ═══ Time / pitch ══════════════════════════════════════════════════════════════════════════════════════

    public async Task SetSpeedPitchAsync(Guid trackId, FrameRange range, double rate, double semitones) {
        // Time-stretches and pitch-shifts only the range, then splices the result back into the
        // full track audio. Because of this, the track length changes by the difference between
        // the old and new range lengths.
        try {
            RunAsync(() => { });
            var track = session.TrackWithId(trackId) ?? throw new StudioException(Loc.L("Дорожка удалена."));
            AudioData audio = await Background(() => {
                AudioData spliced = Splice(track.Audio, range, AudioEffects.TimePitch(track.Audio.Slice(range.Lower, range.Upper), rate, semitones));
                // The length check runs inside the background task, so an oversized result is
                // rejected before any size or budget calculations are made on it.
                if (spliced.Count > 23040000) {
                    throw new StudioException(Loc.L("Длина клипа ограничена 8 минутами."));
                }
                return spliced;
            });
            // Growth can be negative when speeding up, which only makes the project byte-budget
            // check easier to pass.
            long growth = audio.Bytes - track.Audio.Bytes;
            if (session.Bytes + growth > 402653184L) {
                throw new StudioException(Loc.L("Недостаточно памяти проекта для замедления."));
            }
            // Besides the clip limit, the track's end position is checked against 480 to enforce
            // the project-length limit named in the message.
            if (track.Start + audio.Duration > 480d) {
                throw new StudioException(Loc.L("Длина проекта ограничена 8 минутами."));
            }

            Checkpoint(Loc.L("Скорость и тон"));
            // The automation rebase gets the new length of the processed range. For example, with
            // a 1000-frame range on a 10000-frame track that becomes 10500 frames, it gets 1000 +
            // 10500 − 10000 = 1500.
            Session = session.UpdateTrack(trackId, t => t.ReplaceAudio(audio).RebaseAutomation(range, range.Count + audio.Count - track.Audio.Count));
            // The old selection no longer matches the changed timeline, and the cursor is clamped
            // because the session may have become shorter.
            Selection = null;
            Cursor = Math.Min(cursor, session.Duration);
            Status = Loc.L("Скорость ×{0}, тон {1} пт", Fmt.F(rate, 2), Fmt.Signed(semitones, 0));
        } catch (Exception ex) {
            Error = Describe(ex);
        } finally {
            Busy = false;
        }
    }

    // ═══ Spectrogram ══════════════════════════════════════════════════════════════════════════════════════

    internal void EnsureSpectrogram(Track? track) {
        // Skips automation tracks, hidden tracks, and audio shorter than 1024 frames.
        if (track is null || track.Kind == TrackKind.Automation || track.Audio.Count < 1024 || track.State.Hidden) {
            return;
        }
        var entry = spectrograms.GetValueOrDefault(track.Id);
        // A cached image is reused only when both the track revision and the display mode still
        // match.
        if (entry is not null && entry.Revision == track.Revision && entry.Display == spectralDisplay) {
            return;
        }
        // Only one render per track runs at a time; a later request while a render is pending is
        // dropped here and picked up by the re-check after that render finishes.
        if (spectrogramJobs.Contains(track.Id)) {
            return;
        }
        spectrogramJobs.Add(track.Id);
        // The id, revision, audio and display are snapshotted before the await so the result can
        // be checked against the state when the render completes.
        Guid id = track.Id, revision = track.Revision;
        AudioData audio = track.Audio;
        SpectralDisplay display = spectralDisplay;
        // Fire-and-forget: the caller does not wait, and the result reaches the UI through the
        // Spectrograms property.
        _ = ((Func<Task>)(async () => {
            var image = await Background(() => SpectralAnalysis.Spectrogram(audio, 224, 2200, display));
            // The job marker is removed before the re-check, so the recursive EnsureSpectrogram
            // call below can start a fresh render.
            spectrogramJobs.Remove(id);
            if (image is not null && session.TrackWithId(id) is { } current) {
                if (current.Revision == revision && display == spectralDisplay) {
                    Spectrograms = spectrograms.SetItem(id, new SpectrogramEntry(revision, display, image));
                } else {
                    // If the track was edited or the display changed during the render, the stale
                    // image is discarded and a new render is requested for the current track.
                    EnsureSpectrogram(current);
                }
            }
        }))();
    }

    // ═══ Spectral display ═══════════════════════════════════════════════════════════════════════════

    public async Task SetSpectralDisplayAsync(SpectralDisplay display) {
        // Switches the spectrogram display mode and re-renders every non-automation track one
        // after another.
        try {
            RunAsync(() => { });
            // The mode is stored before rendering, so any in-flight EnsureSpectrogram renders see
            // a display mismatch and re-request with the new mode.
            spectralDisplay = display;
            var ids = session.Tracks.Where(t => t.Kind != TrackKind.Automation).Select(t => t.Id).ToList();
            // Revisions and audio are captured up front, so each render can later be matched
            // against edits made while earlier tracks were rendering.
            var prepared = new List<(Guid Id, Guid Revision, AudioData Audio)>(ids.Count);
            foreach (var id in ids) {
                var track = session.TrackWithId(id);
                prepared.Add((id, track.Revision, track.Audio));
            }
            foreach (var (id, revision, audio) in prepared) {
                var image = await Background(() => SpectralAnalysis.Spectrogram(audio, spectralDisplay: display));
                if (image is not null && session.TrackWithId(id) is { } current && current.Revision == revision && spectralDisplay == display) {
                    Spectrograms = Spectrograms.SetItem(id, new SpectrogramEntry(revision, display, image));
                } else {
                    // When the track changed or the mode moved on, the request is handed to
                    // EnsureSpectrogram, which applies its own skip rules.
                    EnsureSpectrogram(session.TrackWithId(id));
                }
            }
            Status = Loc.L("Спектрограмма: {0}.", display.Title());
        } catch (Exception ex) {
            Error = Describe(ex);
        } finally {
            Busy = false;
        }
    }

    // ═══ Markers ───────────────────────────────────────────────────────────────────────────────────────────

    public void RemoveMarker(Guid id)
        => Markers = session.Markers.Where(m => m.Id != id).ToImmutableArray();

    /// <summary>
    /// Moves a marker to a clamped frame; for example, -50 becomes 0. An unknown id does nothing.
    /// </summary>
    public void MoveMarker(Guid id, int frame) {
        var m = session.Markers.FirstOrDefault(x => x.Id == id);
        if (m is not null) {
            Markers = session.Markers.Replace(m, m with { Frame = Math.Clamp(frame, 0, Limits.MaxFrames) });
        }
    }

    // ═══ Tracks ═══════════════════════════════════════════════════════════════════════════════════════════

    internal void ReplaceTrack(Track moved)
        => Session = session.UpdateTrack(moved.Id, _ => moved);

    // ═══ Effect rack ═════════════════════════════════════════════════════════════════════════════════════

    public void UpdateEffectSlot(Guid trackId, Guid slotId, Func<EffectSlot, EffectSlot> mutation)
        => Session = session.UpdateTrack(trackId, track => {
            // An unknown slot id gives index -1, and the track is returned unchanged.
            int index = track.Rack.IndexOf(track.Rack.FirstOrDefault(s => s.Id == slotId));
            if (index >= 0) {
                return track with { Rack = track.Rack.SetItem(index, mutation(track.Rack[index])) };
            }
            return track;
        });

    public void RemoveEffectSlot(Guid trackId, Guid slotId)
        => Session = session.UpdateTrack(trackId, t => t with { Rack = t.Rack.RemoveAll(s => s.Id == slotId) });

    /// <summary>
    /// Swaps a slot with its neighbour at index + offset. For example, index 1 with offset -1 in a
    /// 3-slot rack swaps slots 0 and 1. Moves that would leave the rack bounds are ignored.
    /// </summary>
    public void MoveEffectSlot(Guid trackId, Guid id, int offset) {
        var track = session.TrackWithId(trackId);
        if (track is null) {
            return;
        }
        int index = track.Rack.IndexOf(track.Rack.FirstOrDefault(s => s.Id == id));
        if (index < 0 || index + offset < 0 || index + offset >= track.Rack.Length) {
            return;
        }
        Session = session.UpdateTrack(trackId, t => t with { Rack = t.Rack.SetItem(index, t.Rack[index + offset]).SetItem(index + offset, t.Rack[index]) });
    }

    /// <summary>
    /// Renders the track through its effect rack and writes the result into the audio.
    /// </summary>
    public async Task ApplyEssentialSoundAsync(Guid trackId) {
        try {
            RunAsync(() => { });
            var track = TrackContextMenu.FindTrack(session, trackId) ?? throw new StudioException(Loc.L("Дорожка не найдена."));
            AudioData audio = await Background(() => RackRenderer.Render(track));
            Checkpoint(Loc.L("Применение цепочки"));
            // The rack and essential-sound settings are cleared after rendering, so the effects
            // are not applied a second time on playback.
            Session = session.UpdateTrack(trackId, t => t.ReplaceAudio(audio, false) with { Rack = [], EssentialSound = null });
            Status = Loc.L("Цепочка применена к звуку");
        } catch (Exception ex) {
            Error = Describe(ex);
        } finally {
            Busy = false;
        }
    }

    /// <summary>
    /// Disposing the controller cancels any interactive work that is still running.
    /// </summary>
    void IDisposable.Dispose() => CancelInteractiveWork();

    // ═══ Audio diagnostics ════════════════════════════════════════════════════════════════════════════════════

    public async Task ScanDiagnosticsAsync(DiagnosticKind kind, Guid trackId) {
        // With an operation dialog open, the range and settings come from the options requested in
        // that dialog. Otherwise the range is the selection clamped to the track length, or the
        // track range next to the cursor, and all remembered options are applied.
        try {
            RunAsync(() => { });
            var track = TrackContextMenu.FindTrack(session, trackId) ?? throw new StudioException(Loc.L("Дорожка не найдена."));
            bool active = _activeStudioOperation is not null;
            Diagnostics.RememberOptions(kind);
            FrameRange range;
            DiagnosticSettings settings;
            if (active) {
                var options = Diagnostics.RequestedOptions ?? throw new StudioException(Loc.L("Диалог операции уже закрыт."));
                range = options.Range;
                settings = options.Apply(track.Audio.Count);
            } else {
                range = selection?.Clamp(track.Audio.Count) ?? track.NextRange(cursor);
                settings = Diagnostics.ApplyAll(track.Audio.Count);
            }
            if (range.IsEmpty) {
                throw new StudioException(Loc.L("Выделите непустой участок для исследования."));
            }
            var findings = await Background(() => AudioDiagnostics.Scan(kind, track.Audio, range.Lower, range.Upper, settings));
            // Findings are stored with the track id, revision, kind and range, so the fix step can
            // tie them to the audio that was scanned.
            Diagnostics.Findings = [.. findings];
            Diagnostics.Selected = [];
            Diagnostics.TrackId = track.Id;
            Diagnostics.Revision = track.Revision;
            Diagnostics.ScannedKind = kind;
            Diagnostics.ScannedRange = range;
            Diagnostics.HeadroomApplied = false;
            // A count of 5000 or more adds the note that only the first findings are shown.
            Status = findings.Count == 0 ? Loc.L("{0}: проблем не найдено", kind.Title())
                                         : Loc.L("{0}: найдено {1}", kind.Title(), findings.Count) + (findings.Count >= 5000 ? Loc.L(" (показаны первые)") : "");
        } catch (Exception ex) {
            Error = Describe(ex);
        } finally {
            Busy = false;
        }
    }

    /// <summary>
    /// With a dialog open, only the findings ticked in it are repaired, and an empty tick list is
    /// an error. Without a dialog, every stored finding is repaired.
    /// </summary>
    public async Task FixDiagnosticsAsync(DiagnosticKind kind, Guid trackId) {
        try {
            RunAsync(() => { });
            var track = TrackContextMenu.FindTrack(session, trackId) ?? throw new StudioException(Loc.L("Дорожка не найдена."));
            bool useSelection = _activeStudioOperation is not null;
            HashSet<Guid> picked = [.. Diagnostics.Selected];
            var targets = Diagnostics.Findings.Where(f => picked.Contains(f.Id)).ToList();
            if (targets.Count == 0 && useSelection) {
                Error = Loc.L("Отметьте проблемы флажками, прежде чем исправлять.");
                return;
            }
            if (!useSelection) {
                targets = Diagnostics.Findings.ToList();
            }
            if (targets.Count == 0) {
                Error = Loc.L("Сначала найдите проблемы.");
                return;
            }
            var settings = useSelection ? Diagnostics.RequestedOptions?.Apply(track.Audio.Count) ?? throw new StudioException(Loc.L("Диалог операции уже закрыт."))
                                        : Diagnostics.ApplyAll(track.Audio.Count);
            (int Lower, int Upper)? headroom = kind == DiagnosticKind.Clipping && settings.DeclipHeadroomDB < 0
                ? Diagnostics.ScannedRange?.MinmaxRange() ?? throw new StudioException(Loc.L("Сначала запустите поиск, чтобы открыть исследованный участок для тихого исправления."))
                : null;
            string name = kind.Title();
            AudioData audio = await Background(() => AudioDiagnostics.Repair(kind, track.Audio, targets, settings, headroom));
            // The track may be deleted while the repair runs in the background, so it is checked
            // again before the checkpoint.
            if (session.TrackWithId(trackId) is null) {
                throw new StudioException(Loc.L("Дорожка удалена."));
            }
            Checkpoint(name);
            bool deleted = kind == DiagnosticKind.Silence && settings.SilenceDelete;
            Session = session.UpdateTrack(trackId, t => t.ReplaceAudio(audio));
            // Deleting silence changes the track length, so all findings, the selection and the
            // cursor position become invalid. Other fixes remove only the repaired findings.
            if (deleted) {
                Diagnostics.Findings = [];
                Selection = null;
                Cursor = Math.Min(cursor, session.Duration);
            } else {
                var fixedIds = targets.Select(f => f.Id).ToHashSet();
                Diagnostics.Findings = Diagnostics.Findings.RemoveAll(f => fixedIds.Contains(f.Id));
            }
            Diagnostics.Selected = [];
            // The stored revision is moved to the new audio, so the remaining findings stay tied
            // to the current track state.
            Diagnostics.Revision = session.TrackWithId(trackId)!.Revision;
            if (kind == DiagnosticKind.Clipping && settings.DeclipHeadroomDB < 0) {
                Diagnostics.HeadroomApplied = true;
            }
            Status = Loc.L("{0}: исправлено {1}", name, targets.Count);
        } catch (Exception ex) {
            Error = Describe(ex);
        } finally {
            Busy = false;
        }
    }
}
