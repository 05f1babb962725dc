/*
 * Handles the controller's user commands for settings, device lists, project lifecycle (new, open,
 * import, save, export), transport (play, stop, seek, record), and clip edits (edits, effects,
 * noise reduction, time/pitch, spectrograms, dragging). Most commands follow the same path. They
 * return early when Locked, call Stop, set Busy and Status, then run a Launch job. That job does
 * the heavy work through Background and commits the result through Session, Apply or Checkpoint.
 * The commands share the controller's session, selection, selected clip and lane, and dirty flag.
 * Record stores recordPlan and countdown, which FinishRecording and Stop later read.
 * BeginTrackDrag must run before DragTrack, because DragTrack moves clips only relative to the
 * dragOrigin that BeginTrackDrag stored.
 */
using System.Collections.Immutable;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Export;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;
using WaveStudio.Core.Recording;
using WaveStudio.Core.Settings;
using WaveStudio.Core.Spectral;

namespace WaveStudio.Core.Studio;

public sealed partial class StudioController : ObservableObject, IDisposable
{
	/// <summary>
	/// Applies the change to the settings freshly loaded from disk when TryLoad yields them, or to
	/// the in-memory copy otherwise, so the result starts from what is stored.
	/// </summary>
	public void UpdateSettings(Func<StudioSettings, StudioSettings> change)
	{
		// Captured before the Settings setter runs so the comparisons below still see the old
		// values.
		var previous = settings;
		var next = change(StudioSettings.TryLoad(Paths.Settings) ?? settings);
		Settings = next;
		Transport.InputDevice = next.InputDevice;
		Transport.OutputDevice = next.OutputDevice;
		if (previous.TimeFormatValue != next.TimeFormatValue) OnPropertyChanged(nameof(TimeFormat));
		// The export sheet starts from the stored export settings, so a change there reaches it.
		if (previous.ExportOptions != next.ExportOptions) LoadExportDefaults();
		// Only IO and access failures are caught and reported; the new settings stay applied in
		// memory even when saving fails, and other exceptions propagate.
		try
		{
			next.Save(Paths.Settings);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Error = Loc.L("Не удалось сохранить настройки: {0}", e.Message);
		}
	}

	public IReadOnlyList<AudioDevice> InputDevices
	{
		get => inputDevices;
		// SavedInputMissing depends on this list, so it is raised together with it.
		private set
		{
			inputDevices = value;
			OnPropertyChanged(nameof(InputDevices));
			OnPropertyChanged(nameof(SavedInputMissing));
		}
	}

	public IReadOnlyList<AudioDevice> OutputDevices
	{
		get => outputDevices;
		// SavedOutputMissing depends on this list, so it is raised together with it.
		private set
		{
			outputDevices = value;
			OnPropertyChanged(nameof(OutputDevices));
			OnPropertyChanged(nameof(SavedOutputMissing));
		}
	}

	/// <summary>
	/// Queries the platform afresh on every call; the setters raise the missing-device flags as
	/// well.
	/// </summary>
	public void ReloadDevices()
	{
		InputDevices = platform.Devices.Inputs();
		OutputDevices = platform.Devices.Outputs();
	}

	/// <summary>
	/// An empty saved id never counts as missing; otherwise true when no listed input has the saved
	/// id.
	/// </summary>
	public bool SavedInputMissing => settings.InputDevice.Length > 0
		&& inputDevices.All(d => d.Id != settings.InputDevice);

	public bool SavedOutputMissing => settings.OutputDevice.Length > 0
		&& outputDevices.All(d => d.Id != settings.OutputDevice);

	/// <summary>
	/// Returns whether the caller may drop the current project. Locked gives false and a clean
	/// project gives true. On Save the result is SaveProject's, which is false if the picker is
	/// cancelled or saving throws. Discard clears recovery data and gives true. Any other answer
	/// gives false.
	/// </summary>
	public async Task<bool> AllowDiscard()
	{
		if (Locked) return false;
		if (!dirty) return true;
		var answer = await interaction.AskToSaveChanges(Loc.L("Сохранить изменения в проекте?"), Title);
		switch (answer)
		{
			case SaveChangesChoice.Save:
				return await SaveProject();
			case SaveChangesChoice.Discard:
				ClearRecovery();
				return true;
			default:
				return false;
		}
	}

