using System.Collections.Immutable;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;

namespace WaveStudio.Core.Studio;

using static Loc;

/// <summary>The studio's session/settings state and actions.</summary>
public sealed partial class StudioController : ObservableObject, IDisposable
{
	/// <summary>Detail parameters committed from the host.</summary>
	public void SetEffectParams(Guid trackId, Guid slotId, IReadOnlyDictionary<string, double> parameters)
	{
		if (Locked) return;
		var slot = Session.TrackWithId(trackId)?.Rack.FirstOrDefault(s => s.Id == slotId);
		if (slot == null) return;
		var clean = EffectPresetParameters.Sanitized(slot.Preset, parameters);
		// Sanitizing can drop or normalize keys. Comparing after it means an edit that only
		// changes ignored values makes no undo step and no status change.
		if (clean.SequenceEqual(slot.Parameters)) return;
		// An empty result gets the reset wording in undo history even when it came through
		// SetEffectParams and not ResetEffectParams.
		ChangeTrack(trackId, clean.IsEmpty
			? L("Сброс эффекта: {0}", EffectPresetInfo.Title(slot.Preset))
			: L("Параметры: {0}", EffectPresetInfo.Title(slot.Preset)), t => t with
			{
				Rack = t.Rack.Select(s => s.Id != slotId ? s : s with { Params = clean }).ToImmutableArray(),
				RackBypassed = false
			});
		Status = L("Параметры эффекта изменены");
	}

	public void SetEffectParam(Guid trackId, Guid slotId, string key, double value)
	{
		var slot = Session.TrackWithId(trackId)?.Rack.FirstOrDefault(s => s.Id == slotId);
		if (slot == null) return;
		// This goes through SetEffectParams, so the Locked check and sanitizing there apply to
		// single-key edits as well.
		SetEffectParams(trackId, slotId, slot.Parameters.SetItem(key, value));
	}

	public void ResetEffectParams(Guid trackId, Guid slotId)
		=> SetEffectParams(trackId, slotId, ImmutableSortedDictionary<string, double>.Empty);

	/// <summary>«Цепочка N» by default.</summary>
	public string DefaultFavoriteName => L("Цепочка {0}", favorites.Length + 1);

	/// <summary>Saves the selected clip's chain as a favorite — without the «Основной звук»
	/// order, which that panel's mode owns. A chain holding only those effects is refused with a
	/// banner instead of an empty favorite.</summary>
	public void SaveFavorite(string name)
	{
		if (SelectedTrack is not { } track || track.Rack.IsEmpty) return;
		var favorite = FavoritesStore.Favorite(name, track.Rack, EssentialSound.OwnedSlots(track));
		if (favorite.Slots.IsEmpty)
		{
			Error = L("В цепочке только эффекты панели «Основной звук» — их настраивает сама панель");
			return;
		}
		StoreFavorites(list => list.Add(favorite), L("Цепочка «{0}» сохранена в избранное", favorite.Name));
	}

	/// <summary>Confirms the save only once a usable name exists, so a whitespace-only name
	/// leaves the sheet open instead of silently closing it.</summary>
	public void ConfirmSaveFavorite(string name)
	{
		if (name.Trim(' ', '\t').Length == 0) return;
		SaveFavorite(name);
		EffectsSheet = null;
	}

	/// <summary>Applies a favorite to the selected clip, replacing its chain unless
	/// <paramref name="append"/> is true. The «Основной звук» order the favorite was saved
	/// without is carried over rather than bypassed.</summary>
	public void ApplyFavorite(EffectFavorite favorite, bool append = false)
	{
		if (Locked || SelectedTrack is not { } track) return;
		var rack = FavoritesStore.Applying(favorite, track.Rack, append: append, EssentialSound.OwnedSlots(track));
		ChangeTrack(track.Id, L("Избранное: {0}", favorite.Name), t => t with
		{
			Rack = rack,
			RackBypassed = false
		});
		Status = append ? L("Цепочка «{0}» добавлена", favorite.Name) : L("Цепочка «{0}» применена", favorite.Name);
	}

