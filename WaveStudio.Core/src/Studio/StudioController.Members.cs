using System.Collections.Immutable;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Export;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;
using WaveStudio.Core.Spectral;

namespace WaveStudio.Core.Studio;

/// <summary>
/// The controller's members that the other parts call: the launch and commit plumbing, the
/// playhead, the spectral painting gesture, loudness matching and the view resets.
/// </summary>
public sealed partial class StudioController
{
    /// <summary>Whether a launched flow already owns the current busy state.</summary>
    private bool busyOwned;

    /// <summary>The points of the brush stroke or lasso being drawn, or null between gestures.</summary>
    private List<SpectralPoint>? paintPoints;

    /// <summary>The mask as it was before the shape being drawn.</summary>
    private SpectralMask paintBase = new();

    /// <summary>Where the playhead stands: the transport's position while it runs, else the cursor.</summary>
    public double Playhead => Transport.Playing || Transport.Recording ? Transport.Position : cursor;

    /// <summary>The playhead in the chosen time format.</summary>
    public string TimeReadout => TimeFormatter.Format(Playhead, TimeFormat, session.Grid);

    /// <summary>A painted mask that belongs to the selected clip.</summary>
    public bool SpectralMaskActive => !spectralMask.IsEmpty && spectralMaskTrackId is { } id && id == selectedId;

    /// <summary>Something to repair spectrally: a painted mask, or a time range with a frequency band.</summary>
    public bool HasSpectralSelection => SpectralMaskActive || selection is not null && freqSelection is not null;

    /// <summary>
    /// The selection is the one the last scan of the selected clip used or one of its findings
    /// made, so a new scan goes over the scanned range again rather than over a finding's span.
    /// </summary>
    public bool RescansPreviousRange => Diagnostics.ScannedRange is not null && Diagnostics.TrackId is { } id
        && id == selectedId && selection is not null && selection == Diagnostics.FindingSelection;

    /// <summary>
    /// Awaits a launched flow: a failure becomes the error line and a cancellation passes
    /// quietly. The first flow launched while the controller is busy is the command that made it
    /// busy, and its end clears the state; work launched on the way does not own it.
    /// </summary>
    private async Task LaunchCore(Func<Task> flow)
    {
        bool owner = busy && !busyOwned;
        if (owner) busyOwned = true;
        try { await flow(); }
        catch (OperationCanceledException) { }
        catch (Exception e) { Error = Describe(e); }
        finally
        {
            if (owner)
            {
                busyOwned = false;
                Busy = false;
            }
            pendingWork--;
        }
    }

    /// <summary>
    /// Commits an edit of the selected clip's audio as one undo step. <paramref name="range"/> is
    /// where the changed frames lie in the result: when the edit changes the length, the
    /// automation after it moves with the audio.
    /// </summary>
    private void Apply(Func<AudioData, AudioData> change, FrameRange range, string name)
    {
        if (SelectedTrack is not { } track) return;
        var audio = change(track.Audio);
        int grown = audio.Count - track.Audio.Count;
        Checkpoint(name);
        Session = session.UpdateTrack(track.Id, t => grown == 0
            ? t.ReplaceAudio(audio)
            : t.ReplaceAudio(audio).RebaseAutomation(new FrameRange(range.Lower, Math.Max(range.Lower, range.Upper - grown)), range.Count));
        // A change of length moves the material under the selection.
        if (grown != 0) Selection = null;
        Cursor = Math.Min(cursor, session.Duration);
        Status = name;
    }

    /// <summary>
    /// Runs a DSP pass over a clip off the UI thread and commits it as one undo step, unless the
    /// clip was edited or removed meanwhile; <paramref name="clearMask"/> lets the painted mask
    /// and the selection go with the commit.
    /// </summary>
    private async Task RunDspAsync(string title, Track track, Func<AudioData, AudioData> process, bool clearMask)
    {
        var audio = await Background(() => process(track.Audio));
        if (session.TrackWithId(track.Id) is not { } current || current.Revision != track.Revision) return;
        Checkpoint(title);
        Session = session.UpdateTrack(track.Id, t => t.ReplaceAudio(audio));
        if (clearMask)
        {
            SpectralMask = new SpectralMask();
            Selection = null;
        }
        Status = title;
    }