	public async Task NewProject()
	{
		if (!await AllowDiscard()) return;
		// Playback is stopped before the session is replaced; the view state and undo history are
		// then reset so nothing refers to the old project.
		Stop();
		Session = new Session();
		ProjectPath = null;
		SelectedId = null;
		SelectedLaneId = null;
		Selection = null;
		Cursor = 0;
		Zoom = 1;
		Dirty = false;
		ClearHistory();
		Status = Loc.L("Новый проект");
		ClearRecovery();
	}

	/// <summary>Открывает один или несколько файлов: project → в проект, audio → новые дорожки.</summary>

	public async Task OpenPanel()
	{
		if (Locked) return;
		// Multiple selection is allowed; a cancelled or empty pick does nothing.
		var files = await interaction.PickFilesToOpen(
			Loc.L("Открыть аудио или проект"),
			[FileFilter.AudioAndProjects, FileFilter.Audio, FileFilter.Projects], true);
		if (files is null || files.Count == 0) return;
		await Open(files);
	}

	public async Task Open(IReadOnlyList<string> paths)
	{
		if (Locked || paths.Count == 0) return;
		// The first path with a .wavestudio extension, matched case-insensitively, wins, and all
		// other paths are then ignored; for example, [a.wav, b.WaveStudio] opens b only. Without a
		// project file, every path is imported as audio.
		var project = paths.FirstOrDefault(p => Path.GetExtension(p)
			.Equals(".wavestudio", StringComparison.OrdinalIgnoreCase));
		if (project != null)
		{
			if (!await AllowDiscard()) return;
			Stop();
			Busy = true;
			Status = Loc.L("Открытие проекта…");
			await Launch(async () =>
			{
				// If Load throws, nothing after this await runs, so Session, ProjectPath and Dirty
				// keep their old values.
				var loaded = await Background(() => ProjectIO.Load(project));
				Session = loaded;
				ResetHistoryAndView();
				ResetTracksView();
				ProjectPath = project;
				Dirty = false;
				ClearPlaybackError();
				Status = Loc.L("Открыт «{0}»", Path.GetFileName(project));
				NoteRecent(project);
			});
			return;
		}
		await ImportAudio(paths);
	}

	/// <summary>Перетаскивание в окно: true — обработано, false — запретить.</summary>
	public bool Drop(IReadOnlyList<string> paths)
	{
		if (Locked) return false;
		// Fire-and-forget: true means only that the drop is accepted, even if Open later declines,
		// for example when AllowDiscard says no.
		_ = Open(paths);
		return true;
	}

	/// <summary>
	/// Adds clips to the current project, so no discard prompt is needed. Paths beyond the free
	/// lane and clip count are skipped by name. Each file is checked against MemoryLimit using a
	/// running total, so a large file can be skipped while later smaller ones still fit. Example:
	/// limit 100, current 60, files of 50 then 30 gives the first skipped and the second added
	/// (total 90).
	/// </summary>
	private Task ImportAudio(IReadOnlyList<string> paths)
	{
		Stop();
		Busy = true;
		Status = Loc.L("Импорт аудио…");
		var currentBytes = session.Bytes;
		// Colour starts at the current lane count and advances only for accepted tracks, so
		// colours stay consecutive across the new lanes.
		var color = session.Lanes.Length;
		var available = Math.Min(Session.MaxLanes - session.Lanes.Length,
			Session.MaxClips - session.Tracks.Length);
		return Launch(async () =>
		{
			var tracks = new List<Track>(paths.Count);
			var skipped = new List<string>();
			long total = currentBytes;
			foreach (var path in paths.Take(available))
			{
				try
				{
					var track = await Background(() =>
						new Track(Path.GetFileNameWithoutExtension(path), AudioIO.Read(path),
							0, color % Lane.ColorCount));
					if (total + track.Audio.Bytes > Session.MemoryLimit)
					{
						skipped.Add(Path.GetFileName(path));
						continue;
					}
					tracks.Add(track);
					total += track.Audio.Bytes;
					color++;
				}
				catch (Exception e)
				{
					// A file that fails to read is listed with its message and the loop continues
					// with the next path.
					skipped.Add(Loc.L("{0}: {1}", Path.GetFileName(path), e.Message));
				}
			}
			skipped.AddRange(paths.Skip(available).Select(Path.GetFileName));
			// When nothing is accepted, no checkpoint is taken and the session is left unchanged.
			if (tracks.Count == 0)
			{
				Status = Loc.L("Ничего не добавлено");
				Error = FormatSkipped(skipped);
				return;
			}
			// One checkpoint is taken before the whole batch changes the session, rather than one
			// per file.
			Checkpoint(Loc.L("Добавить аудио"));
			SelectedId = tracks[0].Id;
			// Each track goes onto its own new lane, in path order.
			Session = tracks.Aggregate(session, (next, track) => next.AppendOnNewLane(track));
			Status = Loc.L("Добавлено дорожек: {0}", tracks.Count);
			Important(FormatSkipped(skipped));
		});
	}