	public void RenameFavorite(Guid id, string name)
	{
		var trimmed = name.Trim();
		var index = favorites.IndexOf(favorites.FirstOrDefault(f => f.Id == id)!);
		// The early return compares the untrimmed-length name, before the 120-element cap below. A
		// long name that is cut back to the stored name still goes through a save.
		if (trimmed.Length == 0 || index < 0 || favorites[index].Name == trimmed) return;
		var textElements = new System.Globalization.StringInfo(trimmed);
		// The cap counts text elements, not chars, so a combining sequence or emoji is never
		// split. A 130-element name keeps its first 120 elements.
		if (textElements.LengthInTextElements > 120) trimmed = textElements.SubstringByTextElements(0, 120);
		StoreFavorites(list =>
		{
			// The index is looked up again inside the delegate because the list may come from a
			// fresh disk read. If another copy deleted this favorite, the list is returned
			// unchanged.
			var i = list.IndexOf(list.FirstOrDefault(f => f.Id == id)!);
			return i >= 0 ? list.SetItem(i, list[i] with { Name = trimmed }) : list;
		}, L("Избранное переименовано"));
	}

	public void DeleteFavorite(Guid id)
		=> StoreFavorites(list => list.RemoveAll(f => f.Id == id), L("Избранное удалено"));

	/// <summary>Mutates the library from a fresh disk read, so another open copy of the app's
	/// favorites edits aren't lost; a failed read starts from the library in memory rather
	/// than refusing the change outright.</summary>
	private void StoreFavorites(Func<ImmutableArray<EffectFavorite>, ImmutableArray<EffectFavorite>> change,
		string message)
	{
		// Any failure in the read, the change delegate, the save or the assignments ends up as an
		// error banner, and nothing is thrown to the caller. If Save throws, Favorites and Status
		// keep their previous values.
		try
		{
			ImmutableArray<EffectFavorite> current;
			try
			{
				// The change is applied to what is on disk, not to the in-memory list. Edits saved
				// by another running copy since this one loaded are therefore kept, not
				// overwritten.
				current = favoritesStore.Load();
			}
			catch (Exception readError)
				when (readError is StudioException or IOException or UnauthorizedAccessException)
			{
				// Only read-type failures fall back to memory. Any other exception from Load goes
				// to the outer catch, and the change is dropped.
				current = favorites;
			}
			var updated = change(current);
			favoritesStore.Save(updated);
			Favorites = updated;
			Status = message;
		}
		catch (Exception error)
		{
			Error = L("Не удалось сохранить избранное: {0}", Describe(error));
		}
	}

	public void CloseEffectsSheet() => EffectsSheet = null;

	/// <summary>Batch processing of the track effects onto other clips.
	/// <see cref="BatchRack"/> below follows its chosen source.</summary>
	public BatchProcessing? Batch
	{
		get => batch;
		private set
		{
			// The handler is detached before Set runs. If the same instance is assigned again, Set
			// returns false and the handler stays detached.
			if (batch != null) batch.PropertyChanged -= BatchChanged;
			if (!Set(ref batch, value)) return;
			if (value != null) value.PropertyChanged += BatchChanged;
			RaiseDerived();
		}
	}

