using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Linq;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Effects;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;
using WaveStudio.Core.Settings;
using WaveStudio.Core.Spectral;

namespace WaveStudio.Core.Studio;

/// <summary>
/// The document controller behind the window: session, selection, transport, service and
/// history state, periodic housekeeping, and every document command the view invokes.
///
/// Long work runs off the UI thread and reports through <see cref="IUiDispatcher"/>.
/// </summary>
public sealed partial class StudioController : ObservableObject, IDisposable
{
    public void Dispose()
    {
        autosaveTimer?.Dispose();
        countdown?.Cancel();
        matchCancellation?.Cancel();
        analysisCancellation?.Cancel();
        Transport.PropertyChanged -= TransportChanged;
        Transport.Dispose();
        recoverySlot?.Dispose();
    }

    public Session Session
    {
        get => session;
        set
        {
            // Anything handing a ready session to the editor — tests included — gets the same lane normalisation that
            // loading gives: a clip carries its lane, and a pre-lane lane gets an id.
            session = value.NeedsLaneNormalization ? value.NormalizeLanes() : value;
            OnPropertyChanged(nameof(Session));
            // The selected lane follows the selected clip, so lane-scoped commands act where the
            // clip lives.
            if (SelectedTrack?.LaneId is { } laneId && laneId != selectedLaneId)
                SelectedLaneId = laneId;
            RaiseDerived();
            // A replaced session may hold tracks that have no spectrogram yet.
            if (spectralView) EnsureSpectrograms();
        }
    }

    public Guid? SelectedId
    {
        get => selectedId;
        set
        {
            if (!Set(ref selectedId, value)) return;
            if (SelectedTrack?.LaneId is { } laneId && laneId != selectedLaneId)
                SelectedLaneId = laneId;
            RaiseDerived();
        }
    }

    /// <summary>The lane to drop the next paste, Insert Silence and Add Audio into — and the lane the editor shows
    /// alone, free of the overlap the other layers draw behind it.</summary>
    public Guid? SelectedLaneId
    {
        get => selectedLaneId;
        set { if (Set(ref selectedLaneId, value)) RaiseDerived(); }
    }

    public ClosedRange? Selection
    {
        get => selection;
        set
        {
            if (!Set(ref selection, value)) return;
            if (value is null)
            {
                // Clearing the time range clears the band too, and the mask when it has regions,
                // so no spectral target outlives its range.
                FreqSelection = null;  // the frequency band belongs to the range it spectrally completes
                if (!spectralMask.Regions.IsEmpty)
                    SpectralMask = new SpectralMask();  // and both belong to one document
            }
            RaiseDerived();
        }
    }

    /// <summary>Frequency-only selection band — spectral editing target.</summary>
    public ClosedRange? FreqSelection
    {
        get => freqSelection;
        set { if (Set(ref freqSelection, value)) RaiseDerived(); }
    }

    public double Cursor
    {
        get => cursor;
        set { if (Set(ref cursor, value)) { OnPropertyChanged(nameof(Playhead)); OnPropertyChanged(nameof(TimeReadout)); } }
    }

    public double Zoom
    {
        get => zoom;
        set { if (Set(ref zoom, value)) RaiseDerived(); }
    }

    public bool Loop
    {
        get => loop;
        set => Set(ref loop, value);
    }

    /// <summary>True while a document command or a service task runs; commands must not re-enter.</summary>
    public bool Busy
    {
        get => busy;
        private set { if (Set(ref busy, value)) RaiseDerived(); }
    }