	/// <summary>Сохраняет проект; asNew — всегда спросить путь.</summary>
	public async Task<bool> SaveProject(bool asNew = false)
	{
		if (Locked) return false;
		// asNew ignores the known path so the picker is always shown; the suggested name is Title
		// plus the project extension.
		var path = asNew ? null : projectPath;
		if (path == null)
		{
			path = await interaction.PickFileToSave(
				Loc.L("Сохранить проект"), [FileFilter.Projects], Title + ".wavestudio");
			if (path == null) return false;
		}
		try
		{
			// Saves synchronously; any exception is reported through Error and leaves Dirty and
			// ProjectPath unchanged.
			ProjectIO.Save(session, path);
			ProjectPath = path;
			Dirty = false;
			Status = Loc.L("Проект сохранён");
			NoteRecent(path);
			ClearRecovery();
			return true;
		}
		catch (Exception e)
		{
			Error = Describe(e);
			return false;
		}
	}

	public Task<bool> SaveProjectAs() => SaveProject(asNew: true);

	public async Task Export()
	{
		if (Locked || session.Tracks.IsEmpty) return;
		// Options are captured before the dialog so the file filter, extension and export all use
		// the same format.
		var options = ExportOptions;
		var extension = ExportFormatInfo.FileExtension(options.Format);
		var path = await interaction.PickFileToSave(Loc.L("Экспорт микса"),
			[new FileFilter(ExportFormatInfo.Title(options.Format), [extension])],
			Title + "." + extension);
		if (path == null) return;
		// Exports either the isolated selected-track session or the whole mix, limited to the
		// selection only when the selection option is on.
		var snapshot = exportSelectedTrack ? IsolatedExportSession : session;
		var range = exportSelection ? selection : null;
		SaveExportDefaults();
		ShowExport = false;
		Busy = true;
		Status = Loc.L("Экспорт…");
		await Launch(async () =>
		{
			await Background(() => ExportPipeline.Export(snapshot.Mixed(range), path, options));
			Status = Loc.L("Аудио экспортировано");
		});
	}

	/// <summary>
	/// Toggles playback. When pausing, the current transport position becomes the cursor so the
	/// next play resumes there.
	/// </summary>
	public Task PlayPause()
	{
		if (Locked) return Task.CompletedTask;
		if (Transport.Playing)
		{
			Cursor = Transport.Position;
			Transport.Stop();
			Status = Loc.L("Пауза#paused");
			return Task.CompletedTask;
		}
		if (session.Tracks.IsEmpty) return Task.CompletedTask;
		// In waveform mode only the isolated selected track is mixed.
		var waveform = editorMode == EditorMode.Waveform;
		var snapshot = waveform ? IsolatedTrackSession : session;
		var start = cursor;
		var end = Math.Min(selection?.Upper ?? snapshot.Duration, snapshot.Duration);
		// With a selection, play starts at its start when looping or when the cursor lies outside
		// it. Otherwise, a cursor at or past the end restarts at 0, or at the clip start in
		// waveform mode. Example: duration 10, selection 2–4, cursor 5 plays 2–4; no selection and
		// cursor 10 plays 0–10.
		if (selection is { } picked && (loop || start < picked.Lower || start >= end))
			start = picked.Lower;
		else if (start >= end)
			start = waveform ? SelectedTrack?.Start ?? 0 : 0;
		if (waveform) start = Math.Max(start, SelectedTrack?.Start ?? 0);
		// A range with nothing to play does nothing.
		if (end <= start) return Task.CompletedTask;
		var range = new ClosedRange(start, end);
		// Loop and metronome are captured now, so toggling them while the mix is prepared does not
		// affect this run.
		var looping = loop;
		BeatGrid? clicks = metronome ? session.Grid : null;
		Busy = true;
		Status = Loc.L("Подготовка воспроизведения…");
		return Launch(async () =>
		{
			try
			{
				// Mixing runs in the background; cancellation ends the job silently.
				var mixed = await Background(() => snapshot.Mixed(range));
				Transport.Play(mixed, range.Lower, looping, clicks);
			}
			catch (OperationCanceledException)
			{
				return;
			}
			// Returns to the UI thread before touching bound properties.
			await dispatcher.Ui();
			{
				Busy = false;
				// Status is updated only if the transport actually started.
				if (Transport.Playing)
				{
					Status = looping
						? Loc.L("Петля: {0} – {1}#start-end", Texts.TimeLabel(range.Lower), Texts.TimeLabel(range.Upper))
						: Loc.L("Воспроизведение{0}", "");
				}
				RaiseDerived();
			}
		});
	}