    /// <summary>Brings the spectrogram of a clip just rewritten up to date.</summary>
    private Task RecolorLiveSpectrogram(Track track)
    {
        if (session.TrackWithId(track.Id) is { } current) EnsureSpectrogram(current);
        return Task.CompletedTask;
    }

    /// <summary>Tells the view that a clip's spectrogram job ended, stored or not.</summary>
    private void NotifySpectrogram(Guid id) => OnPropertyChanged(nameof(Spectrograms));

    /// <summary>Stores changed clips that still exist as one undo step; null when none does, and nothing is stored.</summary>
    private Session? TryUpdateSession(IReadOnlyList<Track> tracks, string name)
    {
        var alive = tracks.Where(t => session.TrackWithId(t.Id) is not null).ToList();
        if (alive.Count == 0) return null;
        Checkpoint(name);
        Session = alive.Aggregate(session, (next, track) => next.UpdateTrack(track.Id, _ => track));
        return session;
    }

    /// <summary>
    /// One step of a brush or lasso gesture on the spectrogram: the shape grows by the point and
    /// stands in the mask at once, adding to it or, with <paramref name="erase"/>, erasing from
    /// it. A mask belongs to one clip, so painting on another one starts a new mask. The time
    /// selection follows the painted extent.
    /// </summary>
    private void PaintSpectral(Guid trackId, double time, double frequency, bool first, bool erase,
        double secondsPerPixel, double positionPerPixel)
    {
        if (session.TrackWithId(trackId) is not { } track) return;
        if (first)
        {
            if (spectralMaskTrackId != trackId) SpectralMask = new SpectralMask();
            SpectralMaskTrackId = trackId;
            paintBase = spectralMask;
            paintPoints = paintBase.Regions.Length < SpectralMask.MaxRegions ? [] : null;
            // A stroke is a target of its own: the rectangle's band does not outlive it.
            FreqSelection = null;
        }
        if (paintPoints is null || paintPoints.Count >= SpectralMask.MaxPoints) return;
        paintPoints.Add(new SpectralPoint(Math.Clamp(time, 0, track.Audio.Duration), frequency));
        var scale = spectralDisplay.Scale;
        // The brush size is a diameter in pixels; the pointer's scales turn its radius into
        // seconds and scale positions.
        double radius = spectralBrushSize / 2;
        SpectralShape shape = spectralTool == SpectralTool.Brush
            ? new SpectralShape.Stroke([.. paintPoints], radius * secondsPerPixel, radius * positionPerPixel, scale)
            : new SpectralShape.Polygon([.. paintPoints], scale);
        SpectralMask = new SpectralMask(paintBase.Regions.Add(new SpectralRegion(shape, erase)));
        if (spectralMask.Extent is { } extent)
            Selection = new ClosedRange(track.Start + Math.Max(0, extent.Time.Item1),
                track.Start + Math.Min(track.Audio.Duration, extent.Time.Item2));
    }

    /// <summary>Ends the brush or lasso gesture; a lasso of fewer than three points encloses nothing and is dropped.</summary>
    private void FinishSpectralShape()
    {
        if (paintPoints is null) return;
        if (spectralTool == SpectralTool.Lasso && paintPoints.Count < 3) SpectralMask = paintBase;
        paintPoints = null;
    }

    /// <summary>Starts the opened document afresh: no history, the first clip selected, the cursor and zoom at the start.</summary>
    private void ResetHistoryAndView()
    {
        ClearHistory();
        SelectedId = null;
        SelectedLaneId = null;
        ValidateSelection();
        Cursor = 0;
        Zoom = 1;
    }

    /// <summary>The per-clip views of the previous document go: its spectrograms and its spectral mask.</summary>
    private void ResetTracksView()
    {
        Spectrograms = ImmutableDictionary<Guid, SpectrogramEntry>.Empty;
        SpectralMask = new SpectralMask();
        SpectralMaskTrackId = null;
        if (spectralView) EnsureSpectrograms();
    }

    /// <summary>A playback failure shown for the previous document does not carry over.</summary>
    private void ClearPlaybackError() => Error = null;

