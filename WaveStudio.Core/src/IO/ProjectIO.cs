/*
 * Saves a Session as a binary property list and loads it back, choosing the lowest format version
 * that can hold the session. Save first tries to fold each lane and its single track into one
 * legacy track entry. If that works, the file is version 2, or version 3 when a track, the tempo
 * or the meter needs newer fields; otherwise it writes the tracks unchanged plus a separate lanes
 * list as version 4. Load reads the file under a size ceiling and decodes the tree into
 * StoredTrack records, lanes and markers through strict type helpers, mapping every decode failure
 * to one StudioException. It then checks ranges, counts and unique ids, unpacks each track, and
 * builds a session with normalized lanes.
 */
using System.Collections.Immutable;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;

namespace WaveStudio.Core.IO;

/// <summary>
/// Строй файла сессии (property list в бинарном формате). Верс. 2 — одна
/// дорожка на каждую мажорную дорожку; версия 3 добавляет поля, которых
/// не знают старые программы; файлы с произвольной раскладкой сохраняются
/// версией 4 с собственным списком мажорных дорожек (lanes). Версии 1–4
/// читаются. Сэмплы тоже сохраняются — проект живёт отдельно от исходных
/// файлов, но только в пределах действующего лимита памяти 384 МБ.
/// </summary>
public static class ProjectIO
{
    /// <summary>
    /// Thrown only by the decode helpers below; Load's exception filter catches it together with
    /// parser and numeric errors and turns them all into the same corrupted-project message.
    /// </summary>
    private sealed class DecodeException(string message) : Exception(message);

    /// <summary>
    /// Highest version Load accepts, and the one Save writes when tracks can't be folded under
    /// lanes, so changing it affects both the write path and the read-time range check.
    /// </summary>
    public const int CurrentVersion = 4;