	public void Stop()
	{
		// Checks run in priority order: a pending countdown is cancelled first, then an active
		// recording is stopped, and only then is playback stopped. The transport is stopped even
		// when it is not playing.
		if (CancelCountdown()) return;
		if (Transport.Recording)
		{
			Transport.StopRecording();
			return;
		}
		if (Transport.Playing)
		{
			Cursor = Transport.Position;
			Status = Loc.L("Остановлено");
		}
		Transport.Stop();
	}

	/// <summary>Отменяет обратный отсчёт до записи; возвращает, был ли он.</summary>
	private bool CancelCountdown()
	{
		if (countdown == null) return false;
		// Cancelling the token ends Record's countdown delay. Record's job then returns on
		// OperationCanceledException without resetting its flags, so Busy and recordArmed are
		// cleared here instead.
		countdown.Cancel();
		countdown = null;
		Busy = false;
		recordArmed = false;
		Status = Loc.L("Запись отменена");
		RaiseDerived();
		return true;
	}

	public void Seek(double seconds)
	{
		if (Locked) return;
		var playing = Transport.Playing;
		Transport.Stop();
		// Clamped to the session: -3 becomes 0, and 99 with a 20 s session becomes 20. Playback
		// restarts from the new cursor only if it was running.
		Cursor = Math.Min(Math.Max(0, seconds), session.Duration);
		if (playing) _ = PlayPause();
	}