    /// <summary>The files an import could not add, as one line; null when none was skipped.</summary>
    private static string? FormatSkipped(IReadOnlyList<string> skipped)
        => skipped.Count == 0 ? null : Loc.L("Не добавлено: {0}", string.Join("; ", skipped));

    /// <summary>Shows a message the user must not miss on the error line; null shows nothing.</summary>
    private void Important(string? message)
    {
        if (message is not null) Error = message;
    }

    /// <summary>
    /// Applies the measured loudness matching to every clip with a current reading. Without
    /// processing only the clip gains change, to the gain each row suggests; with it each clip is
    /// rendered through its chain and normalized off the UI thread, and a clip edited meanwhile is
    /// skipped. The sheet closes once the change is stored.
    /// </summary>
    private Task MatchLoudness(ImmutableDictionary<Guid, LoudnessMatch.Entry> entries, LoudnessTarget target, bool processAudio)
    {
        if (Locked) return Task.CompletedTask;
        var tracks = session.Tracks.Where(t => entries.TryGetValue(t.Id, out var entry) && LoudnessMatch.IsCurrent(entry, t)).ToList();
        if (tracks.Count == 0) return Task.CompletedTask;
        Stop();
        if (!processAudio)
        {
            var next = session;
            foreach (var track in tracks)
                if (LoudnessMatch.FaderGain(entries[track.Id].Measurement, target, session.LaneFor(track)?.GainDB ?? 0) is { } gain)
                    next = next.UpdateTrack(track.Id, t => t with { GainDB = gain });
            Checkpoint(Loc.L("Сопоставление громкости"));
            Session = next;
            ShowMatchLoudness = false;
            Status = Loc.L("Громкость выровнена ({0}): дорожек {1}", LoudnessTargetInfo.Title(target), tracks.Count);
            return Task.CompletedTask;
        }
        var jobs = tracks.Select(t => (Track: t, Lufs: entries[t.Id].Measurement.Lufs)).ToList();
        Busy = true;
        Status = Loc.L("Обработка громкости…");
        return Launch(async () =>
        {
            var results = await Background(() => jobs.Select(job => (job.Track, Output: LoudnessMatch.Process(job.Track, target, job.Lufs))).ToList());
            Checkpoint(Loc.L("Сопоставление громкости"));
            var next = session;
            foreach (var (track, output) in results)
            {
                // The reading describes the clip only while its audio, rack and bypass are those
                // it was queued with.
                if (next.TrackWithId(track.Id) is { } current && current.Revision == track.Revision
                    && current.Rack.SequenceEqual(track.Rack) && current.RackBypassed == track.RackBypassed)
                    next = next.UpdateTrack(track.Id, t => LoudnessMatch.Apply(output, t));
            }
            Session = next;
            ShowMatchLoudness = false;
            Status = Loc.L("Громкость обработана ({0}): дорожек {1}", LoudnessTargetInfo.Title(target), results.Count);
        });
    }

    // --- The members the window calls ---

    /// <summary>The first work of a started window: the device lists are read, the copy a crash left behind is
    /// offered; unless it is restored, the files given to the program open, or the demo with <paramref name="demo"/>.</summary>
    public async Task Startup(IReadOnlyList<string> paths, bool demo)
    {
        ReloadDevices();
        if (HasRecovery && await OfferRecovery()) return;
        if (paths.Count > 0) await Open(paths);
        else if (demo) await LoadDemo();
    }

    public bool CanLearnNoise => !Locked && HasClip && selection is not null;
    public bool CanExportSelection => !Locked && HasClips && selection is not null;

    /// <summary>The selected clip in the waveform editor, the selected lane elsewhere — what
    /// <see cref="IsolatedExportSession"/> exports.</summary>
    public bool CanExportSelectedTrack => !Locked && (editorMode == EditorMode.Waveform ? HasClip : SelectedLane is not null);

    public bool CanRemoveLane => !Locked && SelectedLane is not null;
    public bool CanSetLaneColor => !Locked && SelectedLane is not null;

