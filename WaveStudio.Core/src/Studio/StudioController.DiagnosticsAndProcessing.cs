/*
 * Adds effect-rack editing, diagnostic scan and repair, channel processing, signal generation,
 * silence insertion, clip trimming and lane ordering and colouring to the studio controller. Each
 * change either goes through ChangeTrack or takes a Checkpoint and then replaces Session with an
 * updated immutable session, so it gets an undo point. Longer jobs check their input first, then
 * Stop playback, set Busy and Status, and Launch an async body. That body awaits Background for
 * the DSP work and applies the result to whatever session is current at that moment. Scan, finding
 * navigation and repair share the Diagnostics document, and a repair is refused when the clip's
 * revision no longer matches the one recorded at scan time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Diagnostics;
using WaveStudio.Core.Dsp;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;
using WaveStudio.Core.Settings;

namespace WaveStudio.Core.Studio;

public sealed partial class StudioController : ObservableObject, IDisposable
{
    /// <summary>
    /// Rebuilds the rack in its original order, passing each slot whose id matches to the mutation
    /// and keeping the rest unchanged. Every rack edit below uses this method or ChangeTrack
    /// directly.
    /// </summary>
    public void UpdateRack(Guid id, Guid slotId, Func<EffectSlot, EffectSlot> mutation) =>
        ChangeTrack(id, Loc.L("Настройка эффекта"), track => track with
        {
            Rack = ImmutableArray.CreateRange(track.Rack, slot => slot.Id == slotId ? mutation(slot) : slot)
        });
    public void ToggleSlotEnabled(Guid trackId, Guid slotId) =>
        UpdateRack(trackId, slotId, slot => slot with { Enabled = !slot.Enabled });
    /// <summary>
    /// Params is cleared so values set for the previous preset are not kept with the new one.
    /// </summary>
    public void SetSlotPreset(Guid trackId, Guid slotId, EffectPreset preset) =>
        UpdateRack(trackId, slotId, slot => slot with { Preset = preset, Params = null });
    /// <summary>
    /// NaN or infinity is treated as fully wet before clamping to 0..1, so NaN gives 1, 1.5 gives 1
    /// and -0.2 gives 0.
    /// </summary>
    public void SetSlotWet(Guid trackId, Guid slotId, double wet) =>
        UpdateRack(trackId, slotId, slot => slot with
        {
            Wet = Math.Clamp(double.IsFinite(wet) ? wet : 1, 0, 1)
        });
    /// <summary>
    /// Removes every slot that has this id, not only the first.
    /// </summary>
    public void RemoveRackSlot(Guid trackId, Guid slotId) =>
        ChangeTrack(trackId, Loc.L("Удаление эффекта"), track => track with
        {
            Rack = track.Rack.RemoveAll(slot => slot.Id == slotId)
        });
    public void ToggleRackBypass(Guid trackId) =>
        ChangeTrack(trackId, Loc.L("Обход эффектов"), track => track with { RackBypassed = !track.RackBypassed });
    /// <summary>
    /// Acts on the selected track, not on a given track id. A move past either end is ignored.
    /// </summary>
    public void MoveRackSlot(Guid id, int offset)
    {
        if (SelectedTrack is not { } track) return;
        int index = track.Rack.IndexOf(track.Rack.FirstOrDefault(slot => slot.Id == id));
        // Rejects a slot that is not found and any target outside the rack, such as index 0 with
        // offset -1.
        if (index < 0 || index + offset < 0 || index + offset >= track.Rack.Length) return;
        ChangeTrack(track.Id, Loc.L("Порядок эффектов"), track => track with
        {
            Rack = track.Rack.RemoveAt(index).Insert(index + offset, track.Rack[index])
        });
    }
    public Task FlattenRack()
    {
        // Does nothing when there is nothing to render: no selected track, an empty rack or a
        // bypassed rack.
        if (Locked || SelectedTrack is not { Rack.IsEmpty: false } track
            || track.RackBypassed)
            return Task.CompletedTask;
        Stop();
        Busy = true;
        Status = Loc.L("Применение цепочки…");
        return Launch(async () =>
        {
            try
            {
                // The chain is rendered from the track snapshot captured when the call started.
                AudioData rendered = await Background(
                    () => RackRenderer.Render(track));
                Checkpoint(Loc.L("Применение цепочки"));
                // The rendered audio replaces the clip and the rack is emptied, so the chain now
                // baked into the samples is not applied a second time.
                Session = session.UpdateTrack(track.Id, track => track.ReplaceAudio(rendered) with
                {
                    Rack = ImmutableArray<EffectSlot>.Empty
                });
                Status = Loc.L("Цепочка «{0}» применена", track.Name);
            }
            catch (Exception exception) { Error = Describe(exception); }
            Busy = false;
        });
    }
    /// <summary>
    /// True while a processing sheet is open or the loudness-match view is shown.
    /// </summary>
    public bool SheetShowsError => Diagnostics.Sheet is not null || showMatchLoudness;
    public string DiagnosticsScopeText
    {
        get
        {
            if (SelectedTrack is not Track track) return Loc.L("Клип не выбран");
            // Chooses the scope in priority order: repeat of the last scanned range, then the
            // current selection, then the whole clip.
            return RescansPreviousRange ? Loc.L("Область: как при прошлом сканировании")
                : selection is not null ? Loc.L("Область: выделенный фрагмент")
                : Loc.L("Область: весь клип «{0}»", track.Name);
        }
    }
    public string DiagnosticsFindingsTitle =>
        Diagnostics.Findings.IsEmpty ? Loc.L("Находок нет")
        : $"{DiagnosticKindInfo.Title(Diagnostics.ScannedKind)}: {Diagnostics.Findings.Length}";
    /// <summary>
    /// Names the scanned clip only when it differs from the selected one. Returns null when they
    /// match or when the scanned clip no longer exists.
    /// </summary>
    public string? DiagnosticsFindingsClip
    {
        get
        {
            if (session.TrackWithId(Diagnostics.TrackId) is not Track track
                || selectedId == track.Id) return null;
            return Loc.L("«{0}»", track.Name);
        }
    }
    /// <summary>
    /// Finding frames are relative to the clip, so the clip start is added. A finding at
    /// 2×SampleRate frames on a clip starting at 10 s maps to 12 s. When the clip is gone, the
    /// offset is 0.
    /// </summary>
    public double FindingTime(DiagnosticFinding finding) =>
        (session.TrackWithId(Diagnostics.TrackId)?.Start ?? 0) + finding.Start / (double)AudioData.SampleRate;
    public static string FindingLength(DiagnosticFinding finding)
    {
        // Below 10 ms the length is shown with two decimals, below 1000 ms in whole milliseconds,
        // and otherwise in seconds with two decimals. For example, 2500 ms becomes 2.50 s.
        double milliseconds = finding.Count / (double)AudioData.SampleRate * 1000;
        return milliseconds < 10 ? Loc.L("{0} мс", Fmt.F(milliseconds, 2))
            : milliseconds < 1000 ? Loc.L("{0} мс", Fmt.F(milliseconds, 0))
            : Loc.L("{0} с", Fmt.F(milliseconds / 1000, 2));
    }
    public Task ScanDiagnostics()
    {
        if (Locked) return Task.CompletedTask;
        if (SelectedTrack is not { } track)
        {
            Error = Loc.L("Выберите клип для сканирования.");
            return Task.CompletedTask;
        }
        FrameRange range;
        if (RescansPreviousRange)
        {
            // A rescan assumes that an earlier scan recorded a range.
            FrameRange scanned = Diagnostics.ScannedRange!.Value;
            // The old range is clamped to the clip's current length. For example, [100, 5000] on a
            // clip that is now 3000 frames long becomes [100, 3000]. If the clip shrank below the
            // old lower bound, both ends become Count and the empty-range error follows.
            int lower = Math.Min(Math.Max(scanned.Lower, 0), track.Audio.Count);
            range = new FrameRange(lower, Math.Max(lower, Math.Min(scanned.Upper, track.Audio.Count)));
        }
        else range = track.Frames(selection);
        if (range.IsEmpty)
        {
            Error = Loc.L("Выделите фрагмент внутри выбранного клипа.");
            return Task.CompletedTask;
        }
        Stop();
        // Kind and settings are captured now, so changes made in the panel during the scan do not
        // mix into this report.
        DiagnosticKind kind = Diagnostics.Kind;
        DiagnosticSettings settings = Diagnostics.Settings;
        Busy = true;
        Status = Loc.L("Сканирование: {0}…", DiagnosticKindInfo.Title(kind).ToLowerInvariant());
        return Launch(async () =>
        {
            try
            {
                IReadOnlyList<DiagnosticFinding> findings = await Background(
                    () => AudioDiagnostics.Scan(kind, track.Audio, range.Lower, range.Upper, settings));
                // Session navigation runs while the scan awaits its background worker.
                // Never apply a report computed for a detached track snapshot.
                if (session.TrackWithId(track.Id) is not { } current || track.Revision != current.Revision)
                {
                    Error = Loc.L("Дорожка изменилась во время сканирования. Запустите сканирование ещё раз.");
                    return;
                }
                // These fields record exactly what was scanned. FixDiagnostics later checks
                // Revision, and a rescan reuses ScannedRange.
                Diagnostics.TrackId = track.Id;
                Diagnostics.Revision = track.Revision;
                Diagnostics.Settings = settings;
                Diagnostics.ScannedKind = kind;
                Diagnostics.ScannedRange = range;
                Diagnostics.FindingSelection = selection;
                // A fresh scan measures the current levels, so any earlier declip headroom no
                // longer affects the thresholds.
                Diagnostics.HeadroomApplied = false;
                Diagnostics.Findings = [.. findings];
                // The set drops duplicate ids. Every finding starts out selected after a scan.
                Diagnostics.Selected = [.. findings.Select(f => f.Id)];
                Cursor = Math.Clamp(Cursor, range.Lower / (double)AudioData.SampleRate, range.Upper / (double)AudioData.SampleRate);
                Status = Loc.L("{0} находок", findings.Count);
            }
            catch (Exception exception) { Error = Describe(exception); }
            Busy = false;
        });
    }
    public void SelectFindings(IEnumerable<Guid> ids)
    {
        // Returns early when the set is unchanged, so re-sending the same selection does not jump
        // the view again.
        ImmutableHashSet<Guid> selected = ImmutableHashSet.CreateRange(ids);
        if (selected.SetEquals(Diagnostics.Selected)) return;
        Diagnostics.Selected = selected;
        // The view jumps only when exactly one id is selected and that id belongs to a current
        // finding.
        if (selected.Count == 1 && Diagnostics.Findings.FirstOrDefault(
            f => selected.Contains(f.Id)) is { } finding) ShowFinding(finding);
    }
    public void ShowFinding(DiagnosticFinding finding)
    {
        // Needs the clip that the diagnostics are bound to, which may differ from the selected
        // clip.
        if (Locked || session.TrackWithId(Diagnostics.TrackId) is not Track track) return;
        Stop();
        // Clicks get 1 ms of padding on each side so the short event is visible, and the result is
        // clamped to the clip. A click from 0.5 s to 0.5002 s in a clip starting at 3 s selects
        // 3.499 to 3.5012.
        double pad = finding.Kind == DiagnosticKind.Clicks ? 0.001 : 0;
        double start = Math.Max(track.Start, track.Start + finding.Start / (double)AudioData.SampleRate - pad);
        double end = Math.Min(track.End, track.Start + finding.End / (double)AudioData.SampleRate + pad);
        // Scan and fix must keep using the clip that the diagnostics document is bound to.
        SelectedId = track.Id;
        Selection = new ClosedRange(start, Math.Max(start, end));
        // Records the selection made for this finding in the diagnostics document.
        Diagnostics.FindingSelection = selection;
        Cursor = start;
    }
    public Task FixDiagnostics(bool all)
    {
        if (Locked || Diagnostics.TrackId is not Guid id
            || session.TrackWithId(id) is not Track track) return Task.CompletedTask;
        // Finding positions are only valid for the audio that was scanned. Any edit to the clip
        // bumps its revision and blocks the fix.
        if (track.Revision != Diagnostics.Revision)
        {
            Error = Loc.L("Дорожка изменилась после сканирования. Запустите сканирование ещё раз.");
            return Task.CompletedTask;
        }
        // Fixes either every finding or only the findings whose ids are in the selected set.
        IReadOnlyList<DiagnosticFinding> targets = all ? [.. Diagnostics.Findings]
            : [.. Diagnostics.Findings.Where(f => Diagnostics.Selected.Contains(f.Id))];
        if (targets.Count == 0)
        {
            Error = Loc.L("Выберите находки в списке.");
            return Task.CompletedTask;
        }
        DiagnosticKind kind = Diagnostics.ScannedKind;
        DiagnosticSettings settings = Diagnostics.Settings;
        // Once headroom has been applied, the fix runs with zero declip headroom, and looks for the
        // clipped runs at the level that headroom lowered them to.
        if (Diagnostics.HeadroomApplied) settings = settings with { ClipThresholdDB = settings.ClipThresholdDB + settings.DeclipHeadroomDB, DeclipHeadroomDB = 0 };
        (int, int)? headroom = Diagnostics.ScannedRange is { } applied
            ? (applied.Lower, applied.Upper) : null;
        string name, active;
        (name, active) = kind switch
        {
            DiagnosticKind.Clicks => (Loc.L("Удаление щелчков"), Loc.L("Удаление щелчков…")),
            DiagnosticKind.Clipping => (Loc.L("Восстановление клиппинга"), Loc.L("Восстановление клиппинга…")),
            _ => settings.SilenceDelete
                ? (Loc.L("Удаление тишины"), Loc.L("Удаление тишины…"))
                : (Loc.L("Заглушение тишины"), Loc.L("Заглушение тишины…"))
        };
        Stop();
        Busy = true;
        Status = active;
        return Launch(async () =>
        {
            try
            {
                // The whole clip is repaired because finding frames are counted from the start of
                // the clip.
                AudioData region = track.Audio.Slice(0, track.Audio.Count);
                AudioData result = await Background(
                    () => AudioDiagnostics.Repair(kind, region, targets, settings, headroom));
                Checkpoint(name);
                // Apply through the current immutable session graph rather than
                // replacing it with the detached scan snapshot. This also keeps
                // neighbouring edits valid.
                Session = session.UpdateTrack(id, t => t.ReplaceAudio(result));
                // The selection is cleared because the repaired audio may have a different length.
                Selection = null;
                bool deletedSilence = kind == DiagnosticKind.Silence && settings.SilenceDelete;
                // Deleting silence shifts every later frame, so all remaining findings become
                // invalid. Other repairs drop only the findings they fixed.
                if (deletedSilence) Diagnostics.Findings = [];
                else Diagnostics.Findings = [.. Diagnostics.Findings.Except(targets)];
                Diagnostics.Selected = [];
                // Storing the new revision lets the remaining findings be fixed later without the
                // revision check rejecting them.
                Diagnostics.Revision = session.TrackWithId(id)!.Revision;
                // Marks that a negative headroom lowered the level, so the next fix adjusts the
                // clip threshold as shown above.
                if (kind == DiagnosticKind.Clipping && settings.DeclipHeadroomDB < 0) Diagnostics.HeadroomApplied = true;
                // The deleted count comes from SilenceCuts, computed from the same targets and
                // keep-pause setting, not from the number of targets.
                Status = deletedSilence
                    ? Loc.L("Удалено: {0} участков", AudioDiagnostics.SilenceCuts(region.Count, targets, settings.SilenceKeepPause).Count)
                    : kind == DiagnosticKind.Silence
                        ? Loc.L("Заглушено {0} участков тишины", targets.Count)
                        : Loc.L("Исправлено: {0} из {1}", targets.Count, targets.Count);
            }
            catch (Exception exception) { Error = Describe(exception); }
            Busy = false;
        });
    }
    public Task ApplyChannelOperation(ChannelOperation operation)
    {
        if (Locked) return Task.CompletedTask;
        if (SelectedTrack is not { } track)
        {
            Error = Loc.L("Выберите клип.");
            return Task.CompletedTask;
        }
        // The operation covers only the part of the selection that falls inside the clip. An empty
        // overlap is refused before any work starts.
        FrameRange range = track.Frames(selection);
        if (range.IsEmpty)
        {
            Error = Loc.L("Выделите фрагмент внутри выбранного клипа.");
            return Task.CompletedTask;
        }
        Stop();
        // The sheet closes only after validation passes. If validation fails, the sheet stays open
        // and shows the error.
        Diagnostics.Sheet = null;
        Busy = true;
        Status = operation.Title + "…";
        return Launch(async () =>
        {
            try
            {
                // Uses the audio and range captured before the launch.
                AudioData next = await Background(() => ChannelOps.Apply(
                    operation, track.Audio, range.Lower, range.Upper));
                Checkpoint(operation.Title);
                // Keep edits made on other clips while the background DSP
                // ran. Replacing Session with the detached snapshot would
                // revert them and reset revisions.
                Session = session.UpdateTrack(track.Id, t => t.ReplaceAudio(next));
                if (operation is ChannelOperation.Width width)
                {
                    // The width is kept for the sheet only after the operation has been applied
                    // successfully.
                    Diagnostics.WidthPercent = width.Amount * 100;
                }
                Status = Loc.L("Применено: {0}", operation.Title);
            }
            catch (Exception exception) { Error = Describe(exception); }
            Busy = false;
        });
    }
    /// <summary>
    /// Shared by tone and noise generation. It checks the lane and clip limits, the duration, the
    /// project length and memory, and then adds the signal as a new clip on a new lane.
    /// </summary>
    private Task GenerateTrack(string name, double duration, Func<AudioData> make)
    {
        if (Locked) return Task.CompletedTask;
        if (!session.CanAddLane || !session.CanAddClip)
        {
            Error = Loc.L("Достигнут предел проекта: {0} дорожек и {1} клипов.", Session.MaxLanes, Session.MaxClips);
            return Task.CompletedTask;
        }
        if (!double.IsFinite(duration) || duration <= 0)
        {
            Error = Loc.L("Укажите длительность больше нуля.");
            return Task.CompletedTask;
        }
        // The new clip starts at the cursor, clamped to 0..MaximumSeconds. A clip that would end
        // past the maximum is rejected.
        double start = Math.Min(Math.Max(0, cursor), AudioMath.MaximumSeconds);
        if (start + duration > AudioMath.MaximumSeconds)
        {
            Error = Loc.L("Сигнал не помещается: длина проекта ограничена 8 минутами.");
            return Task.CompletedTask;
        }
        // The estimate is 8 bytes per frame, matching two float channels. For example, 10 s costs
        // 10×SampleRate×8 bytes.
        if (session.Bytes + (long)(duration * AudioData.SampleRate) * 8 > Session.MemoryLimit)
        {
            Error = Loc.L("Недостаточно памяти проекта: лимит 384 МБ декодированного звука.");
            return Task.CompletedTask;
        }
        Stop();
        Diagnostics.Sheet = null;
        Busy = true;
        Status = Loc.L("Генерация: {0}…", name);
        return Launch(async () =>
        {
            try
            {
                AudioData audio = await Background(make);
                Checkpoint(Loc.L("Генерация: {0}", name));
                // The colour cycles by lane count, so each added lane takes the next colour index
                // and wraps after ColorCount.
                var track = new Track(name, audio, start, session.Lanes.Length % Lane.ColorCount);
                Session = session.AppendOnNewLane(track);
                SelectedId = track.Id; Selection = null;
                Status = Loc.L("Создана дорожка «{0}»", name);
            }
            catch (Exception exception) { Error = Describe(exception); }
            Busy = false;
        });
    }
    public Task GenerateTone()
    {
        // The sheet values are read once, so the clip name and the generated signal agree even if
        // the sheet changes during generation.
        ToneWaveform waveform = Diagnostics.ToneWaveform;
        double frequency = Diagnostics.ToneFrequency;
        double level = Diagnostics.ToneLevelDB;
        double duration = Diagnostics.ToneDuration;
        return GenerateTrack(Loc.L("{0} {1} Гц", GeneratorInfo.Title(waveform), (long)Num.Rounded(frequency)),
            duration,
            () => SignalGenerator.Tone(waveform, frequency, level, duration));
    }
    public Task GenerateNoise()
    {
        NoiseColor color = Diagnostics.NoiseColor;
        double level = Diagnostics.NoiseLevelDB;
        double duration = Diagnostics.NoiseDuration;
        // Negative seeds become 0 before the unsigned conversion.
        ulong seed = (ulong)Math.Max(0, Diagnostics.NoiseSeed);
        return GenerateTrack(Loc.L("{0} шум", GeneratorInfo.Title(color)), duration,
            () => SignalGenerator.Noise(color, level, duration, seed));
    }
    public Task InsertSilence()
    {
        if (Locked) return Task.CompletedTask;
        if (SelectedTrack is not { } track)
        {
            Error = Loc.L("Выберите клип.");
            return Task.CompletedTask;
        }
        double seconds = Diagnostics.SilenceDuration;
        if (!double.IsFinite(seconds) || seconds <= 0)
        {
            Error = Loc.L("Укажите длительность больше нуля.");
            return Task.CompletedTask;
        }
        // The cursor position relative to the clip is converted to a frame. Clip at 2 s and cursor
        // at 3.5 s give 1.5×SampleRate. A frame equal to Count appends at the end.
        int frame = Num.RoundToInt((cursor - track.Start) * AudioData.SampleRate);
        if (frame < 0 || frame > track.Audio.Count)
        {
            Error = Loc.L("Поставьте курсор внутри выбранного клипа.");
            return Task.CompletedTask;
        }
        int frames = Num.RoundToInt(seconds * AudioData.SampleRate);
        // Checks both the seconds limit and the frame limit, using long so the frame sum cannot
        // overflow.
        if (track.End + seconds > AudioMath.MaximumSeconds || (long)track.Audio.Count + frames > AudioMath.MaximumFrames)
        {
            Error = Loc.L("Длина проекта ограничена 8 минутами.");
            return Task.CompletedTask;
        }
        if (session.Bytes + frames * 8L > Session.MemoryLimit)
        {
            Error = Loc.L("Недостаточно памяти проекта.");
            return Task.CompletedTask;
        }
        Stop();
        Diagnostics.Sheet = null;
        Busy = true;
        Status = Loc.L("Вставка тишины…");
        return Launch(async () =>
        {
            try
            {
                // A zero-filled stereo buffer of the requested length is pasted at the cursor
                // frame.
                AudioData audio = await Background(() => AudioEdits.Paste(
                    new AudioData(new float[frames], new float[frames]), track.Audio, frame));
                Checkpoint(Loc.L("Вставка тишины"));
                // Automation after the insert point moves with the audio it belongs to.
                var next = track.ReplaceAudio(audio).RebaseAutomation(new FrameRange(frame, frame), frames);
                Session = session.UpdateTrack(track.Id, _ => next);
                // Selects the inserted silence so the result can be seen.
                Selection = new ClosedRange(next.Start + frame / (double)AudioData.SampleRate,
                    next.Start + (frame + frames) / (double)AudioData.SampleRate);
                Status = Loc.L("Вставлено {0} тишины — клип стал длиннее", Texts.TimeLabel(seconds));
            }
            catch (Exception exception) { Error = Describe(exception); }
            Busy = false;
        });
    }
    /// Applies the currently open signal sheet only when the user asks.
    public Task ApplyProcessingSheet()
    {
        // Clears any earlier error. A validation failure inside the chosen operation sets a new
        // error and leaves the sheet open.
        Error = null;
        // Returns the chosen operation's task. With no open sheet, nothing runs.
        return Diagnostics.Sheet switch
        {
            ProcessingSheet.Width => ApplyChannelOperation(
                new ChannelOperation.Width(Diagnostics.WidthPercent / 100.0)),
            ProcessingSheet.Center => ApplyChannelOperation(
                new ChannelOperation.Center(Diagnostics.Center)),
            ProcessingSheet.Tone => GenerateTone(),
            ProcessingSheet.Noise => GenerateNoise(),
            ProcessingSheet.Silence => InsertSilence(),
            _ => Task.CompletedTask
        };
    }
    public void CancelProcessingSheet()
    {
        Error = null;
        Diagnostics.Sheet = null;
    }
    /// <summary>
    /// The default arm covers Silence and any other value.
    /// </summary>
    public static string ProcessingSheetTitle(ProcessingSheet sheet) => sheet switch
    {
        ProcessingSheet.Width => Loc.L("Ширина стереобазы"),
        ProcessingSheet.Center => Loc.L("Извлечь центр / убрать вокал"),
        ProcessingSheet.Tone => Loc.L("Генерация тона"),
        ProcessingSheet.Noise => Loc.L("Генерация шума"),
        _ => Loc.L("Вставить тишину")
    };
    public static string ProcessingSheetAction(ProcessingSheet sheet) => sheet switch
    {
        ProcessingSheet.Tone or ProcessingSheet.Noise => Loc.L("Создать дорожку"),
        ProcessingSheet.Silence => Loc.L("Вставить#insert"),
        _ => Loc.L("Применить")
    };
    public void BeginTrim(Guid id, ClipEdge edge)
    {
        // Only one trim gesture at a time. A second BeginTrim is ignored until EndTrim runs.
        if (Locked || trimDrag is not null || session.TrackWithId(id) is not Track track) return;
        Stop();
        SelectedId = id;
        var span = new ClosedRange(track.Start, track.End);
        // The drag starts with 0 trimmed frames and a preview span equal to the whole clip.
        TrimDrag = new TrimDrag(id, edge, span, 0, span);
    }
    public void DragTrim(Guid id, double delta)
    {
        if (trimDrag is not { } drag || drag.Id != id
            || session.TrackWithId(id) is not Track track) return;
        // The pointer delta is converted to a frame count through the clip, with snapping applied
        // to the candidate time.
        int frames = track.TrimFrames(drag.Edge, delta,
            time => Snapped(time, id));
        // Returns early when the frame count has not changed.
        if (frames == drag.Frames) return;
        // Only the preview changes during the drag. The session is not touched until EndTrim.
        TrimDrag = drag with { Frames = frames, Span = track.TrimmedSpan(drag.Edge, frames) };
    }
    public void EndTrim()
    {
        if (trimDrag is not { } drag) return;
        // The gesture is cleared first, so it ends even when no trim is applied.
        TrimDrag = null;
        // A zero-frame drag, or a clip removed during the drag, leaves no undo point.
        if (drag.Frames == 0 || session.TrackWithId(drag.Id) is null) return;
        Checkpoint(Loc.L("Обрезка клипа"));
        Session = session.UpdateTrack(drag.Id, track => track.Trim(drag.Edge, drag.Frames));
        // The trimmed clip is read back from the new session to report its final bounds.
        Track trimmed = session.TrackWithId(drag.Id)!;
        Status = Loc.L("Клип обрезан: {0} – {1}",
            Texts.TimeLabel(trimmed.Start), Texts.TimeLabel(trimmed.End));
    }
    public bool CanMoveLane(Guid? id, int offset)
    {
        if (Locked || session.LaneIndex(id) is not { } index) return false;
        // True only when the target index stays inside 0..Lanes.Length-1.
        return index + offset >= 0 && index + offset < session.Lanes.Length;
    }
    public void MoveSelectedLane(int offset)
    {
        if (selectedLaneId is not { } id || !CanMoveLane(id, offset)
            || session.LaneIndex(id) is not { } index) return;
        MoveLane(id, index + offset);
    }
    public void MoveLane(Guid id, int index)
    {
        if (Locked || session.LaneIndex(id) is not { } position
            || Math.Min(session.Lanes.Length - 1, Math.Max(0, index)) == position) return;
        Stop();
        Checkpoint(Loc.L("Порядок дорожек"));
        Session = session.MoveLane(id, index);
        Status = Loc.L("Дорожка «{0}» перемещена",
            session.Lanes[session.LaneIndex(id)!.Value].Name);
    }
    // One undo checkpoint per drag gesture; DragLane reorders live while
    // the pointer is still down.
    public void BeginLaneDrag(Guid id)
    {
        if (Locked || laneDragOrigin is not null
            || session.LaneIndex(id) is not { } index) return;
        Stop();
        // The checkpoint is taken before any move, so one undo restores the order from before the
        // drag.
        Checkpoint(Loc.L("Порядок дорожек"));
        LaneDragOrigin = (id, index);
        SelectLane(id, true);
    }
    public void DragLane(Guid id, double dy, double rowHeight)
    {
        if (laneDragOrigin is not { } origin || origin.Lane != id) return;
        // The target is recomputed from the original index and the total vertical offset on every
        // call, not from the last position.
        Session moved = session.MoveLane(id,
            LaneLayout.ReorderTarget(origin.From, dy, rowHeight, session.Lanes.Length),
            out bool changed);
        // The session is replaced only when the order actually changed.
        if (changed) Session = moved;
    }
    public void EndLaneDrag() => LaneDragOrigin = null;
    // Applies to every clip on the lane, not only the selected one.
    public void SetLaneColor(Guid id, int color)
    {
        if (Locked || session.LaneIndex(id) is not { } index) return;
        // Wraps any integer into 0..ColorCount-1. With a ColorCount of 8, -1 becomes 7 and 9
        // becomes 1.
        color = (color % Lane.ColorCount + Lane.ColorCount) % Lane.ColorCount;
        // Skip the undo point only when the lane and all of its clips
        // already have this colour.
        if (session.Lanes[index].Color == color
            && !session.Tracks.Any(t => t.LaneId == id && t.Color != color)) return;
        Stop();
        Checkpoint(Loc.L("Цвет дорожки"));
        Session = session with
        {
            Lanes = session.Lanes.SetItem(index, session.Lanes[index] with { Color = color }),
            Tracks = [.. session.Tracks.Select(
                t => t.LaneId == id ? t with { Color = color } : t)]
        };
    }
    public void ToggleAutoCrossfade()
    {
        if (Locked) return;
        Stop();
        Checkpoint(Loc.L("Автоматический кроссфейд"));
        // The flag is stored on the session, so the toggle is undoable like other edits.
        Session = session with { AutoCrossfade = !session.AutoCrossfade };
        Status = session.AutoCrossfade
            ? Loc.L("Автоматический кроссфейд включён")
            : Loc.L("Автоматический кроссфейд выключен");
    }
}