	public Task Record()
	{
		// A second press stops recording, and a press during the countdown cancels it; while busy
		// or armed, further presses are ignored.
		if (Transport.Recording)
		{
			Transport.StopRecording();
			return Task.CompletedTask;
		}
		if (CancelCountdown()) return Task.CompletedTask;
		if (busy || recordArmed) return Task.CompletedTask;
		Stop();
		var preferences = RecordingPreferences.Load(settings);
		var plan = PunchPlan.Make(cursor, selection, preferences.PreRoll);
		// For a punch window the target is the selected clip, or else the clip on the selected
		// lane under that window.
		if (plan.Window is { } window)
			plan = plan with { Target = selectedId
				?? (selectedLaneId is { } lane
					? session.Clip(lane, window)?.Id
					: null) };
		// A clip slot is always needed, and a free lane is also needed when no existing clip is
		// targeted.
		if (!session.CanAddClip || plan.Target == null && !session.CanAddLane)
		{
			Error = Loc.L("Достигнут предел проекта: {0} дорожек и {1} клипов.",
				Session.MaxLanes, Session.MaxClips);
			return Task.CompletedTask;
		}
		// The recording length is capped by the smaller of the time left before
		// AudioMath.MaximumSeconds after the origin and a bound derived from the project's free
		// memory; one second or less is refused.
		var remaining = Math.Min(AudioMath.MaximumSeconds - plan.Origin,
			(Session.MemoryLimit - session.Bytes) / 384000.0);
		if (remaining <= 1)
		{
			Error = Loc.L("Недостаточно места в проекте для записи.");
			return Task.CompletedTask;
		}
		// The whole punch window must end inside the recordable span.
		if (plan.Window is { } punch && punch.Upper > plan.Origin + remaining)
		{
			Error = Loc.L("Выделение не помещается в оставшееся место проекта. Сократите диапазон записи.");
			return Task.CompletedTask;
		}
		// recordPlan is kept for FinishRecording, and countdown holds the token source so Stop and
		// Record can cancel the arm.
		recordPlan = plan;
		recordArmed = true;
		Busy = true;
		var snapshot = session;
		BeatGrid? clicks = metronome ? session.Grid : null;
		var cancellation = new CancellationTokenSource();
		countdown = cancellation;
		var token = cancellation.Token;
		return Launch(async () =>
		{
			try
			{
				// Ticks once per second from the configured count down to 1; a count of 0 skips
				// straight to recording.
				for (var second = preferences.Countdown; second >= 1; second--)
				{
					Status = Loc.L("Запись через {0}…", second);
					await dispatcher.Delay(TimeSpan.FromSeconds(1), token);
				}
				AudioData? playback = null;
				var playProject = preferences.PlayProject;
				// Project playback is mixed only when the preference is on and there is audible
				// material from the origin; the metronome alone also triggers a mix.
				var project = playProject
					&& SessionRecording.HasAudibleMaterial(snapshot, plan.Origin);
				if (project || clicks is not null)
				{
					Status = Loc.L("Подготовка микса для записи…");
					playback = await Background(() =>
						SessionRecording.RecordingPlayback(snapshot, plan, remaining,
							playProject, clicks));
					token.ThrowIfCancellationRequested();
				}
				// The buffer size in frames is remaining seconds times the sample rate; for
				// example, 60 s at 48000 frames per second would give 2,880,000.
				var setup = new RecordingSetup(plan, (int)(remaining * AudioData.SampleRate))
				{
					Playback = playback,
					MonitorLevel = preferences.MonitorInput ? preferences.MonitorLevel : null,
					ManualLatencyMilliseconds = preferences.LatencyMilliseconds
				};
				await Transport.Record(setup, token);
				await dispatcher.Ui();
				if (Transport.Recording)
				{
					Status = plan.Window is { } reported
						? Loc.L("Панч-ин: {0} – {1}", Texts.TimeLabel(reported.Lower), Texts.TimeLabel(reported.Upper))
						: project ? Loc.L("Запись поверх проекта")
						: playback == null ? Loc.L("Запись с микрофона") : Loc.L("Запись с метрономом");
					if (preferences.MonitorInput && !Transport.Monitoring)
						Status += Loc.L(" · мониторинг недоступен");
				}
			}
			catch (OperationCanceledException) { return; }
			catch (Exception e) { Error = Describe(e); }
			// The field is cleared only if it still holds this run's source, so a newer arm is not
			// cleared by an older job.
			if (countdown == cancellation) countdown = null;
			Busy = false;
			recordArmed = false;
			RaiseDerived();
		});
	}

	private void FinishRecording(AudioData audio)
	{
		// Take trims the captured frames for latency and the plan's window and returns the usable
		// frame range plus its timeline start.
		var (range, timelineStart) = recordPlan.Take(audio.Count,
			RecordingLatency.Frames(Transport.RecordingLatency, AudioData.SampleRate), AudioData.SampleRate);
		if (range.Count <= 0)
		{
			Error = Loc.L("Запись не попала в выделенный диапазон. Начните запись заново и дождитесь конца выделения.");
			return;
		}
		// Slices only when part of the capture is dropped.
		var take = range.Count == audio.Count ? audio : audio.Slice(range.Lower, range.Upper);
		if (session.Bytes + take.Bytes > 419430400L)
		{
			Error = Loc.L("Запись не поместилась в лимит памяти проекта.");
			return;
		}
		// The checkpoint is taken after the checks pass, so a rejected take leaves no undo step.
		Checkpoint(recordPlan.Window == null ? Loc.L("Запись") : Loc.L("Панч-ин"));
		var track = new Track(Loc.L("Запись {0}", session.Tracks.Length + 1), take,
			timelineStart, session.Lanes.Length % Lane.ColorCount);
		var replaced = false;
		// A punch take goes through AddPunchTake against the planned target, which may replace
		// material; a plain take gets a new lane.
		if (recordPlan.Window is { } window)
		{
			Session = SessionRecording.AddPunchTake(session, track, recordPlan.Target,
				out replaced);
		}
		else
		{
			Session = session.AppendOnNewLane(track);
		}
		SelectedId = track.Id;
		Cursor = timelineStart;
		// The selection is kept after a punch but cleared after a plain take.
		if (recordPlan.Window == null) Selection = null;
		Status = replaced
			? Loc.L("Панч-ин: заменено {0}", Texts.TimeLabel(take.Duration))
			: Loc.L("Запись добавлена: {0}", Texts.TimeLabel(take.Duration));
	}

