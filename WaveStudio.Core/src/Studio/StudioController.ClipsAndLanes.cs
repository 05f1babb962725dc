/*
 * Implements the clip, lane and marker commands of the studio controller: clipboard copy, cut and
 * paste, splitting, removing and duplicating clips and lanes, lane and track property edits,
 * snapping, and a generated demo project. Most commands follow one order: return early when Locked
 * or when nothing suitable is selected, check project limits, call Stop, call Checkpoint with a
 * label, then assign a new immutable Session built from the current one. After that they fix up
 * SelectedId and SelectedLaneId and set Status or Error. Later lines read session as the updated
 * project, and RemoveLane and DuplicateLane depend on this when they choose what to select next.
 */
using System.Collections.Immutable;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;

namespace WaveStudio.Core.Studio;

public sealed partial class StudioController : ObservableObject, IDisposable
{
    public void EndTrackDrag()
    {
        // dragOrigin is cleared before the status is built, so a second call returns at once; no
        // checkpoint is taken here.
        if (dragOrigin is not { } origin) return;
        var (trackId, _, origLane, _) = origin;
        dragOrigin = null;
        // The lane name is appended only when the clip ended on a different lane than the one it
        // started on.
        if (session.TrackWithId(trackId) is Track t) Status = Loc.L("Клип сдвинут на {0}", Texts.TimeLabel(t.Start)) + (t.LaneId != origLane ? " · " + session.LaneFor(t)?.Name : "");
    }

    public void Copy(bool cut = false)
    {
        if (Locked || SelectedTrack is not Track track) return;
        if (cut && spectralView && HasSpectralSelection)
        {
            Error = Loc.L("Вырезать можно только фрагмент по времени. Чтобы убрать выделенную область спектра, нажмите Delete.");
            return;
        }
        // The time selection becomes a frame range inside the clip; an empty range copies nothing
        // and leaves Clipboard as it was.
        var range = track.Frames(selection);
        if (range.IsEmpty) return;
        Clipboard = track.Audio.Slice(range.Lower, range.Upper);
        if (cut)
        {
            // A cut that covers every frame removes the whole clip; a partial cut goes through
            // Edit(EditAction.Delete).
            if (range.Count == track.Audio.Count) RemoveClip();
            else Edit(EditAction.Delete);
        }
        else Status = Loc.L("Фрагмент скопирован");
    }

    public void Cut() => Copy(true);

    public void Paste()
    {
        if (Locked || clipboard is not AudioData pasted) return;
        // The memory check runs before Stop, so a refused paste leaves playback running.
        if (session.Bytes + pasted.Bytes > Session.MemoryLimit) { Error = Loc.L("Недостаточно памяти проекта."); return; }
        Stop();
        try
        {
            if (SelectedTrack is Track track)
            {
                // The cursor becomes a frame offset into the clip, (cursor − Start) × SampleRate.
                // A cursor 1.5 s after the clip start lands 1.5 × SampleRate frames in; a cursor
                // before the clip gives 0, and one past its end gives Count, which appends.
                int frame = Math.Max(0, Math.Min(track.Audio.Count, Num.RoundToInt((cursor - track.Start) * AudioData.SampleRate)));
                var data = AudioEdits.Paste(pasted, track.Audio, frame);
                // The length check comes before Checkpoint, so this throw, caught below into
                // Error, leaves no checkpoint behind.
                if (track.Start + data.Duration > AudioMath.MaximumSeconds) throw new StudioException(Loc.L("Длина проекта ограничена 8 минутами."));
                Checkpoint(Loc.L("Вставка"));
                // Automation is rebased at the insertion frame by the pasted frame count.
                Session = session.UpdateTrack(track.Id, t => t.ReplaceAudio(data, false).RebaseAutomation(new FrameRange(frame, frame), pasted.Count));
            }
            else
            {
                // With no clip selected, the paste becomes a new clip on the selected lane if that
                // lane still exists; otherwise null is passed for the lane.
                var next = session.PasteClip(pasted, session.LaneIndex(selectedLaneId) is not null ? selectedLaneId : null, cursor, out var id);
                Checkpoint(Loc.L("Вставка"));
                Session = next;
                SelectedId = id;
            }
            Selection = null;
            Status = Loc.L("Фрагмент вставлен");
        }
        catch (Exception e) { Error = Describe(e); }
    }