    public static void Save(Session session, string path)
    {
        // Normalizing first means the lane-to-track pairing that LegacyTracks tests has the same
        // shape Load produces after its own NormalizeLanes call; the reassignment is local to this
        // method.
        session = session.NormalizeLanes();
        // The version starts at 2 and the branches below only ever raise it.
        var root = new Dictionary<string, object>
        {
            // Сохраняем минимально необходимую версию, чтобы проекты без
            // новых полей оставались совместимы со старым форматом.
            ["version"] = (long)2,
            ["sampleRate"] = (long)AudioData.SampleRate,
            ["masterDB"] = session.MasterDB,
        };
        // A null result means at least one lane can't become a single legacy entry, which selects
        // the version 4 layout in the else branch.
        var foldedTracks = LegacyTracks(session);
        List<object> legacyTracks;
        if (foldedTracks is not null)
        {
            legacyTracks = [.. foldedTracks];
            // The version is raised to 3 when any folded entry has keys version 2 lacks, or when
            // tempo or meter differ from 120 and 4, the values Load substitutes when those keys
            // are absent. Example: a session of plain folded tracks at 90 BPM is written as
            // version 3.
            if (
                foldedTracks.Any(NeedsVersion3)
                || session.Tempo != 120
                || session.BeatsPerBar != 4
            )
                root["version"] = (long)3;
        }
        else
        {
            // In this layout each track keeps its own gain, pan, mute and laneID, and the lane mix
            // settings are stored separately under "lanes".
            legacyTracks = session.Tracks.Select(t => (object)EncodeTrack(t)).ToList();
            root["lanes"] = session.Lanes.Select(l => (object)EncodeLane(l)).ToList();
            root["version"] = (long)CurrentVersion;
        }
        // The tracks, markers, tempo, beatsPerBar and autoCrossfade keys are written in every
        // layout; Load treats all of them except tracks as optional.
        root["tracks"] = legacyTracks;
        root["markers"] = session.Markers.Select(m => (object)EncodeMarker(m)).ToList();
        root["tempo"] = session.Tempo;
        root["beatsPerBar"] = (long)session.BeatsPerBar;
        root["autoCrossfade"] = session.AutoCrossfade;
        // Only access and I/O errors become StudioException here; any other exception from the
        // writer propagates unchanged.
        try
        {
            PropertyList.WriteBinaryFile(root, path);
        }
        catch (UnauthorizedAccessException)
        {
            throw new StudioException(
                Loc.L("Нет доступа для записи проекта «{0}».", Path.GetFileName(path))
            );
        }
        catch (IOException ex)
        {
            throw new StudioException(Loc.L("Не удалось сохранить проект: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Ids are written as uppercase hyphenated text; the reading overload parses with format "D",
    /// which is case-insensitive for hex digits.
    /// </summary>
    static string Uuid(Guid id) => id.ToString().ToUpperInvariant();

    /// <summary>
    /// Required keys are always present, while optional ones are added only when set; NeedsVersion3
    /// relies on exactly this presence or absence to pick the version.
    /// </summary>
    static Dictionary<string, object> EncodeTrack(Track track)
    {
        var v = new Dictionary<string, object>
        {
            ["id"] = Uuid(track.Id),
            ["name"] = track.Name,
            ["left"] = track.Audio.Left,
            ["right"] = track.Audio.Right,
            ["start"] = track.Start,
            ["gainDB"] = track.GainDB,
            ["pan"] = track.Pan,
            ["muted"] = track.Muted,
            ["solo"] = track.Solo,
            ["color"] = (long)track.Color,
            ["rack"] = track.Rack.Select(s => (object)EncodeSlot(s)).ToList(),
            ["rackBypassed"] = track.RackBypassed,
        };
        if (track.EssentialSound is { } essential)
            v["essentialSound"] = EncodeEssential(essential);
        // Fades are stored as a group: if either length is positive, both lengths and both curve
        // names are written. Example: FadeIn 0.5, FadeOut 0 writes all four keys; both at 0 writes
        // none, so curves alone are not saved.
        if (track.FadeIn > 0 || track.FadeOut > 0)
        {
            v["fadeIn"] = track.FadeIn;
            v["fadeOut"] = track.FadeOut;
            v["fadeInCurve"] = FadeCurveInfo.RawName(track.FadeInCurve);
            v["fadeOutCurve"] = FadeCurveInfo.RawName(track.FadeOutCurve);
        }
        if (!track.VolumeEnvelope.IsDefaultOrEmpty)
            v["volumeEnvelope"] = EncodePoints(track.VolumeEnvelope);
        if (!track.PanEnvelope.IsDefaultOrEmpty)
            v["panEnvelope"] = EncodePoints(track.PanEnvelope);
        // laneID appears only for tracks that belong to a lane; Folded removes it again for the
        // legacy layouts.
        if (track.LaneId is { } laneId)
            v["laneID"] = Uuid(laneId);
        // Handle audio is saved as separate left and right entries, and Handle on load requires
        // both channels of a pair or neither.
        if (track.HeadHandle is { } head)
        {
            v["headLeft"] = head.Left;
            v["headRight"] = head.Right;
        }
        if (track.PunchTake)
            v["punchTake"] = true;
        if (track.TailHandle is { } tail)
        {
            v["tailLeft"] = tail.Left;
            v["tailRight"] = tail.Right;
        }
        // Both envelope arrays are written together; Unpack restores them only when both are
        // present and the track has a head or tail handle.
        if (track.HandleEnvelopes is { } handles)
        {
            v["handleVolume"] = EncodePoints(handles.Volume);
            v["handlePan"] = EncodePoints(handles.Pan);
        }
        return v;
    }

    /// <summary>Дорожка, свернутая под свою единственную мажорную дорожку для старого формата. Null — станет версией 4.</summary>
    static Dictionary<string, object>? Folded(Track track, Lane lane)
    {
        // Folding is refused when a track-level setting would be lost, because the folded entry
        // carries the lane's gain, mute, solo and, without a pan envelope, pan in place of the
        // track's. Pan is checked on the side that gets dropped: without an envelope the track pan
        // must be 0; with one the lane pan must be 0.
        if (
            track.GainDB != 0
            || track.Muted
            || lane.Name != track.Name
            || lane.Color != track.Color
            || (track.PanEnvelope.IsDefaultOrEmpty ? track.Pan != 0 : lane.Pan != 0)
        )
            return null;
        // Example: lane gain −3 dB over a track at 0 dB gives an entry with gainDB −3; the lane's
        // solo flag replaces the track's.
        var v = EncodeTrack(track);
        v["gainDB"] = lane.GainDB;
        v["muted"] = lane.Muted;
        v["solo"] = lane.Solo;
        if (track.PanEnvelope.IsDefaultOrEmpty)
            v["pan"] = lane.Pan;
        // Legacy layouts have no lanes list, and Load clears every LaneId when "lanes" is absent,
        // so the key would carry nothing.
        v.Remove("laneID");
        return v;
    }

    /// <summary>2-й формат не знает эти поля; без них файл остаётся совместимым со старыми программами.</summary>
    static bool NeedsVersion3(Dictionary<string, object> track)
    {
        // Any of these five optional keys means version 3; without them, a rack slot with a
        // non-empty params dictionary also needs version 3, since EncodeSlot always writes params.
        if (
            !track.ContainsKey("essentialSound")
            && !track.ContainsKey("fadeIn")
            && !track.ContainsKey("fadeOut")
            && !track.ContainsKey("volumeEnvelope")
            && !track.ContainsKey("panEnvelope")
        )
        {
            if (
                track.TryGetValue("rack", out var rack)
                && rack is List<object> slots
                && slots.Any(s =>
                    s is Dictionary<string, object> slot
                    && slot["params"] is Dictionary<string, object> parameters
                    && parameters.Count > 0
                )
            )
                return true;
            return false;
        }
        return true;
    }

    /// <summary>Выполнимо, только если каждая мажорная дорожка содержит ровно одну дорожку.</summary>
    static List<Dictionary<string, object>>? LegacyTracks(Session session)
    {
        // Unequal counts already rule out exactly one track per lane. With equal counts, finding
        // exactly one member per lane covers every track, because a track has a single LaneId.
        // Example: three lanes and three tracks where two tracks share a lane leaves another lane
        // with no member, so the result is null.
        if (session.Lanes.Length != session.Tracks.Length)
            return null;
        var result = new List<Dictionary<string, object>>();
        foreach (var lane in session.Lanes)
        {
            var member = session.Tracks.Where(t => t.LaneId == lane.Id).ToList();
            // A lane with zero or several members, or one whose track Folded rejects, aborts the
            // whole fold; a partial legacy list is never returned.
            if (member.Count != 1 || Folded(member[0], lane) is not { } encoded)
                return null;
            result.Add(encoded);
        }
        return result;
    }

    /// <summary>
    /// Parameters are written as a plain dictionary of numbers; DecodeSlot rebuilds them as a
    /// sorted dictionary and treats a missing enabled flag as true and a missing wet value as 1.
    /// </summary>
    static Dictionary<string, object> EncodeSlot(EffectSlot slot)
    {
        return new()
        {
            ["id"] = Uuid(slot.Id),
            ["preset"] = EffectPresetInfo.RawName(slot.Preset),
            ["enabled"] = slot.Enabled,
            ["wet"] = slot.Wet,
            ["params"] = slot.Parameters.ToDictionary(p => p.Key, p => (object)p.Value),
        };
    }

    static Dictionary<string, object> EncodeAmount(EssentialAmount amount)
    {
        return new() { ["enabled"] = amount.Enabled, ["amount"] = amount.Amount };
    }

    /// <summary>
    /// Every amount block, the type and the EQ preset are written, because DecodeEssential requires
    /// them all; only humFrequency is optional on both sides.
    /// </summary>
    static Dictionary<string, object> EncodeEssential(EssentialSound sound)
    {
        var v = new Dictionary<string, object>
        {
            ["type"] = EssentialSoundInfo.RawName(sound.Type),
            ["matchLoudness"] = sound.MatchLoudness,
            ["targetLUFS"] = sound.TargetLUFS,
            ["reduceNoise"] = EncodeAmount(sound.ReduceNoise),
            ["reduceRumble"] = EncodeAmount(sound.ReduceRumble),
            ["removeHum"] = EncodeAmount(sound.RemoveHum),
            ["deess"] = EncodeAmount(sound.Deess),
            ["dynamics"] = EncodeAmount(sound.Dynamics),
            ["eq"] = EncodeAmount(sound.Eq),
            ["eqPreset"] = EssentialSoundInfo.RawName(sound.EqPreset),
            ["enhance"] = EncodeAmount(sound.Enhance),
            ["reverb"] = EncodeAmount(sound.Reverb),
            ["panorama"] = EncodeAmount(sound.Panorama),
            ["duckUnderDialogue"] = sound.DuckUnderDialogue,
            ["slotIDs"] = sound.SlotIds.ToDictionary(p => p.Key, p => (object)Uuid(p.Value)),
        };
        if (sound.HumFrequency is { } freq)
            v["humFrequency"] = (long)freq;
        return v;
    }

    /// <summary>
    /// A default array becomes an empty list, so handle envelopes never write a missing value; each
    /// point is a time/value dictionary that Points reads back.
    /// </summary>
    static List<object> EncodePoints(System.Collections.Immutable.ImmutableArray<AutomationPoint> points) =>
        points.IsDefault
            ? new List<object>()
            : points.Select(p => (object)new Dictionary<string, object> { ["time"] = p.Time, ["value"] = p.Value }).ToList();

    /// <summary>
    /// All seven keys are written, and DecodeLane requires every one of them.
    /// </summary>
    static Dictionary<string, object> EncodeLane(Lane lane)
    {
        return new()
        {
            ["id"] = Uuid(lane.Id),
            ["name"] = lane.Name,
            ["color"] = (long)lane.Color,
            ["gainDB"] = lane.GainDB,
            ["pan"] = lane.Pan,
            ["muted"] = lane.Muted,
            ["solo"] = lane.Solo,
        };
    }

    /// <summary>
    /// End is written only for range markers; Load requires it to be at least Start.
    /// </summary>
    static Dictionary<string, object> EncodeMarker(SessionMarker marker)
    {
        var v = new Dictionary<string, object>
        {
            ["id"] = Uuid(marker.Id),
            ["name"] = marker.Name,
            ["start"] = marker.Start,
        };
        if (marker.End is { } end)
            v["end"] = end;
        return v;
    }

    /// <summary>
    /// Reading, decoding and validation happen in separate phases: I/O errors, then structural
    /// decode errors, then range checks, each with its own message. Tracks are unpacked only after
    /// the header, lanes, markers and tempo have passed.
    /// </summary>
    public static Session Load(string path)
    {
        byte[] bytes;
        try
        {
            // The size check sits inside the try so that a missing file, which makes
            // FileInfo.Length throw FileNotFoundException, still gets the not-found message; the
            // StudioException thrown here matches none of the catch clauses and passes straight
            // out.
            if (new FileInfo(path).Length > 406847488L)
                throw new StudioException(Loc.L("Проект превышает лимит памяти 384 МБ."));
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new StudioException(Loc.L("Файл «{0}» не найден.", Path.GetFileName(path)));
        }
        catch (UnauthorizedAccessException)
        {
            throw new StudioException(Loc.L("Нет доступа к файлу «{0}».", Path.GetFileName(path)));
        }
        catch (IOException ex)
        {
            throw new StudioException(Loc.L("Не удалось открыть проект: {0}", ex.Message));
        }
        // Declared outside the try so the decoded values stay available for the validation that
        // follows the catch.
        List<StoredTrack> stored;
        List<Lane>? lanes;
        long version,
            rate;
        double masterDB;
        List<SessionMarker>? markers;
        double? tempo;
        long? beatsPerBar;
        bool? autoCrossfade;
        try
        {
            // One try covers parsing and all typed decoding, so a wrong type, missing key, bad
            // UUID, unknown preset, overflow or parser error anywhere in the tree produces the
            // same message. Only version, sampleRate, masterDB and tracks are required at the
            // root.
            var root = Dict(PropertyList.Read(bytes));
            version = Int(Required(root, "version"));
            rate = Int(Required(root, "sampleRate"));
            masterDB = Dbl(Required(root, "masterDB"));
            stored = [.. Arr(Required(root, "tracks")).Select(DecodeTrack)];
            var lanesValue = Optional(root, "lanes");
            // A missing "lanes" key stays null rather than empty because it later decides whether
            // every track's LaneId is cleared.
            lanes = lanesValue is null ? null : [.. Arr(lanesValue).Select(DecodeLane)];
            var markersValue = Optional(root, "markers");
            markers = markersValue is null ? null : [.. Arr(markersValue).Select(DecodeMarker)];
            var tempoValue = Optional(root, "tempo");
            tempo = tempoValue is null ? null : Dbl(tempoValue);
            var beatsValue = Optional(root, "beatsPerBar");
            beatsPerBar = beatsValue is null ? null : Int(beatsValue);
            var autoCrossfadeValue = Optional(root, "autoCrossfade");
            autoCrossfade = autoCrossfadeValue is null ? null : Bool(autoCrossfadeValue);
        }
        catch (Exception ex)
            when (ex is PropertyList.FormatException
                or DecodeException
                or FormatException
                or OverflowException
                or InvalidCastException
            )
        {
            throw new StudioException(Loc.L("Неподдерживаемый или повреждённый проект."));
        }
        // Header checks: version between 1 and CurrentVersion, a sample rate equal to
        // AudioData.SampleRate (other rates are rejected, not converted), master gain from −60 to
        // 12 dB, at most Session.MaxClips tracks, and no repeated track id.
        if (
            version < 1
            || version > CurrentVersion
            || rate != AudioData.SampleRate
            || !double.IsFinite(masterDB)
            || masterDB < -60
            || masterDB > 12
            || stored.Count > Session.MaxClips
            || stored.Select(t => t.Id).Distinct().Count() != stored.Count
        )
            throw new StudioException(Loc.L("Неподдерживаемый или повреждённый проект."));
        // Lanes must be within Session.MaxLanes, have unique ids and each pass Lane.IsValid; an
        // absent list counts as empty.
        var laneList = lanes ?? [];
        if (
            laneList.Count > Session.MaxLanes
            || laneList.Select(l => l.Id).Distinct().Count() != laneList.Count
            || !laneList.All(l => l.IsValid)
        )
            throw new StudioException(Loc.L("Повреждены дорожки проекта."));
        var markerList = markers ?? [];
        // Markers: at most 1000, unique ids, and a finite start from 0 to MaximumSeconds; an end,
        // when present, must be finite, no earlier than start and within the same limit. Example:
        // start 5, end 5 passes; start 5, end 4 fails.
        if (
            markerList.Count > 1000
            || markerList.Select(m => m.Id).Distinct().Count() != markerList.Count
            || !markerList.All(m =>
                double.IsFinite(m.Start)
                && m.Start >= 0
                && m.Start <= AudioMath.MaximumSeconds
                && (
                    m.End is not { } end
                    || (
                        double.IsFinite(end)
                        && end >= m.Start
                        && end <= AudioMath.MaximumSeconds
                    )
                )
            )
        )
            throw new StudioException(Loc.L("Повреждены маркеры проекта."));
        // The defaults 120 and 4 are the same values Save compares against when deciding whether
        // version 3 is needed.
        var bpm = tempo ?? 120;
        var beats = beatsPerBar ?? 4;
        // The tempo must be finite and inside BeatGrid.TempoRange, and the beats per bar must lie
        // between the BeatGrid minimum and maximum.
        if (!double.IsFinite(bpm) || !BeatGrid.TempoRange.Contains(bpm) || beats is < BeatGrid.MinBeatsPerBar or > BeatGrid.MaxBeatsPerBar)
            throw new StudioException(Loc.L("Повреждены темп или размер проекта."));
        var tracks = stored.Select(Unpack).ToList();
        // Without a lanes list, any stored laneID would name no lane, so every LaneId is cleared
        // before the lanes are normalized.
        if (lanes is null)
            tracks = tracks.Select(t => t with { LaneId = null }).ToList();
        var session = new Session
        {
            Tracks = [.. tracks],
            Lanes = [.. laneList],
            MasterDB = masterDB,
            Markers = [.. markerList],
            Tempo = bpm,
            BeatsPerBar = (int)beats,
            AutoCrossfade = autoCrossfade ?? false,
        }.NormalizeLanes();
        // The lane count is checked again on the normalized result, since that is the list the
        // returned session holds.
        if (session.Lanes.Length > Session.MaxLanes)
            throw new StudioException(Loc.L("Повреждены дорожки проекта."));
        // The total size is checked only after all audio has been decoded, against
        // Session.MemoryLimit.
        if (session.Bytes > Session.MemoryLimit)
            throw new StudioException(Loc.L("Проект превышает лимит памяти."));
        return session;
    }

    /// <summary>
    /// Each failure throws StudioException with a localized message, and all stored fields are
    /// validated before they reach the Track. Sample byte arrays must match in length, be a nonzero
    /// multiple of 4 (one float each) and stay under a fixed ceiling. Start must be finite and
    /// non-negative, gain from −60 to 24 dB, and pan from −1 to 1.
    /// </summary>
    static Track Unpack(StoredTrack s)
    {
        if (
            s.Left.Length != s.Right.Length
            || s.Left.Length % 4 != 0
            || s.Left.Length == 0
            || s.Left.Length > 92160000L
            || !double.IsFinite(s.Start)
            || s.Start < 0
            || !double.IsFinite(s.GainDB)
            || s.GainDB < -60
            || s.GainDB > 24
            || !double.IsFinite(s.Pan)
            || s.Pan < -1
            || s.Pan > 1
        )
            throw new StudioException(Loc.L("Повреждённая дорожка в проекте."));
        // Floats also rejects any NaN or infinite sample, so a track never holds non-finite audio.
        var track = new Track(
            s.Name,
            new AudioData(Floats(s.Left), Floats(s.Right)),
            s.Start,
            s.Color
        )
        {
            HeadHandle = Handle(s.HeadLeft, s.HeadRight),
            TailHandle = Handle(s.TailLeft, s.TailRight),
            Id = s.Id,
            GainDB = s.GainDB,
            Pan = s.Pan,
            Muted = s.Muted,
            Solo = s.Solo,
            LaneId = s.LaneId,
            PunchTake = s.PunchTake ?? false,
        };
        // A missing rack counts as empty; the rack must fit EssentialSoundEngine.RackLimit, use
        // unique slot ids, and have each slot pass IsValid.
        var rack = s.Rack ?? [];
        if (
            rack.Count > EssentialSoundEngine.RackLimit
            || rack.Select(x => x.Id).Distinct().Count() != rack.Count
            || !rack.All(x => x.IsValid)
        )
            throw new StudioException(Loc.L("Повреждена цепочка эффектов в проекте."));
        track = track with
        {
            Rack = [.. rack],
            RackBypassed = s.RackBypassed ?? false,
        };
        // Essential sound settings are optional and are checked with IsValid only when present.
        if (s.EssentialSound is { } stored && !stored.IsValid)
            throw new StudioException(
                Loc.L("Повреждены настройки основного звука в проекте.")
            );
        track = track with { EssentialSound = s.EssentialSound };
        // Missing fades default to 0 and missing envelopes to empty arrays rather than default
        // ones, so the validity checks and later code see length 0.
        var fadeIn = s.FadeIn ?? 0;
        var fadeOut = s.FadeOut ?? 0;
        var volumeEnvelope = s.VolumeEnvelope ?? ImmutableArray<AutomationPoint>.Empty;
        var panEnvelope = s.PanEnvelope ?? ImmutableArray<AutomationPoint>.Empty;
        if (
            !double.IsFinite(fadeIn)
            || fadeIn < 0
            || fadeIn > AudioMath.MaximumSeconds
            || !double.IsFinite(fadeOut)
            || fadeOut < 0
            || fadeOut > AudioMath.MaximumSeconds
            || !Automation.IsValid(volumeEnvelope, Automation.VolumeRange)
            || !Automation.IsValid(panEnvelope, Automation.PanRange)
        )
            throw new StudioException(
                Loc.L("Повреждена автоматизация дорожки в проекте.")
            );
        // A curve name that FromRawName doesn't map gives the default curve instead of failing the
        // load.
        track = track with
        {
            FadeInCurve = FadeCurveInfo.FromRawName(s.FadeInCurve) ?? default,
            FadeOutCurve = FadeCurveInfo.FromRawName(s.FadeOutCurve) ?? default
        };
        // Fade lengths go through SetFade instead of being assigned, fade-in first and then
        // fade-out, each call passing null for the other side; the envelopes are assigned
        // afterwards in a with-expression.
        track = track.SetFade(fadeIn, null).SetFade(null, fadeOut) with
        {
            VolumeEnvelope = volumeEnvelope,
            PanEnvelope = panEnvelope,
        };
        // Handle envelopes are kept only when the track has a head or tail handle and both arrays
        // are present; otherwise they are dropped without an error.
        if (track.HeadHandle is not null || track.TailHandle is not null)
        {
            if (s.HandleVolume is { } handleVolume && s.HandlePan is { } handlePan)
            {
                if (!AutomationIsValid(handleVolume, Automation.VolumeRange) || !AutomationIsValid(handlePan, Automation.PanRange))
                    throw new StudioException(Loc.L("Повреждена автоматизация дорожки в проекте."));
                track = track with { HandleEnvelopes = new(handleVolume, handlePan) };
            }
        }
        // Written as a negated <= comparison so that a NaN End also fails the check.
        if(!(track.End <= AudioMath.MaximumSeconds)) throw new StudioException(Loc.L("Длина проекта ограничена 8 минутами."));
        // A per-track byte ceiling on the built track, which includes any handle audio decoded
        // above.
        if(track.Bytes > 184320000L) throw new StudioException(Loc.L("Повреждённая дорожка в проекте."));
        return track;
    }

    /// <summary>
    /// Reads little-endian IEEE floats. On little-endian hosts MemoryMarshal.Cast views the bytes
    /// directly, trimmed to whole 4-byte values, and ToArray copies them; on big-endian hosts each
    /// value is read explicitly. Example: 10 bytes give 2 floats and the last 2 bytes are ignored,
    /// although callers already reject lengths that aren't multiples of 4.
    /// </summary>
    static float[] Floats(ReadOnlyMemory<byte> data)
    {
        float[] floats;
        if (BitConverter.IsLittleEndian)
        {
            floats = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(
                    data.Span[..(data.Length / 4 * 4)]
                )
                .ToArray();
        }
        else
        {
            floats = new float[data.Length / 4];
            for (var i = 0; i < floats.Length; i++)
                floats[i] = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(
                    data.Span[(i * 4)..]
                );
        }
        // The whole result is scanned, so a single NaN or infinity rejects the project.
        if (floats.Any(s => !float.IsFinite(s)))
            throw new StudioException(Loc.L("Некорректные сэмплы в проекте."));
        return floats;
    }

    /// <summary>
    /// Both channels absent means no handle. Exactly one absent, lengths that differ, or lengths
    /// that aren't a nonzero multiple of 4 within the ceiling all throw. Example: 8 left bytes with
    /// no right entry throws rather than giving a one-sided handle.
    /// </summary>
    static AudioData? Handle(ReadOnlyMemory<byte>? left, ReadOnlyMemory<byte>? right)
    {
        if (left is null && right is null)
            return null;
        if (
            left is not { } leftBytes
            || right is not { } rightBytes
            || leftBytes.Length != rightBytes.Length
            || leftBytes.Length % 4 != 0
            || leftBytes.Length == 0
            || leftBytes.Length > 92160000L
        )
            throw new StudioException(Loc.L("Повреждённая дорожка в проекте."));
        return new AudioData(Floats(leftBytes), Floats(rightBytes));
    }

    /// <summary>
    /// These helpers throw DecodeException on a type mismatch instead of converting, so a malformed
    /// value never slips through as a default.
    /// </summary>
    static Dictionary<string, object> Dict(object value) =>
        value as Dictionary<string, object>
        ?? throw new DecodeException("Expected a dictionary.");

    static List<object> Arr(object value) =>
        value as List<object> ?? throw new DecodeException("Expected an array.");

    static object Required(Dictionary<string, object> d, string key) =>
        d.TryGetValue(key, out var value) ? value : throw new DecodeException($"Missing key {key}.");

    /// <summary>
    /// Returns null for a missing key; callers treat null as "not stored" and apply their own
    /// default.
    /// </summary>
    static object? Optional(Dictionary<string, object> d, string key) =>
        d.GetValueOrDefault(key);

    static string Str(object value) =>
        value as string ?? throw new DecodeException("Expected a string.");

    /// <summary>
    /// Integers are accepted as numbers, so a whole value stored as an integer still reads as a
    /// double.
    /// </summary>
    static double Dbl(object value) =>
        value switch
        {
            double d => d,
            long l => l,
            _ => throw new DecodeException("Expected a number."),
        };

    /// <summary>
    /// A double is accepted only if it is integral and its magnitude is below 9e15, which is inside
    /// the range where doubles represent integers exactly and the cast to long can't overflow.
    /// Example: 4.0 gives 4, while 4.5 throws.
    /// </summary>
    static long Int(object value) =>
        value switch
        {
            long l => l,
            double d when d == Math.Floor(d) && Math.Abs(d) < 9e15 => (long)d,
            _ => throw new DecodeException("Expected an integer."),
        };

    /// <summary>
    /// Narrows Int's result, so a color or hum frequency beyond the int range fails as decode data
    /// instead of wrapping.
    /// </summary>
    static int Int32(object value)
    {
        var n = Int(value);
        return n is >= int.MinValue and <= int.MaxValue
            ? (int)n
            : throw new DecodeException("Integer out of range.");
    }

    /// <summary>
    /// Accepts a real boolean or the integers 0 and 1; any other integer, such as 2, throws.
    /// </summary>
    static bool Bool(object value) =>
        value switch
        {
            bool b => b,
            long l when l is 0 or 1 => l == 1,
            _ => throw new DecodeException("Expected a boolean."),
        };

    /// <summary>
    /// Format "D" requires the 36-character hyphenated form without braces, which matches what the
    /// writing overload produces.
    /// </summary>
    static Guid Uuid(object value) =>
        !Guid.TryParseExact(Str(value), "D", out var id)
            ? throw new DecodeException("Invalid UUID.")
            : id;

    /// <summary>
    /// Binary data may come back from the reader either as ReadOnlyMemory&lt;byte&gt; or as byte[];
    /// both are accepted and nothing else is.
    /// </summary>
    static ReadOnlyMemory<byte> Data(object value) =>
        value switch
        {
            ReadOnlyMemory<byte> b => b,
            byte[] b => b,
            _ => throw new DecodeException("Expected data."),
        };

    /// <summary>
    /// An array is valid with at most 2000 points, each with a finite, non-negative time and a
    /// value inside range, and times that never decrease; equal neighbouring times are allowed.
    /// Example: times 0, 1, 1, 2 pass, while 0, 2, 1 fails; an empty array passes.
    /// </summary>
    internal static bool AutomationIsValid(
        System.Collections.Immutable.ImmutableArray<AutomationPoint> points,
        ClosedRange range
    )
    {
        if (points.Length > 2000)
            return false;
        for (var i = 0; i < points.Length; i++)
        {
            var point = points[i];
            if (
                !double.IsFinite(point.Time)
                || point.Time < 0
                || !range.Contains(point.Value)
            )
                return false;
            if (i > 0 && !(points[i - 1].Time <= point.Time))
                return false;
        }
        return true;
    }

    /// <summary>
    /// AsImmutableArray wraps the freshly built array without copying, which is sound here because
    /// nothing else holds a reference to that array.
    /// </summary>
    static System.Collections.Immutable.ImmutableArray<AutomationPoint> Points(object value) =>
        System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
            Arr(value)
                .Select(p =>
                {
                    var d = Dict(p);
                    return new AutomationPoint(Dbl(Required(d, "time")), Dbl(Required(d, "value")));
                })
                .ToArray()
        );

    /// <summary>
    /// Required keys throw when missing. Optional keys become null through OptionalField when
    /// absent but still throw when present with the wrong type, so StoredTrack can tell "not
    /// stored" from zero or false.
    /// </summary>
    static StoredTrack DecodeTrack(object value)
    {
        var d = Dict(value);
        return new StoredTrack
        {
            Id = Uuid(Required(d, "id")),
            Name = Str(Required(d, "name")),
            Left = Data(Required(d, "left")),
            Right = Data(Required(d, "right")),
            Start = Dbl(Required(d, "start")),
            GainDB = Dbl(Required(d, "gainDB")),
            Pan = Dbl(Required(d, "pan")),
            Muted = Bool(Required(d, "muted")),
            Solo = Bool(Required(d, "solo")),
            Color = Int32(Required(d, "color")),
            Rack = Optional(d, "rack") is { } rack
                ? [.. Arr(rack).Select(DecodeSlot)]
                : null,
            RackBypassed = OptionalField<bool>("rackBypassed", Bool),
            EssentialSound = Optional(d, "essentialSound") is { } essential
                ? DecodeEssential(essential)
                : null,
            FadeIn = OptionalField<double>("fadeIn", Dbl),
            FadeOut = OptionalField<double>("fadeOut", Dbl),
            FadeInCurve = Optional(d, "fadeInCurve") is { } fadeInCurve ? Str(fadeInCurve) : null,
            FadeOutCurve = Optional(d, "fadeOutCurve") is { } fadeOutCurve ? Str(fadeOutCurve) : null,
            VolumeEnvelope = OptionalField<System.Collections.Immutable.ImmutableArray<AutomationPoint>>(
                "volumeEnvelope",
                Points
            ),
            PanEnvelope = OptionalField<System.Collections.Immutable.ImmutableArray<AutomationPoint>>(
                "panEnvelope",
                Points
            ),
            LaneId = OptionalField<Guid>("laneID", Uuid),
            HeadLeft = OptionalField<ReadOnlyMemory<byte>>("headLeft", Data),
            HeadRight = OptionalField<ReadOnlyMemory<byte>>("headRight", Data),
            TailLeft = OptionalField<ReadOnlyMemory<byte>>("tailLeft", Data),
            TailRight = OptionalField<ReadOnlyMemory<byte>>("tailRight", Data),
            PunchTake = OptionalField<bool>("punchTake", Bool),
            HandleVolume = OptionalField<System.Collections.Immutable.ImmutableArray<AutomationPoint>>("handleVolume", Points),
            HandlePan = OptionalField<System.Collections.Immutable.ImmutableArray<AutomationPoint>>("handlePan", Points),
        };

        // The local function closes over d, the dictionary of the track being decoded.
        T? OptionalField<T>(string key, Func<object, T> decode)
            where T : struct => Optional(d, key) is { } raw ? decode(raw) : null;
    }

    /// <summary>
    /// An unknown preset name throws. A missing enabled flag means enabled and a missing wet value
    /// means 1; parameter ranges are checked later by EffectSlot.IsValid in Unpack.
    /// </summary>
    static EffectSlot DecodeSlot(object value)
    {
        var d = Dict(value);
        var preset =
            EffectPresetInfo.FromRawName(Str(Required(d, "preset")))
            ?? throw new DecodeException("Unknown effect.");
        var parameters =
            Optional(d, "params") is { } rawParams
                ? Dict(rawParams).ToImmutableSortedDictionary(
                    kv => kv.Key,
                    kv => Dbl(kv.Value)
                )
                : System.Collections.Immutable.ImmutableSortedDictionary<string, double>.Empty;
        return new EffectSlot(
            Uuid(Required(d, "id")),
            preset,
            Optional(d, "enabled") is not { } enabled || Bool(enabled),
            Optional(d, "wet") is { } wet ? Dbl(wet) : 1,
            parameters
        );
    }

    static EssentialAmount DecodeAmount(object value)
    {
        var d = Dict(value);
        return new(Bool(Required(d, "enabled")), Dbl(Required(d, "amount")));
    }

    /// <summary>
    /// The type and EQ preset must map to known values, and every other key except humFrequency is
    /// required. Slot ids are rebuilt as a sorted dictionary keyed like the stored one.
    /// </summary>
    static EssentialSound DecodeEssential(object value)
    {
        var d = Dict(value);
        var type =
            EssentialSoundInfo.SoundTypeFromRawName(Str(Required(d, "type")))
            ?? throw new DecodeException("Unknown sound type.");
        var eqPreset =
            EssentialSoundInfo.DialogueEQFromRawName(Str(Required(d, "eqPreset")))
            ?? throw new DecodeException("Unknown EQ preset.");
        return new EssentialSound(type)
        {
            MatchLoudness = Bool(Required(d, "matchLoudness")),
            TargetLUFS = Dbl(Required(d, "targetLUFS")),
            ReduceNoise = DecodeAmount(Required(d, "reduceNoise")),
            ReduceRumble = DecodeAmount(Required(d, "reduceRumble")),
            RemoveHum = DecodeAmount(Required(d, "removeHum")),
            HumFrequency =
                Optional(d, "humFrequency") is { } hum ? Int32(hum) : null,
            Deess = DecodeAmount(Required(d, "deess")),
            Dynamics = DecodeAmount(Required(d, "dynamics")),
            Eq = DecodeAmount(Required(d, "eq")),
            EqPreset = eqPreset,
            Enhance = DecodeAmount(Required(d, "enhance")),
            Reverb = DecodeAmount(Required(d, "reverb")),
            Panorama = DecodeAmount(Required(d, "panorama")),
            DuckUnderDialogue = Bool(Required(d, "duckUnderDialogue")),
            SlotIds = Dict(Required(d, "slotIDs"))
                .ToImmutableSortedDictionary(
                    kv => kv.Key,
                    kv => Uuid(kv.Value)
                ),
        };
    }

    /// <summary>
    /// All fields are required here; Load checks Lane.IsValid and id uniqueness afterwards.
    /// </summary>
    static Lane DecodeLane(object value)
    {
        var d = Dict(value);
        return new Lane(Str(Required(d, "name")))
        {
            Id = Uuid(Required(d, "id")),
            Color = Int32(Required(d, "color")),
            GainDB = Dbl(Required(d, "gainDB")),
            Pan = Dbl(Required(d, "pan")),
            Muted = Bool(Required(d, "muted")),
            Solo = Bool(Required(d, "solo")),
        };
    }

    /// <summary>
    /// Start and end are read without range checks; Load applies those to the whole marker list.
    /// </summary>
    static SessionMarker DecodeMarker(object value)
    {
        var d = Dict(value);
        var name = Str(Required(d, "name"));
        var start = Dbl(Required(d, "start"));
        var end = Optional(d, "end") is { } rawEnd ? Dbl(rawEnd) : (double?)null;
        return new SessionMarker(name, start, end) { Id = Uuid(Required(d, "id")) };
    }

    /// <summary>
    /// Holds decoded but unvalidated values between DecodeTrack and Unpack. Samples stay as raw
    /// bytes until Floats converts them, and the nullable fields record keys that were absent so
    /// Unpack can supply its defaults.
    /// </summary>
    private sealed class StoredTrack
    {
        public Guid Id;
        public string Name = "";
        public ReadOnlyMemory<byte> Left;
        public ReadOnlyMemory<byte> Right;
        public double Start,
            GainDB,
            Pan;
        public bool Muted,
            Solo;
        public int Color;
        public List<EffectSlot>? Rack;
        public bool? RackBypassed;
        public EssentialSound? EssentialSound;
        public double? FadeIn,
            FadeOut;
        public string? FadeInCurve,
            FadeOutCurve;
        public System.Collections.Immutable.ImmutableArray<AutomationPoint>? VolumeEnvelope,
            PanEnvelope;
        public Guid? LaneId;
        public ReadOnlyMemory<byte>? HeadLeft,
            HeadRight,
            TailLeft,
            TailRight;
        public bool? PunchTake;
        public System.Collections.Immutable.ImmutableArray<AutomationPoint>? HandleVolume, HandlePan;
    }
}