	public Task Edit(EditAction action)
	{
		if (Locked || SelectedTrack is not { } track) return Task.CompletedTask;
		Stop();
		// Frames returns the selection in clip-relative frames; it is empty when there is no
		// overlap.
		var range = track.Frames(selection);
		// Silence, Delete and Trim need a selection. Gain and both fades apply to the whole clip
		// when there is no selection.
		if (action is EditAction.Silence or EditAction.Delete or EditAction.Trim && selection is null)
		{
			Error = Loc.L("Сначала выделите фрагмент в клипе.");
			return Task.CompletedTask;
		}
		// The gain amount is captured now so edits to the field while the job runs do not affect
		// it.
		var gain = gainAmount;
		Busy = true;
		return Launch(async () =>
		{
			// Without a range, FadeIn covers the whole clip and FadeOut covers the last FadeOut
			// seconds (at least one frame, never before frame 0). Example at 48000 frames per
			// second: a 96000-frame clip with FadeOut 0.5 fades frames 72000–96000.
			var operationRange = action is EditAction.FadeIn && range.IsEmpty
				? new FrameRange(0, track.Audio.Count)
				: action is EditAction.FadeOut && range.IsEmpty
					? new FrameRange(
						Math.Max(0, track.Audio.Count
							- Math.Max(1, (int)Math.Round(AudioData.SampleRate * track.FadeOut))),
						track.Audio.Count)
					: range;
			var edited = await Background(() => AudioEdits.Apply(action, track.Audio, operationRange, gain));
			if (action == EditAction.Trim)
			{
				// The kept frames stay where they sound on the timeline: the clip starts that much
				// later, and its automation is cropped to them.
				Checkpoint(Texts.EditName(action));
				// Example: keeping frames from 24000 at 48000 frames per second moves Start 0.5 s
				// later.
				Session = session.UpdateTrack(track.Id, t => (t.ReplaceAudio(edited) with
				{
					Start = t.Start + range.Lower / (double)AudioData.SampleRate
				}).CropAutomation(range, track.Audio.Count));
				Selection = null;
				Status = Texts.EditName(action);
				return;
			}
			// A deletion leaves no new frames: the range it changed is empty at its start.
			Apply(_ => edited, action == EditAction.Delete ? new FrameRange(range.Lower, range.Lower) : operationRange,
				Texts.EditName(action));
		});
	}

	/// <summary>Нормирует введённую величину к -60…24 дБ и задаёт её как усиление.</summary>
	public Task ApplyGain()
	{
		// Example: 30 becomes 24, -100 becomes -60, and NaN or infinity becomes 0; the clamped
		// value is written back before the edit reads it.
		GainAmount = Math.Min(24, Math.Max(-60, double.IsFinite(gainAmount) ? gainAmount : 0));
		return Edit(EditAction.Gain);
	}

	/// <summary>Выбирает и применяет пресет.</summary>
	public Task ApplyEffect(EffectPreset preset)
	{
		// The chosen preset is stored first because the parameterless overload reads chosenEffect.
		ChosenEffect = preset;
		return ApplyEffect();
	}

	public Task ApplyEffect()
	{
		if (Locked || SelectedTrack is not { } track) return Task.CompletedTask;
		Stop();
		// Effects need a non-empty range inside the selected clip; there is no whole-clip fallback
		// here.
		var range = track.Frames(selection);
		if (range.IsEmpty)
		{
			Error = Loc.L("Выделите фрагмент внутри выбранного клипа.");
			return Task.CompletedTask;
		}
		var effect = chosenEffect;
		Busy = true;
		Status = Loc.L("Обработка: {0}…", EffectPresetInfo.Title(effect));
		return Launch(async () =>
		{
			var slice = track.Audio.Slice(range.Lower, range.Upper);
			var processed = await Background(() => AudioEffects.Apply(effect, slice));
			// The effect may change the length, so the slice is spliced back in; the reported
			// range is at least one frame wide even if the output is empty.
			Apply(audio => Splice(audio, range, processed),
				new FrameRange(range.Lower,
					Math.Max(range.Lower + 1, range.Lower + processed.Count)),
				EffectPresetInfo.Title(effect));
		});
	}