    public void Split()
    {
        if (Locked || SelectedTrack is not Track track) return;
        if (!session.CanAddClip) { Error = Loc.L("В проекте может быть до {0} клипов.", Session.MaxClips); return; }
        // The cut point is relative to the clip start. It must be strictly between 0 and Count,
        // because a cursor at either edge would leave one side with no frames.
        int frame = Num.RoundToInt((cursor - track.Start) * AudioData.SampleRate);
        if (frame <= 0 || frame >= track.Audio.Count) { Error = Loc.L("Поставьте курсор внутри клипа."); return; }
        Stop();
        Checkpoint(Loc.L("Разделение"));
        var next = session.SplitClip(track.Id, frame, out var moved);
        // When SplitClip gives no id for the new part, Session is not replaced.
        if (moved is null) return;
        Session = next; SelectedId = moved; Selection = null;
        Status = Loc.L("Клип разделён");
    }

    public void RemoveClip()
    {
        if (Locked || SelectedTrack is not Track track) return;
        Stop();
        Checkpoint(Loc.L("Удаление клипа"));
        var laneId = track.LaneId;
        Session = session with { Tracks = session.Tracks.RemoveAll(t => t.Id == track.Id) };
        SelectedId = null; SelectedLaneId = laneId;
        // SelectedId is cleared again after ValidateSelection, so the former clip's lane stays
        // selected with no clip.
        ValidateSelection(); SelectedId = null;
        Status = Loc.L("Клип удалён");
    }

    public void RemoveLane()
    {
        if (Locked || session.LaneIndex(selectedLaneId) is not int index) return;
        Stop();
        Checkpoint(Loc.L("Удаление дорожки"));
        var name = session.Lanes[index].Name;
        Session = session.RemoveLane(session.Lanes[index].Id);
        SelectedId = null;
        // Selection moves to the lane that now sits at the removed index. With lanes A, B, C,
        // removing B (index 1) selects C; removing C (index 2) finds only two lanes left and
        // selects the last one, B. With no lanes left, null is selected.
        SelectedLaneId = index < session.Lanes.Length ? session.Lanes[index].Id : session.Lanes.LastOrDefault()?.Id;
        // On the newly selected lane, the clip under the cursor becomes selected, if there is one.
        if (selectedLaneId is Guid id) SelectedId = session.Clip(id, cursor)?.Id;
        ValidateSelection();
        Status = Loc.L("Дорожка «{0}» удалена", name);
    }

    public void DuplicateClip()
    {
        if (Locked || SelectedTrack is not Track track) return;
        if (!session.CanAddClip) { Error = Loc.L("В проекте может быть до {0} клипов.", Session.MaxClips); return; }
        if (session.Bytes + track.Bytes > Session.MemoryLimit) { Error = Loc.L("Недостаточно памяти проекта."); return; }
        Stop();
        Checkpoint(Loc.L("Копия клипа"));
        var next = session.DuplicateClip(track.Id, out var copied);
        if (copied is null) return;
        Session = next; SelectedId = copied; Selection = null;
        Status = Loc.L("Клип скопирован");
    }

    public void DuplicateLane()
    {
        if (Locked || SelectedLane is not Lane lane) return;
        var clips = session.Tracks.Where(t => t.LaneId == lane.Id).ToList();
        // Both the lane limit and the clip total after copying every clip on the lane must fit.
        if (!session.CanAddLane || session.Tracks.Length + clips.Count > Session.MaxClips)
        { Error = Loc.L("Достигнут предел проекта: {0} дорожек и {1} клипов.", Session.MaxLanes, Session.MaxClips); return; }
        if (session.Bytes + clips.Sum(c => c.Bytes) > Session.MemoryLimit) { Error = Loc.L("Недостаточно памяти проекта."); return; }
        Stop();
        Checkpoint(Loc.L("Копия дорожки"));
        var next = session.DuplicateLane(lane.Id, out var id);
        if (id is not Guid newId) return;
        // The selected clip's position among the lane's clips is read from the old session before
        // the assignment. The copy at that same position is then selected, for example copies[1]
        // when the second clip was selected; otherwise the first copy is selected.
        int? keep = session.Clips(lane.Id).Select((c, i) => (c, i)).Where(p => p.c.Id == selectedId).Select(p => (int?)p.i).FirstOrDefault();
        Session = next;
        var copies = session.Clips(newId);
        SelectedId = keep is int k ? copies[k].Id : copies.FirstOrDefault()?.Id;
        SelectedLaneId = newId;
        Status = Loc.L("Дорожка скопирована");
    }