    /// <summary>The view keeps the playhead in sight while the transport runs, when the settings ask for it.</summary>
    public bool ShouldFollowPlayhead => settings.FollowPlayhead && (Transport.Playing || Transport.Recording);

    public void SeekToStart() => Seek(0);

    public void ToggleLoop()
    {
        if (Locked) return;
        Loop = !loop;
        OnPropertyChanged(nameof(LoopText));
    }

    /// <summary>The loop note after the project length; empty while playback does not loop.</summary>
    public string LoopText => loop ? Loc.L("  ·  повтор") : "";

    public void ToggleMetronome() => Metronome = !metronome;

    /// <summary>Sets the project's tempo and beats per bar, held to the ranges the beat grid accepts.</summary>
    public void SetTempo(double tempo, int beatsPerBar)
    {
        if (Locked) return;
        var grid = new BeatGrid(tempo, beatsPerBar);
        if (grid.Tempo == session.Tempo && grid.BeatsPerBar == session.BeatsPerBar) return;
        Stop();
        Checkpoint(Loc.L("Темп и размер"));
        Session = session with { Tempo = grid.Tempo, BeatsPerBar = grid.BeatsPerBar };
        Status = Loc.L("Темп {0} BPM, {1}/4", Fmt.F(grid.Tempo, 0), grid.BeatsPerBar);
    }

    public void CycleTimeFormat() => TimeFormat = TimeFormat.Next();

    public void ClearSelection() => Selection = null;

    /// <summary>The selection's start and end in the chosen time format; empty without a selection.</summary>
    public string SelectionFormatted => selection is { } range
        ? TimeFormatter.Format(range.Lower, TimeFormat, session.Grid) + " – " + TimeFormatter.Format(range.Upper, TimeFormat, session.Grid)
        : "";

    /// <summary>The selection's length in the chosen time format; empty without a selection.</summary>
    public string SelectedLength => selection is { } range ? TimeFormatter.Duration(range.Length, TimeFormat, session.Grid) : "";

    /// <summary>The spectral band of the selection, in hertz; empty without one.</summary>
    public string FrequencySelection => freqSelection is { } band
        ? Loc.L("{0} – {1} Гц", Fmt.F(band.Lower, 0), Fmt.F(band.Upper, 0))
        : "";

    /// <summary>The project's length in the chosen time format.</summary>
    public string TotalLength => Loc.L("Всего {0}", TimeFormatter.Duration(session.Duration, TimeFormat, session.Grid));

    /// <summary>Where the selected clip starts on the timeline; empty with no clip selected.</summary>
    public string TrackOffsetText => SelectedTrack is { } track
        ? Loc.L("клип с {0}", TimeFormatter.Format(track.Start, TimeFormat, session.Grid))
        : "";

    public void ZoomIn() => Zoom = Math.Min(32, zoom * 2);

    public void ZoomOut() => Zoom = Math.Max(1, zoom / 2);

    /// <summary>Zooms so that the selection, or else the selected clip, fills the view, and pins its start
    /// to the left edge.</summary>
    public void ZoomToSelection()
    {
        var target = selection ?? (SelectedTrack is { } track ? new ClosedRange(track.Start, track.End) : null);
        if (target is not { } range) return;
        Zoom = Math.Clamp(TimelineDuration / Math.Max(range.Length, 1e-3), 1, 32);
        ZoomFocus = new ZoomFocus(range.Lower, 0);
    }

    /// <summary>The whole project in view.</summary>
    public void ZoomToFit()
    {
        Zoom = 1;
        ZoomFocus = new ZoomFocus(0, 0);
    }

    /// <summary>Steps the waveform's vertical zoom through <see cref="NavigationMath.AmplitudeZooms"/>.</summary>
    public void ChangeAmplitudeZoom(bool zoomIn)
    {
        var steps = NavigationMath.AmplitudeZooms;
        AmplitudeZoom = zoomIn
            ? steps.FirstOrDefault(step => step > amplitudeZoom, steps[^1])
            : steps.LastOrDefault(step => step < amplitudeZoom, steps[0]);
    }

    /// <summary>A click on the ruler puts the playhead there; playback goes on from it.</summary>
    public void RulerClick(double time) => Seek(Snapped(time));

