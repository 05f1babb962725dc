namespace WaveStudio.Core.Studio;

using WaveStudio.Core.Audio;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Export;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;
using WaveStudio.Core.Recording;
using WaveStudio.Core.Spectral;

/// <summary>
/// The asynchronous halves of <see cref="StudioController"/>: exporting, playback and
/// recording, destructive edits, the audio plug-in and the noise-reduction actions.
/// All materialization leaves the UI thread (spec §19.2W).
/// </summary>
public sealed partial class StudioController : ObservableObject, IDisposable
{
    #region export (spec D.16, §19.2W)

    /// <summary>Exports the session over <paramref name="range"/> to <paramref name="path"/>.</summary>
    /// <remarks>
    /// Export works on a snapshot of the session, which is mixed and written on a worker thread (§19.2W).
    /// </remarks>
    public async Task Export(string path, ClosedRange? range, ExportOptions options)
    {
        if (session.IsEmpty)
        {
            Status = Loc.L("There is nothing to export");
            return;
        }
        if (Busy)
        {
            return;
        }
        // Busy is checked and set before the first await, so a second call made on the same thread
        // returns at once instead of running alongside this one.
        Busy = true;
        // Reads the field once, so the worker mixes the session as it was when export began, even
        // if Session is reassigned while it runs.
        var snapshot = session;
        Status = $"{Loc.L("Exporting")} · {System.IO.Path.GetFileName(path)}";
        Error = "";
        try
        {
            var result = await Background(() => ExportPipeline.Export(snapshot.Mixed(range), path, options));
            Status = Loc.L("Экспорт готов: {0} · {1}", System.IO.Path.GetFileName(path), result.Summary) +
                (result.Clipped ? Loc.L(". Пики выше 0 dB были обрезаны.") : "");
            // The file is revealed only after the pipeline returned without throwing.
            interaction.Reveal(new Optional<string>(path));
        }
        catch (Exception failure)
        {
            Error = Describe(failure);
            Status = Loc.L("Ошибка экспорта");
        }
        finally
        {
            Busy = false;
        }
    }
    #endregion

    #region playback (spec D.8, §19.2 immediate)

    /// <summary>Plays <paramref name="range"/> of the session to the speakers (spec D.8.2.1).</summary>
    public async Task Play(ClosedRange range, bool looping = false, BeatGrid? clicks = null)
    {
        if (session.IsEmpty)
        {
            Status = Loc.L("Import audio to hear it");
            return;
        }
        if (Busy)
        {
            return;
        }
        Busy = true;
        var snapshot = session;
        try
        {
            var (mixed, peak) = await Background(() =>
            {
                var asset = snapshot.Mixed(range);
                return (asset, asset.Peak);
            });
            Transport.Play(mixed, range.Lower, looping, clicks);
            // A peak above 1 is above full scale. Playback still starts, and only the status
            // warns.
            Status = peak > 1 ? Loc.L("Пики выше 0 dB: уменьшите громкость микса") : Loc.L("Воспроизведение#playing");
        }
        catch (Exception failure)
        {
            Error = Describe(failure);
        }
        finally
        {
            Busy = false;
        }
    }
    #endregion

    #region recording (spec §J.18, §D.8.5, §O.26.0)