	private void BatchChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		OnPropertyChanged(nameof(BatchRack));
		OnPropertyChanged(nameof(BatchRackSummary));
		OnPropertyChanged(nameof(CanStartBatch));
	}

	/// <summary>The chain the batch applies: the track's own in "Эффекты трека" mode, or a
	/// loaded favorite.</summary>
	public ImmutableArray<EffectSlot> BatchRack
		=> batch?.FavoriteId is { } id && favorites.FirstOrDefault(f => f.Id == id) is { } favorite
			? FavoritesStore.Applying(favorite, [], append: false, null)
			: SelectedTrack?.Rack ?? ImmutableArray<EffectSlot>.Empty;

	public IReadOnlyList<(Guid? Id, string Title)> BatchSources
	{
		get
		{
			var sources = new List<(Guid?, string)> { (null, L("Текущая цепочка клипа ({0})", SelectedTrack?.Rack.Length ?? 0)) };
			sources.AddRange(favorites.Select(f => ((Guid?)f.Id, "★ " + f.Name)));
			return sources;
		}
	}

	public string BatchRackSummary => BatchRack.IsEmpty
		? L("Без эффектов")
		: string.Join(" → ", BatchRack.Select(SlotSummary));

	/// <summary>Runs through <see cref="Launch"/> — natural to await from a click
	/// handler.</summary>
	public Task StartBatch()
	{
		if (batch == null) return Task.CompletedTask;
		// BatchRack is read inside the launched delegate, so it reflects the source and selection
		// at the moment Launch runs it.
		return Launch(() => batch.Start(BatchRack));
	}

	public bool CanStartBatch => batch?.CanStart(BatchRack) ?? false;

	/// <summary>Short label for one plugin slot, marking the ones carrying parameters with a
	/// trailing asterisk.</summary>
	public static string SlotSummary(EffectSlot slot)
		=> EffectPresetInfo.Title(slot.Preset) + (slot.Parameters.IsEmpty ? "" : " *");

	public static string ChainSummary(IEnumerable<EffectSlot> slots)
		=> string.Join(" → ", slots.Select(SlotSummary));

	/// <summary>Begins an automation drag (the envelope editor's drag-begin). The recording
	/// guard lives here so every envelope surface is covered without duplicating the
	/// check.</summary>
	public void BeginAutomationEdit(string name)
	{
		if (Locked) return;
		// Playback stops and a checkpoint is taken once, at drag begin. The live setters that
		// follow write Session directly, so the whole drag forms one undo step.
		Stop();
		Checkpoint(name);
	}

	public void BeginFadeDrag(bool fadeIn)
		=> BeginAutomationEdit(fadeIn ? L("Нарастание") : L("Затухание"));

	/// <summary>Live fade assignment — pair with <see cref="BeginFadeDrag"/>. Already inside an
	/// active edit, so it bypasses the per-change checkpoint rather than minting one per
	/// event.</summary>
	public void SetFadeLive(Guid id, double? fadeIn = null, double? fadeOut = null)
	{
		if (Session.TrackWithId(id) == null) return;
		// There is no Locked check or checkpoint here. The caller must have opened the edit with
		// BeginFadeDrag first.
		Session = Session.UpdateTrack(id, t => t.SetFade(fadeIn, fadeOut));
	}

	public void SetFadeCurve(Guid id, bool fadeIn, FadeCurve curve)
		=> ChangeTrack(id, L("Форма фейда"), t => fadeIn ? t with { FadeInCurve = curve } : t with { FadeOutCurve = curve });

	public void RemoveFades(Guid id) => ChangeTrack(id, L("Удаление фейдов"), t => t with { FadeIn = 0, FadeOut = 0 });

	public void RemoveFade(Guid id, bool fadeIn)
		=> ChangeTrack(id, L("Удаление фейда"), t => fadeIn ? t with { FadeIn = 0 } : t with { FadeOut = 0 });

	public void ClearEnvelopes(Guid id)
	{
		ChangeTrack(id, L("Очистка огибающих"), t => t with { VolumeEnvelope = [], PanEnvelope = [] });
		Status = L("Огибающие очищены");
	}

	/// <summary>Inserts an envelope point and returns the index it lands at (sorted by time), or
	/// null when the track is missing.</summary>
	public int? InsertEnvelopePoint(Guid id, bool pan, double time, double value)
	{
		if (Session.TrackWithId(id) is not { } track) return null;
		var range = pan ? Automation.PanRange : Automation.VolumeRange;
		// Time is clamped to [0, clip duration] and value to the envelope's range. For example,
		// time -1 on a 10 s clip becomes 0, and volume above Upper becomes Upper.
		var point = new AutomationPoint(Math.Min(Math.Max(0, time), track.Audio.Duration),
			Math.Min(range.Upper, Math.Max(range.Lower, value)));
		var points = pan ? track.PanEnvelope : track.VolumeEnvelope;
		var index = Automation.Insert(point, ref points);
		Session = Session.UpdateTrack(id, t => pan ? t with { PanEnvelope = points } : t with { VolumeEnvelope = points });
		return index;
	}

	public int? AddEnvelopePoint(Guid id, bool pan, double time, double value)
	{
		BeginAutomationEdit(pan ? L("Точка панорамы") : L("Точка громкости"));
		// Locked is read after BeginAutomationEdit, which returns early when locked. A locked
		// session therefore gets null and no point is added.
		return Locked ? null : InsertEnvelopePoint(id, pan, time, value);
	}

	public void MoveEnvelopePoint(Guid id, bool pan, int index, double time, double value)
	{
		if (Session.TrackWithId(id) is not { } track) return;
		// Clamping to the range and duration is left to Automation.Move, which receives both.
		var point = new AutomationPoint(time, value);
		var points = pan ? track.PanEnvelope : track.VolumeEnvelope;
		Automation.Move(index, point, ref points, pan ? Automation.PanRange : Automation.VolumeRange, track.Audio.Duration);
		Session = Session.UpdateTrack(id, t => pan ? t with { PanEnvelope = points } : t with { VolumeEnvelope = points });
	}

	public void DeleteEnvelopePoint(Guid id, bool pan, int index)
	{
		if (Session.TrackWithId(id) is not { } track) return;
		var points = pan ? track.PanEnvelope : track.VolumeEnvelope;
		// An out-of-range index is ignored before ChangeTrack, so no empty undo step is made.
		if (index < 0 || index >= points.Length) return;
		ChangeTrack(id, L("Удаление точки огибающей"), t => pan
			? t with { PanEnvelope = t.PanEnvelope.RemoveAt(index) }
			: t with { VolumeEnvelope = t.VolumeEnvelope.RemoveAt(index) });
	}

	/// <summary>«Автоприглушение» — runs the detection through <see cref="Launch"/>.
	/// The detection reads the voice track's clips, so those are captured before the background
	/// task starts.</summary>
	public Task AutoDuck(Guid trackId, IReadOnlyList<Guid>? voiceTrackIds = null, AutoDuckSettings? settings = null)
	{
		// Default settings are created before the Locked check, so an early return allocates them
		// for nothing.
		var options = settings ?? new AutoDuckSettings();
		if (Locked || Session.TrackWithId(trackId) is not { } music) return Task.CompletedTask;
		var voiceList = Session.Tracks.Where(t => t.LaneId != music.LaneId
			&& (voiceTrackIds is not { Count: > 0 } || voiceTrackIds.Contains(t.Id))).ToList();
		if (voiceList.Count == 0)
		{
			Error = L("Нет дорожек с речью для автоприглушения.");
			return Task.CompletedTask;
		}
		Stop();
		Busy = true;
		Status = L("Поиск речи…");
		// The voice clips' audio, start and duration are captured now, on the caller's thread. The
		// background work then does not read Session, which may change meanwhile.
		var inputs = voiceList.Select(t => new WaveStudio.Core.Model.AutoDuck.Voice(t.Audio, t.Start, t.GainDB)).ToList();
		var start = music.Start;
		var duration = music.Audio.Duration;
		return Launch(() =>
		{
			// The envelope is built inside Launch, and only then is the track changed. A failed
			// detection adds no envelope and no undo step.
			var regions = WaveStudio.Core.Model.AutoDuck.SpeechRegions(inputs, options.ThresholdDB, options.HoldMS / 1000);
			var envelope = WaveStudio.Core.Model.AutoDuck.Keyframes(regions, start, duration, options);
			// The detection is done, so the lock is released before ChangeTrack, which refuses a
			// locked timeline.
			Busy = false;
			ChangeTrack(trackId, L("Автоприглушение музыки"), t => t with { VolumeEnvelope = envelope });
			Status = L("Автоприглушение добавлено правилом ducking.");
			return Task.CompletedTask;
		});
	}

	/// <summary>Dialog choices, music track excluded.</summary>
	public IReadOnlyList<(Guid? Id, string Title)> AutoDuckVoiceChoices
		=> SelectedTrack is not { } music
			? []
			: new List<(Guid?, string)> { (null, L("Клипы других дорожек")) }
				.Concat(Session.Tracks.Where(t => t.Id != music.Id)
					.Select(t => ((Guid?)t.Id, t.Name + " · " + Session.LaneFor(t)?.Name)))
				.ToList();

	/// <summary>Confirmation of the «Автоприглушение» sheet: null voice = every other track.</summary>
	public Task ConfirmAutoDuck(AutoDuckSettings settings, Guid? voiceId)
	{
		ShowAutoDuck = false;
		if (SelectedTrack is not { } target) return Task.CompletedTask;
		// A null voice id is passed on as a null list, which AutoDuck reads as all regular tracks.
		IReadOnlyList<Guid>? only = voiceId is { } id ? [id] : null;
		return AutoDuck(target.Id, only, settings);
	}

	public Task SetEssentialType(SoundType type)
	{
		if (SelectedTrack is not { } track) return Task.CompletedTask;
		ShowInspector = true;
		InspectorTab = 3;
		// Choosing the current type still opens the inspector on tab 3. It only skips the commit.
		if (track.EssentialSound?.Type == type) return Task.CompletedTask;
		var settings = new EssentialSound(type);
		if (track.EssentialSound is { } current)
			settings = settings with { SlotIds = current.SlotIds, TargetLUFS = current.TargetLUFS };
		return CommitEssential(track.Id, settings, L("Основной звук: {0}", EssentialSoundInfo.Title(type)), false);
	}

	/// <summary>The single path from a panel edit to <see cref="CommitEssential"/>: it does
	/// nothing without a track or a panel, and an edit that leaves the settings unchanged never
	/// mints an undo step nor swaps slots or re-runs loudness matching.</summary>
	public Task UpdateEssential(string name, Func<EssentialSound, EssentialSound> mutation)
	{
		if (SelectedTrack is not { EssentialSound: { } from } track) return Task.CompletedTask;
		var updated = mutation(from);
		// Value equality on the record decides this, so a mutation that sets a field to its
		// current value creates nothing.
		return updated.Equals(from) ? Task.CompletedTask
			: CommitEssential(track.Id, updated, L("Основной звук: {0}", name), false);
	}

	/// <summary>Removes the panel, returning the track to the plain one.</summary>
	public Task ResetEssentialSound()
	{
		if (SelectedTrack is not { EssentialSound: not null } track) return Task.CompletedTask;
		return CommitEssential(track.Id, null, L("Основной звук: сброс"), false);
	}

	public Task RematchEssentialLoudness()
	{
		if (SelectedTrack is not { EssentialSound.MatchLoudness: true } track) return Task.CompletedTask;
		// The final true forces loudness matching to run again even though the settings passed are
		// unchanged.
		return CommitEssential(track.Id, track.EssentialSound, L("Основной звук: громкость"), true);
	}

	public Task SetEssentialMatchLoudness(bool on)
		=> UpdateEssential(L("автосовпадение"), s => s with { MatchLoudness = on });

	public Task SetEssentialTarget(double lufs)
		=> UpdateEssential(L("цель громкости"), s => s with { TargetLUFS = lufs });

	public Task SetEssentialEqPreset(DialogueEQ preset)
		=> UpdateEssential(L("пресет эквалайзера"), s => s with { EqPreset = preset });

	public Task SetEssentialDucking(bool on) => UpdateEssential(L("приглушение"), s => s with { DuckUnderDialogue = on });

	/// <summary>The localized title of one panel option, as its row shows it.</summary>
	public static string EssentialOptionTitle(EssentialOption option, EssentialSound settings) => option switch
	{
		EssentialOption.ReduceNoise => L("Уменьшить шум"),
		EssentialOption.ReduceRumble => L("Убрать гул"),
		EssentialOption.RemoveHum when settings.HumFrequency is { } hz => L("Убрать фон сети · {0} Гц", hz),
		EssentialOption.RemoveHum => L("Убрать фон сети"),
		EssentialOption.Deess => L("Смягчить свист"),
		EssentialOption.Dynamics => L("Динамика"),
		EssentialOption.Eq => L("Эквалайзер"),
		EssentialOption.Enhance => L("Улучшить речь"),
		EssentialOption.Reverb => L("Реверберация"),
		_ => L("Панорама")
	};
}