	/// <summary>
	/// Replaces range in both channels with processed, shifting the tail. Example: 10 frames, range
	/// 3–6 and 5 processed frames give 12 frames: original 0–2, the 5 new frames, then original
	/// 6–9.
	/// </summary>
	private static AudioData Splice(AudioData audio, FrameRange range, AudioData processed)
	{
		float[] Join(float[] original, float[] middle)
		{
			var result = new float[original.Length - range.Count + middle.Length];
			original.AsSpan(0, range.Lower).CopyTo(result);
			middle.CopyTo(result, range.Lower);
			original.AsSpan(range.Upper).CopyTo(result.AsSpan(range.Lower + middle.Length));
			return result;
		}
		return new AudioData(Join(audio.Left, processed.Left), Join(audio.Right, processed.Right));
	}

	/// <summary>
	/// Only reads audio, so playback is not stopped. The resulting profile is what ReduceNoise
	/// requires.
	/// </summary>
	public Task LearnNoise()
	{
		if (Locked || SelectedTrack is not { } track) return Task.CompletedTask;
		if (selection is not { } picked)
		{
			Error = Loc.L("Выделите участок, где слышен только шум (без речи и музыки).");
			return Task.CompletedTask;
		}
		var range = track.Frames(picked);
		// Selections shorter than NoiseReduction.Frame frames are refused.
		if (range.Count < NoiseReduction.Frame)
		{
			Error = Loc.L("Выделите фрагмент шума длительностью не менее 0,05 секунды.");
			return Task.CompletedTask;
		}
		var slice = track.Audio.Slice(range.Lower, range.Upper);
		Busy = true;
		Status = Loc.L("Анализ шума…");
		return Launch(async () =>
		{
			NoiseProfile = await Background(() => NoiseReduction.Profile(slice));
			// Under 1.5 s the status also suggests a longer sample.
			Status = range.Count / (double)AudioData.SampleRate < 1.5
				? Loc.L("Шум запомнен по {0} с — участок короткий, лучше выделить 1–3 с", (range.Count / (double)AudioData.SampleRate).ToString("0.##"))
				: Loc.L("Шум запомнен по {0} с", (range.Count / (double)AudioData.SampleRate).ToString("0.##"));
		});
	}

	public Task ReduceNoise()
	{
		if (Locked || SelectedTrack is not { } track) return Task.CompletedTask;
		if (noiseProfile is not { } profile)
		{
			Error = Loc.L("Сначала выделите чистый шум и нажмите «Запомнить шум».");
			return Task.CompletedTask;
		}
		// The profile is checked before stopping, so a missing profile leaves playback running.
		Stop();
		var range = track.Frames(selection);
		if (range.IsEmpty)
		{
			Error = Loc.L("Выделите фрагмент внутри выбранного клипа.");
			return Task.CompletedTask;
		}
		// Strength is captured now; the cleaner returns the whole clip audio, which replaces it
		// over the given range.
		var strength = noiseStrength;
		Busy = true;
		Status = Loc.L("Шумоподавление…");
		return Launch(async () =>
		{
			var cleaned = await Background(() => NoiseReduction.Apply(profile, track.Audio, range.Lower, range.Upper, strength));
			Apply(_ => cleaned, range, Loc.L("Шумоподавление"));
		});
	}

	/// <summary>
	/// Resets to neutral values before showing, so the panel never opens with a previous setting.
	/// </summary>
	public void OpenTimePitch()
	{
		TimeRate = 1;
		TimeSemitones = 0;
		ShowTimePitch = true;
	}

	public void ResetTimePitch()
	{
		TimeRate = 1;
		TimeSemitones = 0;
	}

	public bool CanApplyTimePitch => timeRate != 1 || timeSemitones != 0;

	public string TimePitchScopeText => selection is not null
		? Loc.L("Применяется к выделенному фрагменту.")
		: Loc.L("Применяется ко всему выбранному клипу.");