    /// <summary>Records the input device onto <paramref name="track"/> (spec J.18.3).</summary>
    /// <remarks>
    /// After the countdown, the project mix and the metronome are prepared on a worker thread
    /// when needed and played while the input is captured. Cancelling ends the operation at once.
    /// </remarks>
    public async Task Record(Model.Track track, ClosedRange? range, RecordingPreferences preferences)
    {
        if (Busy || Transport.Playing)
        {
            return;
        }
        Busy = true;
        Error = "";
        // At most one click pass is over all project tracks because the engine applies a
        // single session-level BeatGrid (spec §D.3.2.1 "navigation mode effective on the
        // current surface", §D.8.4) — the Count-In click belongs to the whole arrangement,
        // not to the one selected track.
        var clicks = recordingClicks();
        var snapshot = session;
        // This is clamped at zero when the cursor is past the clip end. For example, Upper 10 with
        // cursor 12 gives 0, not −2.
        var maximumTake = Math.Max(0, ClipRange.Upper - cursor);
        // A punch window exists only in music timing. Otherwise it is null and the plan has no
        // punch.
        var punch = Timing == NavigationKind.Music ? TimingWarps.TimetoBeats(navigationWarps(), ProjectSampleRate, range) : null;
        var plan = PunchPlan.Create(cursor, maximumTake, punch);
        punchPhase = PunchPhase.Preroll;
        // A set recording timer replaces the plan length with its value times 60. For example, 3
        // gives 180.
        var remaining = recordingTimer == null ? Math.Max(0, plan.Length) : recordingTimer() * 60;
        var cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        // The source is published so another action can cancel the countdown or the capture.
        countdown = cancellation;
        // Busy and countdown changed, so command availability is re-queried now.
        CommandManager.Invalidate();
        try
        {
            // A countdown of zero or less skips straight to recording. Cancelling during a delay
            // throws OperationCanceledException.
            for (var s = preferences.Countdown; s >= 1; s--)
            {
                Status = Loc.L("Запись через {0}…", s);
                await UiDispatcherExtensions.Delay(dispatcher, TimeSpan.FromSeconds(1), token);
            }
            AudioData? others = null;
            var playProject = preferences.PlayProject;
            // The project is played back only when requested and when the snapshot has audible
            // material at the plan origin.
            var runPlayback = playProject && SessionRecording.HasAudibleMaterial(snapshot, plan.Origin);
            if (runPlayback || clicks is not null)
            {
                // Input and existing playback are one transport event; the Metronome uses the
                // same project BeatGrid for engine scheduling and visible capture state.
                Status = Loc.L("Подготовка микса для записи…");
                others = await Background(() => SessionRecording.RecordingPlayback(snapshot, plan, remaining, playProject, clicks));
                // The worker is not given the token, so a cancel made while the mix was being
                // prepared is honoured here.
                token.ThrowIfCancellationRequested();
            }
            // The take length in frames is remaining × 48000. For example, 180 gives 8 640 000.
            var recording = Transport.Record(new RecordingSetup(plan, (int)(remaining * 48000d))
            {
                Playback = others,
                MonitorLevel = preferences.MonitorInput ? preferences.MonitorLevel : null,
                ManualLatencyMilliseconds = preferences.LatencyMilliseconds,
            }, token);
            await recording;
            // Resumes on the UI thread before reading transport state and setting Status.
            await dispatcher.Ui();
            // The status is set only if capture is still running after the start completed.
            if (Transport.Recording)
            {
                Status = plan.Window is { } window ? Loc.L("Панч-ин: {0} – {1}", Texts.TimeLabel(window.Lower), Texts.TimeLabel(window.Upper)) : runPlayback ? Loc.L("Запись поверх проекта") : others is null ? Loc.L("Запись с микрофона") : Loc.L("Запись с метрономом");
                if (preferences.MonitorInput && !Transport.Monitoring)
                {
                    Status += Loc.L(" · мониторинг недоступен");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not reported as an error.
            return;
        }
        catch (Exception failure)
        {
            Error = Describe(failure);
        }
        // The field is cleared only if it still holds this operation's source, so a newer one is
        // not dropped.
        if (countdown == cancellation)
        {
            countdown = null;
        }
        Busy = false;
        recordingTask = false;
        RaiseDerived();
    }
    #endregion

    #region destructive edits (spec D.6.1, §20.10)

    /// <summary>Applies <paramref name="action"/> to the editing range of the selected track.</summary>
    /// <remarks>
    /// The result is materialized on a worker thread; its failure leaves the session intact and
    /// is presented, never hidden (spec R.4).
    /// </remarks>
    public async Task ApplyEdit(EditAction action, double gain)
    {
        if (session.SelectedTrackId is not { } id || session.Track(id) is not { Kind: TrackKind.Audio } track)
        {
            Status = Loc.L("Select an audio track");
            return;
        }
        if (Busy)
        {
            return;
        }
        Busy = true;
        Status = Loc.L("Processing…");
        // The editing range is bounded to the track's frame count.
        var range = FrameRange.Make(ClipRange, track.Audio.Count);
        try
        {
            var audio = await Background(() => AudioEdits.Apply(action, track.Audio, range, gain));
            // The checkpoint is taken only after the worker succeeded, so a failed edit adds none
            // and leaves Session unchanged.
            Checkpoint(EditActionInfo.Title(action));
            Session = session.UpdateTrack(track.Id, current =>
            {
                var edited = current.ReplaceAudio(audio, false);
                if (action == EditAction.Trim)
                {
                    // Trim keeps audio from range.Lower onward, so Start moves later by that many
                    // frames in seconds. For example, 96000 frames add 2 s. Automation is cropped
                    // against the pre-edit frame count.
                    edited = (edited with { Start = edited.Start + range.Lower / 48000d }).CropAutomation(range, track.Audio.Count);
                }
                if (action == EditAction.Delete)
                {
                    edited = edited.RebaseAutomation(range, 0);
                }
                return edited;
            });
            if (action is EditAction.Trim or EditAction.Delete)
            {
                // After Trim or Delete the frames have moved, so the old selection no longer
                // matches the audio.
                Selection = null;
            }
            // An edit can shorten the session, so the cursor is kept within the new duration.
            Cursor = Math.Min(cursor, session.Duration);
            Status = EditActionInfo.Title(action);
        }
        catch (Exception failure)
        {
            Error = Describe(failure);
        }
        finally
        {
            Busy = false;
        }
    }
    #endregion

    #region audio plug-ins (spec §D.12.2, §20.11, §20.12)

    /// <summary>Applies a destructive time-domain effect to the editing range (spec §D.12.2.1, §20.11).</summary>
    public async Task ApplyEffect(Effects.EffectPreset effect)
    {
        if (session.SelectedTrackId is not { } id || session.Track(id) is not { Kind: TrackKind.Audio } track)
        {
            Status = Loc.L("Select an audio track");
            return;
        }
        if (Busy)
        {
            return;
        }
        Busy = true;
        var range = FrameRange.Make(ClipRange, track.Audio.Count);
        try
        {
            // Only the range is processed. Splice puts the result back into the full track audio.
            var audio = await Background(() => Splice(track.Audio, range, AudioEffects.Apply(effect, track.Audio.Slice(range.Lower, range.Upper), null)));
            Checkpoint(EffectPresetInfo.Title(effect));
            Session = session.UpdateTrack(track.Id, current => current.ReplaceAudio(audio, false));
            Status = Loc.L("Применено: {0}", EffectPresetInfo.Title(effect));
        }
        catch (Exception failure)
        {
            Error = Describe(failure);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Stores a noise profile for the editing range (spec §D.7.4, §20.9.5).</summary>
    public async Task TakeNoiseProfile()
    {
        if (Busy || !AudioSelected)
        {
            return;
        }
        Busy = true;
        Status = Loc.L("Calibrating noise…");
        var range = ClipRange;
        // The null-forgiving operators rely on AudioSelected having been true above.
        var track = session.Track(session.SelectedTrackId!)!;
        // The slice is taken on the UI thread, before the worker starts.
        var slice = track.Audio.Slice(range.Lower, range.Upper);
        var profile = await Background(() =>
        {
            try
            {
                return NoiseReduction.Profile(slice);
            }
            catch (Exception)
            {
                // Any failure in profiling becomes null and is reported below as an error.
                return null;
            }
        });
        if (profile is not null)
        {
            NoiseProfile = profile;
            Status = Loc.L("Профиль шума запомнен. Теперь нажмите «Убрать шум».");
        }
        else
        {
            Error = Loc.L("Не удалось проанализировать шум.");
        }
        Busy = false;
    }

    /// <summary>Reduces noise using the stored noise profile (spec D.7.4, §20.9.5).</summary>
    public async Task ApplyNoiseReduction(double strength)
    {
        // A missing profile is reported before the track is checked.
        if (NoiseProfile is not { } profile)
        {
            Status = Loc.L("First use Calibration Noise on a quiet fragment");
            Error = Loc.L("No noise profile has been taken.");
            return;
        }
        if (session.SelectedTrackId is not { } id || session.Track(id) is not { Kind: TrackKind.Audio } track)
        {
            Status = Loc.L("Select an audio track");
            return;
        }
        if (Busy)
        {
            return;
        }
        Busy = true;
        var range = FrameRange.Make(ClipRange, track.Audio.Count);
        try
        {
            var audio = await Background(() => NoiseReduction.Apply(profile, track.Audio, range.Lower, range.Upper, strength));
            Checkpoint(Loc.L("Noise Reduction"));
            Session = session.UpdateTrack(track.Id, current => current.ReplaceAudio(audio, false));
            Status = Loc.L("Noise Reduction");
        }
        catch (Exception failure)
        {
            Error = Describe(failure);
        }
        finally
        {
            Busy = false;
        }
    }
    #endregion
}