    public void NewLane()
    {
        if (Locked) return;
        if (!session.CanAddLane) { Error = Loc.L("Можно добавить до {0} дорожек.", Session.MaxLanes); return; }
        Stop();
        Checkpoint(Loc.L("Новая дорожка"));
        // The new lane goes right after the selected lane when one exists; otherwise null is
        // passed for the position.
        Session = session.AddLane(out var id, null, null, session.LaneIndex(selectedLaneId) is int i ? i + 1 : null);
        SelectedId = null; SelectedLaneId = id; Selection = null;
        Status = Loc.L("Добавлена пустая дорожка");
    }

    public void SelectLane(Guid id, bool clip = true)
    {
        if (session.LaneIndex(id) is null) return;
        // The current clip is kept when it already sits on this lane. Otherwise the clip under
        // Playhead is chosen, or none when clip is false.
        if (SelectedTrack?.LaneId != id) SelectedId = clip ? session.Clip(id, Playhead)?.Id : null;
        SelectedLaneId = id;
    }

    public void MoveClip(Guid id, Guid laneId)
    {
        // Moving onto the clip's own lane, or onto a lane that doesn't exist, is a no-op with no
        // checkpoint.
        if (Locked || session.TrackWithId(id) is not Track track || track.LaneId == laneId || session.LaneIndex(laneId) is not int index) return;
        var lane = session.Lanes[index];
        Stop();
        Checkpoint(Loc.L("Перенос клипа"));
        Session = session.MoveClip(id, laneId, out _);
        if (selectedId == id) SelectedLaneId = laneId;
        Status = Loc.L("Клип перенесён на дорожку «{0}»", lane.Name);
    }

    public void ChangeLane(Guid id, string name, Func<Lane, Lane> mutation)
    {
        if (Locked || session.LaneIndex(id) is not int index) return;
        Stop();
        Checkpoint(name);
        var lane = mutation(session.Lanes[index]);
        // Whatever the mutation returns is sanitised: a non-finite gain or pan becomes 0, then
        // gain is clamped to Lane.GainRange and pan to [-1, 1]. A pan of 1.5 becomes 1, and NaN
        // becomes 0.
        lane = lane with
        {
            GainDB = Math.Min(Lane.GainRange.Upper, Math.Max(Lane.GainRange.Lower, double.IsFinite(lane.GainDB) ? lane.GainDB : 0)),
            Pan = Math.Min(1, Math.Max(-1, double.IsFinite(lane.Pan) ? lane.Pan : 0))
        };
        Session = session with { Lanes = session.Lanes.SetItem(index, lane) };
    }

    public void ChangeTrack(Guid id, string name, Func<Track, Track> mutation)
    {
        if (Locked || session.TrackWithId(id) is null) return;
        Stop();
        Checkpoint(name);
        Session = session.UpdateTrack(id, t =>
        {
            var changed = mutation(t);
            // Start is kept within [0, MaximumSeconds − duration], so the clip ends by the limit.
            // A clip longer than the limit gets a negative upper bound, and Math.Max then pins
            // Start at 0.
            return changed with { Start = Math.Max(0, Math.Min(changed.Start, AudioMath.MaximumSeconds - changed.Audio.Duration)) };
        });
    }

    public void SetMaster(double value)
    {
        if (Locked) return; Stop(); Checkpoint(Loc.L("Громкость микса"));
        // Master gain is clamped to [-60, 12] dB; a non-finite value becomes 0.
        Session = session with { MasterDB = Math.Min(12, Math.Max(-60, double.IsFinite(value) ? value : 0)) };
    }

    public void SelectAll()
    {
        if (Locked || SelectedTrack is not Track track) return;
        Selection = new ClosedRange(track.Start, track.End); Cursor = track.Start;
    }

    public async Task LoadDemo()
    {
        // AllowDiscard is awaited first, and a refusal leaves the current project untouched.
        if (!await AllowDiscard()) return;
        Stop(); Busy = true; Status = Loc.L("Подготовка демо…");
        await Launch(async () =>
        {
            // DemoTracks runs through Background; the results are applied inside the Launch
            // callback.
            var tracks = await Background(DemoTracks);
            Session = new Session { Tracks = ImmutableArray.CreateRange(tracks) };
            SelectedId = tracks[0].Id; SelectedLaneId = session.Lanes.FirstOrDefault()?.Id;
            // History is cleared after the demo replaces the session, and the project is marked
            // dirty with no file path.
            ProjectPath = null; Dirty = true; Selection = null; Cursor = 0; Zoom = 1; ClearHistory();
            Busy = false;
            Status = Loc.L("Демо-проект");
            editCounter++;
        });
    }