    /// <summary>Heals the spectral selection from its surroundings, or attenuates it by <see cref="SpectralAttenuation"/>.</summary>
    public Task RepairArea(bool heal)
        => RepairSpectral(heal ? SpectralRepairMode.Heal : SpectralRepairMode.Attenuate(spectralAttenuation));

    public void ClearSpectralMask()
    {
        SpectralMask = new SpectralMask();
        FreqSelection = null;
        SpectralMaskTrackId = null;
    }

    /// <summary>
    /// Exports every marker range to its own file in a chosen folder, with the export sheet's
    /// settings. Files already there are replaced only when the user says so; otherwise the new
    /// ones are numbered beside them.
    /// </summary>
    public async Task ExportMarkerRanges()
    {
        if (!CanExportMarkerRanges) return;
        if (await interaction.PickFolder(Loc.L("Папка для диапазонов маркеров"), Loc.L("Экспортировать")) is not { } directory) return;
        var options = ExportOptions;
        var snapshot = session;
        bool replace = false;
        if (MarkerExport.Existing(snapshot, directory, options) is { Count: > 0 } existing)
        {
            int choice = await interaction.Ask(Loc.L("Заменить существующие файлы?"),
                Loc.L("В папке уже есть файлы с такими именами: {0}.", existing.Count),
                [Loc.L("Заменить"), Loc.L("Сохранить рядом"), Loc.L("Отмена")]);
            if (choice is not (0 or 1)) return;
            replace = choice == 0;
        }
        SaveExportDefaults();
        ShowExport = false;
        Busy = true;
        Status = Loc.L("Экспорт…");
        await Launch(async () =>
        {
            try
            {
                var files = await Background(() => MarkerExport.Export(snapshot, directory, options, replace));
                Status = Loc.L("Экспортировано файлов: {0} в «{1}»", files.Count, Path.GetFileName(Path.TrimEndingDirectorySeparator(directory)));
                // Files are revealed only after a successful export.
                interaction.Reveal(files);
            }
            catch (Exception e)
            {
                Error = Describe(e);
                Status = Loc.L("Ошибка экспорта");
            }
        });
    }

    /// <summary>Writes the markers as a CSV table, in the conventions of the current culture.</summary>
    public async Task ExportMarkerCsv()
    {
        if (!CanExportMarkerCsv) return;
        var path = await interaction.PickFileToSave(Loc.L("Экспорт маркеров"), [new FileFilter("CSV", ["csv"])], Title + ".csv");
        if (path is null) return;
        try
        {
            File.WriteAllText(path, MarkerExport.Csv(session.Markers, System.Globalization.CultureInfo.CurrentCulture));
            Status = Loc.L("Маркеры экспортированы: {0}", session.Markers.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = Describe(e);
        }
    }

    /// <summary>
    /// Mixes the project — or the selected time range — down to a new clip on a new lane, without
    /// the master gain. The mix is rendered off the UI thread; the memory cap is checked against
    /// the session as it stands when the mix is done.
    /// </summary>
    public Task Bounce()
    {
        if (!CanBounce) return Task.CompletedTask;
        if (!session.CanAddLane || !session.CanAddClip)
        {
            Error = Loc.L("Достигнут предел проекта: {0} дорожек и {1} клипов.", Session.MaxLanes, Session.MaxClips);
            return Task.CompletedTask;
        }
        Stop();
        var snapshot = session;
        var range = selection;
        var name = Loc.L("Сведение");
        int color = session.Lanes.Length % Lane.ColorCount;
        Busy = true;
        Status = Loc.L("Сведение…");
        return Launch(async () =>
        {
            var track = await Background(() => Mixdown.Track(snapshot, range, name, color));
            if (session.Bytes + track.Audio.Bytes > Session.MemoryLimit)
                throw new StudioException(Loc.L("Недостаточно памяти проекта для новой дорожки."));
            Checkpoint(Loc.L("Свести в новую дорожку"));
            Session = session.AppendOnNewLane(track, out var id);
            SelectedId = id;
            Status = Loc.L("Сведено в «{0}»: {1}", name, Texts.TimeLabel(track.Audio.Duration));
        });
    }
}