    /// <summary>One calm status line: the last completed action, warning or progress message.</summary>
    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }

    /// <summary>The last attributable failure, or null.</summary>
    public string? Error
    {
        get => error;
        set => Set(ref error, value);
    }

    /// <summary>The open project's file, or null while the session is untitled.</summary>
    public string? ProjectPath
    {
        get => projectPath;
        private set { if (Set(ref projectPath, value)) RaiseDerived(); }
    }

    /// <summary>True while the session differs from the saved project.</summary>
    public bool Dirty
    {
        get => dirty;
        private set { if (Set(ref dirty, value)) RaiseDerived(); }
    }

    /// <summary>Edit steps that Undo would reverse, oldest first — the Edit menu's history list.</summary>
    public ImmutableArray<string> UndoNames
    {
        get => undoNames;
        private set { undoNames = value; OnPropertyChanged(nameof(UndoNames)); RaiseDerived(); }
    }

    /// <summary>Edit steps Redo would reapply, most recently undone last.</summary>
    public ImmutableArray<string> RedoNames
    {
        get => redoNames;
        private set { redoNames = value; OnPropertyChanged(nameof(RedoNames)); RaiseDerived(); }
    }

    /// <summary>Last copied clip (raw buffer), or null while the clipboard is empty.</summary>
    public AudioData? Clipboard
    {
        get => clipboard;
        private set { if (Set(ref clipboard, value)) RaiseDerived(); }
    }

    /// <summary>Gain dB value in the toolbar.</summary>
    public double GainAmount
    {
        get => gainAmount;
        set => Set(ref gainAmount, value);
    }

    /// <summary>Chosen effect preset — one selection shared by the toolbar and its overflow panel.</summary>
    public EffectPreset ChosenEffect
    {
        get => chosenEffect;
        set => Set(ref chosenEffect, value);
    }

    public EditorMode EditorMode { get => editorMode; private set { if (Set(ref editorMode, value)) RaiseDerived(); } }
    public TimelineTool TimelineTool { get => timelineTool; set { if (Set(ref timelineTool, value)) RaiseDerived(); } }
    public bool Snapping { get => snapping; set => Set(ref snapping, value); }
    public bool ShowBrowser { get => showBrowser; set => Set(ref showBrowser, value); }
    public bool ShowInspector { get => showInspector; set => Set(ref showInspector, value); }
    public int InspectorTab { get => inspectorTab; set => Set(ref inspectorTab, value); }
    public bool ShowAnalysis { get => showAnalysis; set { if (Set(ref showAnalysis, value)) RaiseDerived(); } }

    /// <summary>Whether the timeline draws the spectrogram branch instead of amplitude.</summary>
    public bool SpectralView
    {
        get => spectralView;
        set { if (!Set(ref spectralView, value)) return; RaiseDerived(); if (value) EnsureSpectrograms(); }
    }

    /// <summary>Per-track spectrogram entries. Do not mutate in place; replace atomically.</summary>
    public ImmutableDictionary<Guid, SpectrogramEntry> Spectrograms { get => spectrograms; private set { spectrograms = value; OnPropertyChanged(nameof(Spectrograms)); } }

    /// <summary>How the spectrogram is drawn.</summary>
    public SpectralDisplay SpectralDisplay
    {
        // A non-finite range from the settings file would poison every spectrogram lookup, so it falls back to the
        // default range and is held within 40–120 dB.
        get => spectralDisplay;
        set
        {
            // A non-finite value becomes 66 before clamping; for example 200 is stored as 120 and
            // 10 as 40.
            var clamped = value with { DynamicRange = Math.Clamp(double.IsFinite(value.DynamicRange) ? value.DynamicRange : 66, SpectralDisplay.MinRange, SpectralDisplay.MaxRange) };
            // Set returns false when the clamped value equals the stored one, so spectrograms are
            // not rebuilt.
            if (!Set(ref spectralDisplay, clamped)) return;
            if (spectralView) EnsureSpectrograms();
        }
    }

    /// <summary>Which spectral editing tool is armed in the spectrogram.</summary>
    public SpectralTool SpectralTool
    {
        get => spectralTool;
        set { if (Set(ref spectralTool, value)) RaiseDerived(); }
    }

    /// <summary>Soft-edge softness for the spectral regions, in Hz.</summary>
    public double SpectralBrushSize { get => spectralBrushSize; set => Set(ref spectralBrushSize, value); }

    public double SpectralAttenuation { get => spectralAttenuation; set { if (Set(ref spectralAttenuation, value)) RaiseDerived(); } }

    public SpectralMask SpectralMask
    {
        get => spectralMask;
        set { spectralMask = value; OnPropertyChanged(nameof(SpectralMask)); RaiseDerived(); }
    }

    /// <summary>Track whose spectrogram mask was captured from — replaying it elsewhere is rejected.</summary>
    public Guid? SpectralMaskTrackId
    {
        get => spectralMaskTrackId;
        set { if (Set(ref spectralMaskTrackId, value)) RaiseDerived(); }
    }

    /// <summary>The captured noise profile (empty until captured).</summary>
    public NoiseProfile NoiseProfile { get => noiseProfile; private set { if (Set(ref noiseProfile, value)) RaiseDerived(); } }

    public double NoiseStrength { get => noiseStrength; set => Set(ref noiseStrength, value); }
    public bool ShowTimePitch { get => showTimePitch; set => Set(ref showTimePitch, value); }

    /// <summary>Time-stretch rate for the dialog — output is input/rate, so >1 is faster/shorter.</summary>
    public double TimeRate { get => timeRate; set { if (Set(ref timeRate, value)) OnPropertyChanged(nameof(CanApplyTimePitch)); } }

    /// <summary>Pitch shift for the dialog, in semitones.</summary>
    public double TimeSemitones { get => timeSemitones; set { if (Set(ref timeSemitones, value)) OnPropertyChanged(nameof(CanApplyTimePitch)); } }

    public TimeFormat TimeFormat
    {
        get => settings.TimeFormatValue;
        set { if (value != settings.TimeFormatValue) UpdateSettings(s => s with { TimeFormat = TimeFormatInfo.RawName(value) }); }
    }
    public double AmplitudeZoom { get => amplitudeZoom; set { if (Set(ref amplitudeZoom, value)) RaiseDerived(); } }
    public bool Metronome { get => metronome; private set => Set(ref metronome, value); }
    public ZoomFocus ZoomFocus { get => zoomFocus; private set => Set(ref zoomFocus, value); }
    public bool ShowEnvelopes { get => showEnvelopes; set => Set(ref showEnvelopes, value); }
    public bool ShowAutoDuck { get => showAutoDuck; set => Set(ref showAutoDuck, value); }
    public ImmutableArray<EffectFavorite> Favorites { get => favorites; private set { favorites = value; OnPropertyChanged(nameof(Favorites)); RaiseDerived(); } }

    /// <summary>Which effects-rack sheet is open, or null. Host-owned so the measurement classes can switch sheets.</summary>
    public EffectsSheet? EffectsSheet
    {
        get => effectsSheet;
        set
        {
            if (!Set(ref effectsSheet, value)) return;
            // The batch host is created fresh whenever its sheet opens.
            if (value == Studio.EffectsSheet.Batch) Batch = new BatchProcessing(interaction, dispatcher, ExportFormat, ExportDither);
        }
    }
    /// <summary>An in-progress clip-edge trim drag, or null.</summary>
    public TrimDrag? TrimDrag { get => trimDrag; private set => Set(ref trimDrag, value); }
    /// <summary>A lane-header reorder in progress — the dragged lane and its start slot — or null.</summary>
    public (Guid Lane, int From)? LaneDragOrigin { get => laneDragOrigin; private set => Set(ref laneDragOrigin, value); }

    /// <summary>The preferences in force; replaced as one, never edited once shown.</summary>
    public StudioSettings Settings { get => settings; private set { settings = value; OnPropertyChanged(nameof(Settings)); RaiseDerived(); } }

    /// <summary>Paths of the documents opened most recently, newest first.</summary>
    public ImmutableArray<string> RecentDocuments { get => recentDocuments; private set { recentDocuments = value; OnPropertyChanged(nameof(RecentDocuments)); } }

    public bool Locked => busy || Transport.Recording;  // while a command runs or input is captured, requests are rejected
    public bool RecordArmed => recordArmed;

    public int? SelectedIndex => session.TrackIndex(selectedId);
    public Track? SelectedTrack => session.TrackWithId(selectedId);
    public Lane? SelectedLane => session.LaneIndex(selectedLaneId) is { } index ? session.Lanes[index] : null;

    public string Title => projectPath is null ? Loc.L("Новый проект") : Path.GetFileNameWithoutExtension(projectPath);
    public string WindowSubtitle => Title + (dirty ? "  •" : "");

    /// <summary>The larger of ten seconds and one second past the material, always covering the recorded take.</summary>
    public double TimelineDuration => Math.Max(Math.Max(10, session.Duration + 1), Transport.Recording ? Transport.Position + 5 : 0);

    /// <summary>The session's size in megabytes.</summary>
    public string ProjectMegabytes => Loc.L("{0} МБ", session.Bytes / 1024 / 1024);

    /// <summary>Re-query all toolbar and timeline state bound from this controller.</summary>
    private void RaiseDerived()
    {
        foreach (string name in derived) OnPropertyChanged(name);
        RefreshAnalysis();  // analysis of the selection / audible state rides along with the toolbar
    }

    private void TransportChanged(object? sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            case nameof(IAudioTransport.Playing) or nameof(IAudioTransport.Recording):
                RaiseDerived();  // toolbar (player checked states, title bar) and analysis
                break;
            case nameof(IAudioTransport.Position):
                OnPropertyChanged(nameof(Playhead));
                OnPropertyChanged(nameof(TimeReadout));
                if (Transport.Recording) OnPropertyChanged(nameof(TimelineDuration));
                break;
        }
    }

    /// <summary>One readable line for an exception — unwrapping aggregates that hold no own message.</summary>
    private static string Describe(Exception e) =>
        e is AggregateException { InnerException: { } inner } ? Describe(inner) : e.Message;

    /// <summary>Run an editing command or service task off the UI thread; the caller's own state change is already applied.</summary>
    private Task Launch(Func<Task> flow)
    {
        pendingWork++;
        return LaunchCore(flow);
    }

    /// <summary>Ride a follow-up onto the UI thread without leaving a gap where quiescence could read "done" early.</summary>
    private void Defer(Action action)
    {
        // The counter rises before the post, not inside it, so no window exists where nothing is
        // pending and the work has not yet begun.
        pendingWork++;  // taken here so no await inside the action lands on unowned ground
        dispatcher.Post(() =>
        {
            try { action(); }
            finally { pendingWork--; }
        });
    }

    /// <summary>Run <paramref name="work"/> off the UI thread.</summary>
    private Task<T> Background<T>(Func<T> work) => dispatcher.Background(work);

    /// <summary>Push a restore point of the current session — call before applying a new state.</summary>
    public void Checkpoint(string name)
    {
        // The entry stores the session as it was before the edit, so the caller must push before
        // replacing Session.
        undoStack.Add((session, name));
        // At most twelve undo steps; the thirteenth push drops the oldest before the memory check
        // runs.
        if (undoStack.Count > 12) undoStack.RemoveAt(0);
        while (undoStack.Count > 1 && undoStack.Sum(e => e.Before.Bytes) > 536870912L) undoStack.RemoveAt(0);   // keep the newest step unconditionally
        // A fresh edit forks history: anything undone before it can no longer be redone.
        redoStack.Clear();
        SyncHistory();
        Dirty = true;
        // editCounter marks a new document state for autosave; Undo and Redo bump it too, so
        // reverting to an already-saved state still counts as a change.
        editCounter++;
    }

    private void SyncHistory()
    {
        UndoNames = [.. undoStack.Select(e => e.Name)];
        RedoNames = [.. redoStack.Select(e => e.Name)];
    }

    private void ClearHistory()
    {
        undoStack.Clear();
        redoStack.Clear();
        SyncHistory();
    }

    /// <summary>Roll back the last edit.</summary>
    public void Undo()
    {
        if (Locked || undoStack.Count == 0) return;
        (Session before, string name) = undoStack[^1];
        undoStack.RemoveAt(undoStack.Count - 1);
        // Playback stops before the session is swapped, so the transport never plays a state that
        // is being replaced.
        Stop();
        // The live session, not the restored one, goes onto the redo stack, so Redo returns
        // exactly here.
        redoStack.Add((Session, name));
        Session = before;
        SyncHistory();
        ValidateSelection();
        Dirty = true;
        Status = Loc.L("Отменено: {0}", name);
        editCounter++;
    }

    /// <summary>Reapply the last undone edit.</summary>
    public void Redo()
    {
        if (Locked || redoStack.Count == 0) return;
        (Session after, string name) = redoStack[^1];
        redoStack.RemoveAt(redoStack.Count - 1);
        Stop();
        undoStack.Add((Session, name));
        Session = after;
        SyncHistory();
        ValidateSelection();
        Dirty = true;
        Status = Loc.L("Повторено: {0}", name);
        editCounter++;
    }

    /// <summary>Undo every edit — the document returns to the state it was opened or saved in.</summary>
    public void UndoAll()
    {
        // The count is captured once because each Undo shrinks undoNames; a locked Undo simply
        // returns and the loop ends without progress.
        for (int remaining = undoNames.Length; remaining > 0; remaining--)
            Undo();
    }

    /// <summary>Undo steps until the edit at <paramref name="index"/> (oldest first, as <see cref="UndoNames"/> lists them)
    /// is the first one to remain applied.</summary>
    public void UndoTo(int index)
    {
        // Example: with five steps listed and index 2, two undos run, leaving entries 0–2 applied.
        // A negative or too-large index gives an empty or oversized loop that Undo ends by
        // returning early.
        for (int remaining = undoNames.Length - 1 - index; remaining > 0; remaining--)
            Undo();
    }

    /// <summary>Reapply the next <paramref name="count"/> undone edits, oldest first.</summary>
    public void RedoSteps(int count)
    {
        for (int reapplied = 0; reapplied < count; reapplied++)
            Redo();
    }

    /// <summary>Restore selection and cursor consistency after a history or project edit — also in the headless core view.</summary>
    public void ValidateSelection()
    {
        if (session.LaneIndex(selectedLaneId) is null) SelectedLaneId = null;
        // A lost selection falls back to the clip under the cursor in the selected lane, else to
        // the first track.
        if (session.TrackIndex(selectedId) is null) SelectedId = selectedLaneId is { } laneId ? session.Clip(laneId, cursor)?.Id : session.Tracks.FirstOrDefault()?.Id;
        if (selectedId is null && selectedLaneId is null) SelectedLaneId = session.Lanes.FirstOrDefault()?.Id;
        // The cursor is clamped because undo can shorten the session below its old position.
        Cursor = Math.Min(cursor, session.Duration);
        // Any range may now point past the material or into removed clips, so it is dropped; this
        // also clears the frequency band and mask.
        Selection = null;
        // A removed clip takes its spectrogram with it: entries are kept only while the track they were computed for
        // still exists.
        var alive = session.Tracks.Select(t => t.Id).ToHashSet();
        if (spectrograms.Keys.Any(id => !alive.Contains(id)))
            Spectrograms = spectrograms.Where(p => alive.Contains(p.Key)).ToImmutableDictionary();
    }

    /// <summary>One generation of the crash-recovery copy; null while none is armed.</summary>
    private RecoveryCopy? recoverySlot;

    /// <summary>Snapshot in memory, write on the worker thread: an edit cannot land between snapshot and write, and the
    /// foreground never waits on the disk.</summary>
    public void Autosave()
    {
        // autosavedCounter equal to editCounter means this exact state is already on disk;
        // autosaveInFlight keeps a second write from overlapping the first.
        if (!settings.Autosave || !dirty || Locked || Transport.Recording || session.Tracks.IsEmpty || editCounter == autosavedCounter || autosaveInFlight)
            return;
        // With no usable recovery folder, Create yields null and nothing runs, so no autosave is
        // falsely reported.
        if ((recoverySlot ??= RecoveryCopy.Create(Paths.RecoveryDirectory)) is not { } slot) return;   // no recovery location exists: nothing false is announced
        autosaveInFlight = true;
        // Session objects are replaced, not edited, so this reference is a stable snapshot for the
        // worker even if the user keeps editing.
        var snapshot = session;
        int counter = editCounter;
        string? original = projectPath;
        Guid generation = recoveryGeneration;
        // Launch raises pendingWork, so quiescence waits for the write to finish.
        Launch(() => dispatcher.Background(() =>
        {
            try
            {
                if (slot.Claim())
                {
                    slot.Write(snapshot, original);
                    // Only a write whose generation is still current may mark the counter as
                    // saved; after ClearRecovery a late write must not make Autosave skip the next
                    // real edit.
                    if (generation == recoveryGeneration) autosavedCounter = counter;  // a document command since then supersedes it
                }
            }
            catch (RecoverySlotTaken) { recoverySlot = null; }
            catch (IOException) { }                                  // the next tick retries with a later snapshot
            catch (UnauthorizedAccessException) { }
            catch (StudioException) { }                              // a project can be too large for the recovery record: the next copy retries
            finally { autosaveInFlight = false; }
        }));
    }

    /// <summary>Turn the pending modification into crash protection now rather than on the autosave timer.</summary>
    public bool SaveRecoveryNow()
    {
        // Unlike Autosave, this writes on the calling thread and ignores the Autosave setting and
        // the Busy lock.
        if (!dirty || session.Tracks.IsEmpty || Transport.Recording) return false;
        if ((recoverySlot ??= RecoveryCopy.Create(Paths.RecoveryDirectory)) is not { } slot) return false;
        try
        {
            slot.Write(session, projectPath);
            autosavedCounter = editCounter;
            return true;
        }
        catch (StudioException) { return false; }   // too large to store: treating this as saved would lose the document at quit
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Forget the recovery copy once the session is safely written and clean again. Bumping the generation
    /// supersedes any write already in flight.</summary>
    public void ClearRecovery()
    {
        // A new generation makes any write already in flight unable to claim it saved the current
        // state.
        recoveryGeneration = Guid.NewGuid();
        recoverySlot?.Delete();
        // Marking the current state as saved keeps Autosave from writing a recovery copy straight
        // back after it was cleared.
        autosavedCounter = editCounter;
    }

    /// <summary>Whether any folder holds a copy left behind by a previous run.</summary>
    public bool HasRecovery => RecoveryCopy.AnyOrphans(RecoveryFolders);

    /// <summary>Every place a recovery copy can be met.</summary>
    private string[] RecoveryFolders => [Paths.RecoveryDirectory, Paths.Directory];

    /// <summary>Claim every copy a crashed session left behind and offer to restore each.</summary>
    public async Task<bool> OfferRecovery()
    {
        var copies = RecoveryCopy.ClaimOrphans(RecoveryFolders);
        try
        {
            foreach (var copy in copies)
            {
                string when = copy.Date is { } date ? Loc.L("Wave Studio не был закрыт штатно. Копия от {0}. Восстановить её?", date.ToLocalTime().ToString("dd.MM.yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture)) : Loc.L("Wave Studio не был закрыт штатно. Восстановить её?");
                int choice = await interaction.Ask(Loc.L("Найдена автосохранённая копия проекта"), when,
                    [Loc.L("Восстановить"), Loc.L("Удалить копию")]);
                // Choice 0 restores, 1 deletes the copy and moves on to the next; any other answer
                // stops offering.
                if (choice == 1) { copy.Delete(); continue; }
                if (choice != 0) return false;
                try
                {
                    var restored = ProjectIO.Load(copy.Project);
                    string? original = copy.OriginalPath;
                    Session = restored;
                    if (original is not null) ProjectPath = original;
                    // SelectedId is cleared before being set so the setter fires even when the
                    // first track keeps the old id.
                    SelectedId = null;
                    SelectedLaneId = null;
                    SelectedId = restored.Tracks.FirstOrDefault()?.Id;
                    ValidateSelection();
                    Dirty = true;
                    ClearHistory();
                    Status = Loc.L("Проект восстановлен из автосохранения");
                    // The old session's recovery copy no longer matches anything open, so it is
                    // deleted before the restored copy takes its slot.
                    recoverySlot?.Delete();                                 // the previously armed session was just cleared
                    recoverySlot?.Dispose();
                    recoverySlot = copy.MoveTo(Paths.RecoveryDirectory);    // the restored document keeps a live copy of its own
                    return true;
                }
                catch (Exception e)
                {
                    Error = Loc.L("Не удалось восстановить копию: {0}", Describe(e));
                    copy.Delete();
                    return false;
                }
            }
            return false;
        }
        finally
        {
            // Whatever was not restored goes back on disk untouched — including a later copy still to be offered.
            foreach (var copy in copies)
                if (copy != recoverySlot) copy.Dispose();
        }
    }

    // --- Recent documents ---

    /// <summary>Read the recent-document list; a missing or unreadable file reads as empty.</summary>
    private ImmutableArray<string> LoadRecent()
    {
        try
        {
            if (!File.Exists(Paths.Recent) || JsonNode.Parse(File.ReadAllText(Paths.Recent)) is not JsonArray array)
                return [];
            return [.. array.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : null).OfType<string>().Take(RecentLimit)];
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    private void NoteRecent(string path)
    {
        string full = Path.GetFullPath(path);
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // The new path goes first and any earlier entry of it is dropped (case-insensitively on
        // Windows), keeping at most ten entries.
        List<string> list = [full, .. LoadRecent().Where(p => !comparer.Equals(p, full)).Take(9)];
        SaveRecent([.. list]);
    }

    private void SaveRecent(ImmutableArray<string> list)
    {
        // The in-memory list updates even when the disk write fails.
        RecentDocuments = list;
        try
        {
            Directory.CreateDirectory(Paths.Directory);
            File.WriteAllText(Paths.Recent, new JsonArray([.. list.Select(p => (JsonNode?)JsonValue.Create(p))]).ToJsonString());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void ClearRecentDocuments() => SaveRecent([]);

    public Task OpenRecent(string path)
    {
        if (Locked) return Task.CompletedTask;
        if (!File.Exists(path))
        {
            // The missing path is removed by exact string match from the list on disk before
            // reporting the error.
            SaveRecent(LoadRecent().Remove(path));
            Error = Loc.L("Файл «{0}» не найден.", Path.GetFileName(path));
            return Task.CompletedTask;
        }
        return Open([path]);
    }
}