    private static List<Track> DemoTracks()
    {
        // Builds 12 seconds of stereo audio for three parts.
        const int frameCount = AudioData.SampleRate * 12;
        var melodyL = new float[frameCount]; var melodyR = new float[frameCount];
        var bassL = new float[frameCount]; var bassR = new float[frameCount];
        var drumL = new float[frameCount]; var drumR = new float[frameCount];
        double[] scale = [261.63, 329.63, 392.00, 523.25, 440.0, 392.0, 329.63, 293.66];
        for (int i = 0; i < frameCount; i++)
        {
            // The melody steps through the eight frequencies, one every 0.375 s, and phrase is the
            // time inside the current note. At time 1.0, (int)(1.0 / 0.375) = 2 picks 392.00, with
            // phrase 0.25.
            double time = i / (double)AudioData.SampleRate, phrase = time % 0.375, frequency = scale[(int)(time / 0.375) % scale.Length];
            // Linear attack over 8 ms, then an e^(−9·phrase) decay.
            double envelope = Math.Min(1, phrase / 0.008) * Math.Exp(-phrase * 9.0);
            // Fundamental plus a second harmonic at 0.2 amplitude; the right channel is scaled by
            // 0.88.
            float melody = (float)(0.18 * envelope * (Math.Sin(2 * Math.PI * frequency * time) + 0.2 * Math.Sin(4 * Math.PI * frequency * time)));
            melodyL[i] = melody; melodyR[i] = melody * 0.88f;
            // The bass root alternates every 1.5 s.
            double bassRoot = (int)(time / 1.5) % 2 == 0 ? 65.406 : 87.307;
            // A 0.25 s linear fade at each end of the 12 s avoids a step at the start and the end.
            bassL[i] = bassR[i] = (float)(0.17 * Math.Sin(2 * Math.PI * bassRoot * time) * Math.Min(1, time * 4) * Math.Min(1, (12 - time) * 4));
            double beat = time % 0.75;
            // A hit every 0.75 s. The phase derivative is 55 + 250·e^(−25·beat) Hz, so the pitch
            // falls from 305 Hz toward 55 Hz while the amplitude decays as e^(−18·beat).
            drumL[i] = drumR[i] = (float)(0.30 * Math.Sin(2 * Math.PI * (55.0 * beat + 10.0 * (1 - Math.Exp(-beat * 25)))) * Math.Exp(-beat * 18));
        }
        var tracks = new Track[3];
        tracks[0] = new Track(Loc.L("Мелодия"),  new AudioData(melodyL, melodyR), 0, 0);
        tracks[1] = new Track(Loc.L("Бас"),   new AudioData(bassL, bassR), 0, 1);
        tracks[2] = new Track(Loc.L("Ритм"),   new AudioData(drumL, drumR), 0, 2);
        return [.. tracks];
    }

    /// <summary>
    /// With no clip selected this returns an empty Session.
    /// </summary>
    public Session IsolatedTrackSession { get => (selectedId is Guid id ? session.Isolated(id) : new Session()); }
    public Session IsolatedExportSession { get => session.IsolatedForExport(selectedId, selectedLaneId, editorMode == EditorMode.Waveform); }

    public void SwitchMode(EditorMode mode)
    {
        if (Locked) return;
        Stop();
        EditorMode = mode;
        if (mode == EditorMode.Waveform) TimelineTool = TimelineTool.Select;
        if (mode == EditorMode.Multitrack) TimelineTool = TimelineTool.Move;
        // In waveform mode the cursor is clamped into the selected clip, and the selection is
        // dropped.
        if (mode == EditorMode.Waveform && SelectedTrack is Track track)
        {
            Cursor = Math.Min(track.End, Math.Max(track.Start, cursor));
            Selection = null;
        }
    }