	public Task ApplyTimePitch()
	{
		if (Locked || SelectedTrack is not { } track) return Task.CompletedTask;
		// Rate is clamped to the range 0.5 to 2 and semitones to -12 to 12. Values that are not
		// finite fall back to neutral.
		var rate = Math.Min(2, Math.Max(0.5, double.IsFinite(timeRate) ? timeRate : 1));
		var semitones = Math.Min(12, Math.Max(-12, double.IsFinite(timeSemitones) ? timeSemitones : 0));
		if (rate == 1 && semitones == 0)
		{
			ShowTimePitch = false;
			return Task.CompletedTask;
		}
		Stop();
		var range = track.Frames(selection);
		if (range.IsEmpty)
		{
			Error = Loc.L("Выделите фрагмент внутри выбранного клипа.");
			return Task.CompletedTask;
		}
		ShowTimePitch = false;
		Busy = true;
		Status = Loc.L("Скорость и тон…");
		return Launch(async () =>
		{
			// Like effects, the output length can differ, so it is spliced in with the same
			// one-frame minimum for the reported range.
			var slice = track.Audio.Slice(range.Lower, range.Upper);
			var processed = await Background(() => AudioEffects.TimePitch(slice, rate, semitones));
			Apply(audio => Splice(audio, range, processed),
				new FrameRange(range.Lower,
					Math.Max(range.Lower + 1, range.Lower + processed.Count)),
				Loc.L("Скорость и тон"));
		});
	}

	/// <summary>Запускает расчёт спектрограммы дорожки, если её ещё нет для текущей версии аудио.</summary>
	public void EnsureSpectrogram(Track track)
	{
		if (!spectralView) return;
		// Skips the work when the cached image matches both the track revision and the display
		// mode.
		if (spectrograms.TryGetValue(track.Id, out var cached)
			&& cached.Revision == track.Revision && cached.Display == spectralDisplay) return;
		// The job set allows one pending computation per track id.
		if (!spectrogramJobs.Add(track.Id)) return;
		// Audio, revision, id and display are captured so the job works on this version even if
		// the track changes meanwhile.
		var audio = track.Audio;
		var revision = track.Revision;
		var id = track.Id;
		var display = spectralDisplay;
		Launch(async () =>
		{
			var bitmap = await Background(() => SpectralAnalysis.Spectrogram(audio, display: display));
			spectrogramJobs.Remove(id);
			// Вкладку могли переключить, пока считали: тогда результат не нужен.
			if (!spectralView) return;
			var current = session.Tracks.FirstOrDefault(t => t.Id == id);
			// The result is stored only if the track still exists at the same revision and a
			// bitmap was produced; the notify runs either way.
			if (current != null && current.Revision == revision && bitmap is not null)
				Spectrograms = spectrograms.SetItem(id, new SpectrogramEntry(revision, bitmap, display));
			NotifySpectrogram(id);
		});
	}

	public void EnsureSpectrograms()
	{
		foreach (var track in session.Tracks) EnsureSpectrogram(track);
	}

	public void BeginTrackDrag(Guid id)
	{
		// Only one drag at a time. The checkpoint is taken once here, not on each DragTrack move,
		// and the start position, lane and colour are recorded.
		if (Locked || dragOrigin != null || session.TrackWithId(id) is not { } track) return;
		Stop();
		Checkpoint(Loc.L("Сдвиг клипа"));
		SelectedId = id;
		dragOrigin = (id, track.Start, track.LaneId, track.Color);
	}

	public void DragTrack(Guid id, double delta, int laneOffset = 0)
	{
		// Ignored unless a drag for this id is in progress; delta and laneOffset are relative to
		// the drag origin, not to the previous call.
		if (dragOrigin is not var (origin, position, originLane, originColor)
			|| origin != id || session.TrackWithId(id) is not { } current) return;
		var maximum = AudioMath.MaximumSeconds - current.Audio.Duration;
		// The snapped start is clamped to 0 … MaximumSeconds minus the clip duration.
		var moved = current with
		{
			Start = Math.Max(0, Math.Min(maximum,
				Snapped(position + delta, id)))
		};
		Guid? changedLane = null;
		if (session.LaneIndex(originLane) is { } sourceLane)
		{
			// The lane index is clamped to the lane list: origin index 1 with offset +5 and 3
			// lanes gives index 2. Returning to the origin lane restores the clip's original
			// colour; other lanes impose their own.
			var lane = session.Lanes[Math.Min(session.Lanes.Length - 1,
				Math.Max(0, sourceLane + laneOffset))];
			if (moved.LaneId != lane.Id)
			{
				moved = moved with
				{
					LaneId = lane.Id,
					Color = lane.Id == originLane ? originColor : lane.Color
				};
				changedLane = lane.Id;
			}
		}
		Session = session.UpdateTrack(id, _ => moved);
		// The selected lane follows only when this move changed the lane.
		if (changedLane is { } selected) SelectedLaneId = selected;
	}
}