    public double Snapped(double time, Guid? excluding = null, double? tolerance = null)
    {
        // The time is first rounded to a whole frame; negative times become 0.
        double result = Num.Rounded(Math.Max(0, time) * AudioData.SampleRate) / AudioData.SampleRate;
        if (!snapping) return result;
        // The default tolerance scales with the visible span. For example, TimelineDuration 90 at
        // zoom 1 gives 90 / 900 × 7 = 0.7 s.
        double distance = tolerance ?? (TimelineDuration / (900 * zoom) * 7);
        var targets = new List<double> { 0 };
        foreach (var marker in session.Markers)
        {
            targets.Add(marker.Start);
            if (marker.End is double end) targets.Add(end);
        }
        foreach (var track in session.Tracks)
            if (track.Id != excluding) { targets.Add(track.Start); targets.Add(track.End); }
        if (TimeFormat == TimeFormat.Bars) targets.Add(session.Grid.NearestBeat(result));
        double best = targets[0];
        // The strict comparison means ties keep the earlier target.
        foreach (double target in targets) if (Math.Abs(target - result) < Math.Abs(best - result)) best = target;
        // Snapping happens only when strictly inside the tolerance, and the target returned is not
        // frame-rounded.
        return Math.Abs(best - result) < distance ? best : result;
    }

    public void SetSelectionBoundary(double? start = null, double? end = null)
    {
        if (Locked) return;
        Stop();
        // With no selection, the edit starts from a zero-length range at the cursor.
        var current = selection ?? new ClosedRange(cursor, cursor);
        double newStart = Math.Min(session.Duration, Math.Max(0, start ?? current.Lower));
        double newEnd = Math.Min(session.Duration, Math.Max(0, end ?? current.Upper));
        // Math.Max and Math.Min pass NaN through, so a NaN input is caught here.
        if (!double.IsFinite(newStart) || !double.IsFinite(newEnd)) return;
        // A start later than the end is swapped rather than rejected.
        Selection = new ClosedRange(Math.Min(newStart, newEnd), Math.Max(newStart, newEnd));
        Cursor = Math.Min(newStart, newEnd);
    }

    public void AddMarker()
    {
        if (Locked || session.Tracks.IsEmpty || session.Markers.Length >= 1000) return;
        // While playing, the marker is a point at the transport position; otherwise it spans the
        // selection or sits at the cursor.
        var area = Transport.Playing ? null : selection;
        double start = area?.Lower ?? (Transport.Playing ? Transport.Position : cursor);
        Checkpoint(Loc.L("Добавление маркера"));
        // Names are numbered by the current count plus one, so they can repeat after removals.
        var marker = new SessionMarker(Loc.L("Маркер {0}", session.Markers.Length + 1), start, area?.Upper);
        // Markers are kept sorted by start time.
        Session = session with { Markers = ImmutableArray.CreateRange(session.Markers.Add(marker).OrderBy(m => m.Start)) };
        Status = Loc.L("Маркер: {0}", Texts.TimeLabel(start));
    }

    public void RenameMarker(Guid id, string name)
    {
        // Names made only of spaces and tabs are rejected, but the stored name is not trimmed.
        if (Locked || name.Trim(' ', '\t').Length == 0) return;
        var index = session.Markers.IndexOf(session.Markers.FirstOrDefault(m => m.Id == id)!);
        // An unknown id gives index −1. An unchanged name returns before Checkpoint.
        if (index < 0 || session.Markers[index].Name == name) return;
        Checkpoint(Loc.L("Название маркера"));
        Session = session with { Markers = session.Markers.SetItem(index, session.Markers[index] with { Name = name }) };
    }

    public void RemoveMarker(Guid id)
    {
        if (Locked) return;
        Checkpoint(Loc.L("Удаление маркера"));
        Session = session with { Markers = session.Markers.RemoveAll(m => m.Id == id) };
    }

    public void GoToMarker(SessionMarker marker)
    {
        if (Locked) return;
        Stop();
        Cursor = Math.Min(marker.Start, session.Duration);
        // The point and the range end are both clamped to the session duration.
        Selection = marker.End is double end ? new ClosedRange(Math.Min(marker.Start, session.Duration), Math.Min(end, session.Duration)) : null;
    }

    public void AddRackEffect(EffectPreset preset)
    {
        if (SelectedTrack is not Track track || track.Rack.Length >= RackLimit) return;
        // Locked is checked inside ChangeTrack, which also clamps Start after adding the slot.
        ChangeTrack(track.Id, Loc.L("Эффект: {0}", EffectPresetInfo.Title(preset)), t => t with { Rack = t.Rack.Add(new EffectSlot(preset)) });
        Status = Loc.L("Эффект добавлен в цепочку");
    }
}
