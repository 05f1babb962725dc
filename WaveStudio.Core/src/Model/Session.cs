/*
 * Holds an immutable audio project: clips (the Track items) placed on lanes, a master gain,
 * markers, tempo and limits on lanes, clips and buffer memory. Each editing method returns a new
 * Session built with `with`, or returns the same instance when the id is unknown or a limit is
 * reached, and reports the outcome through an out parameter or an exception. Mixed renders the
 * project to stereo in a fixed order. It derives overlapping clip pairs, turns them into fade
 * lengths, filters clips by mute and solo, renders each audible clip, and sums them into float
 * buffers in fixed-size blocks. Lane and clip lookups by id are linear scans that return the first
 * match.
 */
namespace WaveStudio.Core.Model;

using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Navigation;

public sealed record Session
{
    /// <summary>
    /// Clips in project order; each refers to its lane through LaneId, and clips whose LaneId
    /// matches no lane are handled by NormalizeLanes.
    /// </summary>
    public ImmutableArray<Track> Tracks { get; init; } = ImmutableArray<Track>.Empty;
    public ImmutableArray<Lane> Lanes { get; init; } = ImmutableArray<Lane>.Empty;
    /// <summary>
    /// Decibels added to every lane's gain in Mixed, so 0 leaves levels unchanged.
    /// </summary>
    public double MasterDB { get; init; }
    public ImmutableArray<SessionMarker> Markers { get; init; } = ImmutableArray<SessionMarker>.Empty;
    public double Tempo { get; init; } = 120;
    public int BeatsPerBar { get; init; } = 4;
    public bool AutoCrossfade { get; init; } = true;
    /// <summary>
    /// 384 MiB, that is 402,653,184 bytes, compared against Bytes plus the size of whatever is
    /// being added.
    /// </summary>
    public const long MemoryLimit = 384L * 1024 * 1024;
    /// <summary>
    /// Length of the scratch gain buffers, so automated clips are mixed in chunks of at most 8192
    /// frames.
    /// </summary>
    private const int GainBlock = 8192;
    public const int MaxLanes = 32;
    public const int MaxClips = 256;

    // Автоматический кроссфейд для каждой пары перекрывающихся клипов одной
    // дорожки.
    public List<Crossfade> Crossfades()
    {
        // Returns an empty list when AutoCrossfade is off, so AutomaticFades then yields no fades
        // either.
        var result = new List<Crossfade>();
        if (!AutoCrossfade)
            return result;
        // Only unmuted clips that are not punch takes and that have a lane take part; a clip whose
        // lane id is missing from Lanes is grouped but never visited below.
        var groups = new Dictionary<Guid, List<(Guid Id, int Start, int End)>>();
        foreach (var track in Tracks)
            if (!track.Muted && !track.PunchTake && track.LaneId is { } laneId)
            {
                if (!groups.TryGetValue(laneId, out var clips))
                    groups[laneId] = clips = new();
                // Positions are in frames: start frame and one past the last frame.
                clips.Add((track.Id, track.StartFrame, track.StartFrame + track.Audio.Count));
            }
        foreach (var lane in Lanes)
        {
            if (!groups.TryGetValue(lane.Id, out var clips) || clips.Count < 2)
                continue;
            // Sorting by start lets the inner loop stop at the first clip that begins at or after
            // the earlier clip's end, because every later clip begins even later.
            var ordered = clips.OrderBy(c => c.Start).ToList();
            for (var index = 0; index < ordered.Count; index++)
            {
                var earlier = ordered[index];
                for (var neighbor = index + 1; neighbor < ordered.Count; neighbor++)
                {
                    var later = ordered[neighbor];
                    if (later.Start >= earlier.End)
                        break; // дальше перекрытий нет
                    // Короткий же трек не маскирует продолжающийся: смешение
                    // имеет смысл только когда ни один из клипов не покрыт
                    // другим полностью.
                    if (earlier.Start < later.Start && earlier.End < later.End)
                        result.Add(new(lane.Id, earlier.Id, later.Id, new(later.Start, earlier.End)));
                }
            }
        }
        return result;
    }

    // На время перехода исходящий клип плавно затухает, входящий — появляется.
    public Dictionary<Guid, AutomaticFade> AutomaticFades()
    {
        var result = new Dictionary<Guid, AutomaticFade>();
        // A clip can appear in several pairs, and on each side it keeps the longest overlap. For
        // example, incoming at 200 and outgoing at 50 gives FadeIn 200 and FadeOut 50.
        foreach (var pair in Crossfades())
        {
            var duration = pair.Duration;
            var previous = result.GetValueOrDefault(pair.Outgoing);
            result[pair.Outgoing] = previous with { FadeOut = Math.Max(previous.FadeOut, duration) };
            var next = result.GetValueOrDefault(pair.Incoming);
            result[pair.Incoming] = next with { FadeIn = Math.Max(next.FadeIn, duration) };
        }
        return result;
    }

    /// <summary>
    /// Moves a lane to a new position; moved is false when the id is unknown or the clamped
    /// position equals the current one.
    /// </summary>
    public Session MoveLane(Guid id, int index, out bool moved)
    {
        moved = false;
        if (LaneIndex(id) is not { } source)
            return this;
        // The index is clamped to 0..Length-1 and read as the final position after removal: for
        // lanes [A,B,C], moving A to 5 gives target 2 and then [B,C,A].
        var target = Math.Min(Lanes.Length - 1, Math.Max(0, index));
        if (target == source)
            return this;
        moved = true;
        var lane = Lanes[source];
        return this with { Lanes = Lanes.RemoveAt(source).Insert(target, lane) };
    }
    public Session MoveLane(Guid id, int index) { return MoveLane(id, index, out _); }
    public double Duration
    {
        get
        {
            // An empty or default array gives 0 rather than negative infinity.
            if (Tracks.IsDefaultOrEmpty)
                return 0;
            var end = double.NegativeInfinity;
            foreach (var track in Tracks)
                end = Math.Max(end, track.End);
            return end;
        }
    }

    // Суммарный размер аудио-буферов всех клипов; вставка сверх MemoryLimit
    // отклоняется.
    public long Bytes
    {
        get
        {
            long total = 0;
            foreach (var track in Tracks)
                total += track.Bytes;
            return total;
        }
    }
    public BeatGrid Grid => new(Tempo, BeatsPerBar);
    /// <summary>
    /// Returns null for a null id or an id not found; otherwise returns the position of the first
    /// match.
    /// </summary>
    public int? TrackIndex(Guid? id)
    {
        if (id is null)
            return null;
        for (var index = 0; index < Tracks.Length; index++)
            if (Tracks[index].Id == id)
                return index;
        return null;
    }
    public Track? TrackWithId(Guid? id) { return TrackIndex(id) is { } index ? Tracks[index] : null; }
    /// <summary>
    /// Replaces the first clip with this id by the result of change; with an unknown id the
    /// delegate is never called.
    /// </summary>
    public Session UpdateTrack(Guid id, Func<Track, Track> change)
    {
        if (TrackIndex(id) is not { } index)
            return this;
        return this with { Tracks = Tracks.SetItem(index, change(Tracks[index])) };
    }
    /// <summary>
    /// Builds a single-clip session for export. All other session settings keep their defaults, and
    /// because Lanes is empty the clip has no lane, so no lane gain, pan or solo applies.
    /// </summary>
    public Session Isolated(Guid id)
    {
        var track = TrackWithId(id);
        // An unknown id gives a completely empty session without markers.
        if (track is null)
            return new();
        track = track with
        {
            Muted = false, Solo = false, GainDB = 0, Pan = 0,
            VolumeEnvelope = ImmutableArray<AutomationPoint>.Empty,
            PanEnvelope = ImmutableArray<AutomationPoint>.Empty,
        };
        // Экспортируется сама дорожка, а не проект целиком: наезжающие друг
        // на друга треки иначе сплошь и рядом пересекаются.
        return new() { Tracks = [track], Markers = Markers };
    }

    public AudioData Mixed(ClosedRange? range = null)
    {
        var duration = Duration;
        // The range is clamped to 0..Duration; frames are counted from the clamped lower bound.
        var lower = Math.Max(0, range?.Lower ?? 0);
        var upper = Math.Min(duration, range?.Upper ?? duration);
        var length = Num.Rounded((upper - lower) * AudioData.SampleRate);
        // Written as a negated test so that a NaN length also throws rather than slipping past.
        if (!(length > 0))
            throw new StudioException(Loc.L("Нет звука для воспроизведения."));
        if (length > AudioMath.MaximumFrames)
            throw new StudioException(Loc.L("Длина проекта ограничена 8 минутами."));
        var frames = (int)length;
        var outLeft = new float[frames];
        var outRight = new float[frames];
        var soloActive = SoloActive;
        // Секунды с нуля проекта переводятся в номер кадра диапазона теми же
        // целыми операциями, что и в клипах.
        var projectStart = Num.RoundToInt(lower * AudioData.SampleRate);
        var automaticFades = AutomaticFades();
        var sources = new List<MixSource>();
        foreach (var track in Tracks)
        {
            // Fade lengths from overlaps are applied to a copy of the clip, so the stored track is
            // left unchanged.
            var audible = automaticFades.TryGetValue(track.Id, out var fade)
                ? track.WithAutomaticFades(fade) : track;
            var lane = LaneFor(audible);
            // While any solo is active, a clip on a lane follows the lane's Solo and ignores its
            // own; only a clip without a lane uses its own Solo.
            if (audible.Muted || lane?.Muted == true || soloActive && !(lane?.Solo ?? audible.Solo))
                continue;
            var busDB = (lane?.GainDB ?? 0) + MasterDB;
            // Offset maps a clip frame to an output frame. For example, with projectStart 1000 and
            // a clip starting at frame 400, offset is -600, first is 600, and with 3000 audio
            // frames and 5000 output frames last is 3000, so clip frames 600..3000 land at output
            // 0..2400.
            var offset = Num.RoundToInt(audible.Start * AudioData.SampleRate) - projectStart;
            var first = Math.Max(0, -offset);
            var last = Math.Min(audible.Audio.Count, frames - offset);
            if (last <= first)
                continue;
            // Rendering happens only for clips that reach the output range, since those outside
            // were skipped just above.
            var rendered = RackRenderer.Render(audible);
            // Decibels to a linear factor: -6 dB gives about 0.501 and 0 dB gives 1.
            var gain = (float)Math.Pow(10, (audible.GainDB + busDB) / 20);
            // Linear balance: a positive pan lowers only the left side, so pan 0.5 gives left 0.5
            // and right 1, and a negative pan lowers only the right; the lane's own pan factors
            // multiply on top.
            var leftGain = gain * (float)(audible.Pan > 0 ? 1.0 - audible.Pan : 1.0)
                * (lane?.LeftPan ?? 1f);
            var rightGain = gain * (float)(audible.Pan < 0 ? 1.0 + audible.Pan : 1.0)
                * (lane?.RightPan ?? 1f);
            sources.Add(new(audible, lane, rendered, busDB, offset, first, last,
                audible.HasAutomation, leftGain, rightGain));
        }

        // Звуковые блоки обрабатываются параллельно и складываются порядком
        // очереди: так результат не зависит от числа потоков. Короткий
        // проект собирается на месте: пул потоков дороже самой работы.
        const int MixBlock = 65536;
        // Rounds up, so 65,537 frames make two blocks, the last one short.
        var blocks = (frames + MixBlock - 1) / MixBlock;
        if (blocks <= 2)
        {
            var leftGains = new float[GainBlock];
            var rightGains = new float[GainBlock];
            for (var index = 0; index < blocks; index++)
                Mix(index, leftGains, rightGains);
        }
        else
            Parallel.For(0, blocks,
                () => (new float[GainBlock], new float[GainBlock]),
                (index, _, buffers) => { Mix(index, buffers.Item1, buffers.Item2); return buffers; },
                _ => { });

        return new(outLeft, outRight);

        // Mixes every source, in list order, into the output frames of one block.
        void Mix(int index, float[] leftGains, float[] rightGains)
        {
            var blockStart = index * MixBlock;
            var blockEnd = Math.Min(frames, blockStart + MixBlock);
            foreach (var source in sources)
            {
                // Narrows the source's frame range to the frames that fall inside this block,
                // expressed in clip frames.
                var first = Math.Max(source.First, blockStart - source.Offset);
                var last = Math.Min(source.Last, blockEnd - source.Offset);
                if (last <= first)
                    continue;
                // Unautomated clips use their two constant channel gains over the whole range at
                // once.
                if (!source.Automated)
                {
                    MixInto(outLeft.AsSpan(first + source.Offset, last - first),
                        source.Audio.Left.AsSpan(first, last - first), source.LeftGain);
                    MixInto(outRight.AsSpan(first + source.Offset, last - first),
                        source.Audio.Right.AsSpan(first, last - first), source.RightGain);
                    continue;
                }
                int end;
                for (var start = first; start < last; start = end)
                {
                    // Chunks are capped at GainBlock because the gain buffers hold no more frames
                    // than that.
                    end = Math.Min(last, start + GainBlock);
                    var count = end - start;
                    // Автоматизация громкости и панорамы даёт усиление каждого
                    // кадра блока.
                    source.Track.ChannelGains(start, end, source.BusDB, source.Lane, leftGains, rightGains);
                    MixInto(outLeft.AsSpan(start + source.Offset, count), source.Audio.Left.AsSpan(start, count), leftGains.AsSpan(0, count));
                    MixInto(outRight.AsSpan(start + source.Offset, count), source.Audio.Right.AsSpan(start, count), rightGains.AsSpan(0, count));
                }
            }
        }
    }

    /// <summary>
    /// Adds input times gain into output. The whole-vector part is done with SIMD and the remainder
    /// with a scalar loop; callers pass spans of equal length, so both casts yield the same number
    /// of vectors.
    /// </summary>
    private static void MixInto(Span<float> output, ReadOnlySpan<float> input, float gain)
    {
        var index = 0;
        if (Vector.IsHardwareAccelerated && output.Length >= Vector<float>.Count)
        {
            var lanes = MemoryMarshal.Cast<float, Vector<float>>(output);
            var source = MemoryMarshal.Cast<float, Vector<float>>(input);
            var scale = new Vector<float>(gain);
            for (var block = 0; block < lanes.Length; block++)
                lanes[block] += source[block] * scale;
            // With a vector width of 8 and 8195 frames, 1024 vectors cover 8192 frames and the
            // loop below adds the last 3.
            index = lanes.Length * Vector<float>.Count;
        }
        for (; index < output.Length; index++)
            output[index] += input[index] * gain;
    }
    /// <summary>
    /// Same as the constant-gain version, but with a separate gain for each frame; gains must be at
    /// least as long as output.
    /// </summary>
    private static void MixInto(Span<float> output, ReadOnlySpan<float> input, ReadOnlySpan<float> gains)
    {
        var index = 0;
        if (Vector.IsHardwareAccelerated && output.Length >= Vector<float>.Count)
        {
            var lanes = MemoryMarshal.Cast<float, Vector<float>>(output);
            var source = MemoryMarshal.Cast<float, Vector<float>>(input);
            var scale = MemoryMarshal.Cast<float, Vector<float>>(gains);
            for (var block = 0; block < lanes.Length; block++)
                lanes[block] += source[block] * scale[block];
            index = lanes.Length * Vector<float>.Count;
        }
        for (; index < output.Length; index++)
            output[index] += input[index] * gains[index];
    }

    // Один исходный клип, нагруженный перед смешиванием: рендеринг и
    // производные данные не зависят ни от времени, ни от буфера вывода.
    private sealed record MixSource(
        Track Track, Lane? Lane, AudioData Audio, double BusDB,
        int Offset, int First, int Last, bool Automated,
        float LeftGain, float RightGain);

    /// <summary>
    /// Checked by the add and duplicate methods against MaxLanes and MaxClips.
    /// </summary>
    public bool CanAddLane => Lanes.Length < MaxLanes;
    public bool CanAddClip => Tracks.Length < MaxClips;
    /// <summary>
    /// Linear scan like TrackIndex: null for a null or unknown id.
    /// </summary>
    public int? LaneIndex(Guid? id)
    {
        if (id is null)
            return null;
        for (var index = 0; index < Lanes.Length; index++)
            if (Lanes[index].Id == id)
                return index;
        return null;
    }
    /// <summary>
    /// Null when the clip has no LaneId or its lane no longer exists.
    /// </summary>
    public Lane? LaneFor(Track track) { return LaneIndex(track.LaneId) is { } index ? Lanes[index] : null; }
    public ImmutableArray<Track> Clips(Guid laneId)
    {
        // OrderBy is stable, so clips with equal starts keep their order in Tracks.
        return Tracks.Where(t => t.LaneId == laneId).OrderBy(t => t.Start).ToImmutableArray();
    }
    // Если в момент позиции клипов нет, одинаково описываем пустую и
    // заполненную площадку.
    public Track? Clip(Guid laneId, double near)
    {
        var clips = Clips(laneId);
        // Among clips covering the position, the one that starts last wins; with no match the
        // lane's earliest clip is returned, and null only for an empty lane.
        return clips.LastOrDefault(c => c.Start <= near && near < c.End) ?? clips.FirstOrDefault();
    }
    /// <summary>
    /// Picks the clip with the largest positive overlap with the range. Because the test uses
    /// &gt;=, ties go to the later clip: for range 2..5, clips 0..3 and 4..8 both overlap by 1 and
    /// 4..8 wins.
    /// </summary>
    public Track? Clip(Guid laneId, ClosedRange overlapping)
    {
        Track? result = null;
        var largest = 0d;
        foreach (var clip in Clips(laneId))
        {
            var overlap = Math.Min(clip.End, overlapping.Upper) - Math.Max(clip.Start, overlapping.Lower);
            if (overlap > 0 && overlap >= largest)
            {
                result = clip;
                largest = overlap;
            }
        }
        return result;
    }

    // Проекты прежней версии без дорожек не открываются, а встраиваются в
    // требуемый вид без отдельного прохода по файлу.
    public bool NeedsLaneNormalization => Tracks.Any(t => !Lanes.Any(l => l.Id == t.LaneId));
    public bool IsMuted(Track track) { return track.Muted || LaneFor(track)?.Muted == true; }
    /// <summary>
    /// Gives each clip without a lane a new lane named after it, appended after the existing lanes
    /// in clip order. The clip's color, mute and solo move to the lane, and the clip's own mute and
    /// solo are cleared.
    /// </summary>
    public Session NormalizeLanes()
    {
        if (!NeedsLaneNormalization)
            return this;
        var tracks = Tracks.ToBuilder();
        var lanes = Lanes.ToBuilder();
        for (var index = 0; index < tracks.Count; index++)
        {
            var track = tracks[index];
            if (lanes.Any(l => l.Id == track.LaneId))
                continue;
            var lane = new Lane(track.Name) { Color = track.Color, Muted = track.Muted, Solo = track.Solo };
            // Gain moves to the lane unless loudness matching is enabled, in which case it stays
            // on the clip.
            if (track.EssentialSound?.MatchLoudness != true)
            {
                lane = lane with { GainDB = track.GainDB };
                track = track with { GainDB = 0 };
            }
            // Pan moves to the lane only when the clip has no pan envelope and no EssentialSound
            // pan; otherwise the clip keeps it.
            if (track.PanEnvelope.IsDefaultOrEmpty && track.EssentialSound?.Pan is null)
            {
                lane = lane with { Pan = track.Pan };
                track = track with { Pan = 0 };
            }
            tracks[index] = track with { Muted = false, Solo = false, LaneId = lane.Id };
            lanes.Add(lane);
        }
        return this with { Tracks = tracks.ToImmutable(), Lanes = lanes.ToImmutable() };
    }
    /// <summary>
    /// The default name is numbered Length+1 and the color cycles through Lane.ColorCount; position
    /// is clamped to 0..Length and defaults to the end.
    /// </summary>
    public Session AddLane(out Guid id, string? name = null, int? color = null, int? position = null)
    {
        var lane = new Lane(name ?? Loc.L("Дорожка {0}", Lanes.Length + 1))
        {
            Color = color ?? Lanes.Length % Lane.ColorCount,
        };
        id = lane.Id;
        return this with
        {
            // Клипы существующих дорожек остаются на своих местах полос. При
            // вставке положение задаёт вызывающий код, например история.
            Lanes = Lanes.Insert(Math.Min(Lanes.Length, Math.Max(0, position ?? Lanes.Length)), lane),
        };
    }
    public Session AddLane(string? name = null, int? color = null, int? position = null) { return AddLane(out _, name, color, position); }
    /// <summary>
    /// Creates a lane with the clip's name and color and appends the clip on it. The out id is the
    /// clip's id, not the lane's; no limits are checked here.
    /// </summary>
    public Session AppendOnNewLane(Track track, out Guid id, int? position = null)
    {
        var session = AddLane(out var laneId, track.Name, track.Color, position);
        id = track.Id;
        return session with { Tracks = session.Tracks.Add(track with { LaneId = laneId }) };
    }
    public Session AppendOnNewLane(Track track, int? position = null) { return AppendOnNewLane(track, out _, position); }

    /// <summary>
    /// Splits a clip at a frame into a head and a tail; second is null when the split is refused.
    /// </summary>
    public Session SplitClip(Guid id, int frame, out Guid? second)
    {
        second = null;
        if (!CanAddClip || TrackIndex(id) is not { } index)
            return this;
        var track = Tracks[index];
        var count = track.Audio.Count;
        // The frame must be strictly inside the clip, from 1 to count-1, so both parts have audio.
        if (frame <= 0 || frame >= count)
            return this;
        // For a clip of 1000 frames split at 400, the tail holds frames 400..1000 and starts
        // 400/SampleRate seconds later, with its automation cropped to match.
        var tail = (track with
        {
            Id = Guid.NewGuid(),
            Name = track.Name + " · 2",
            Start = track.Start + (double)frame / AudioData.SampleRate,
        }).CropAutomation(new FrameRange(frame, count), count)
            .ReplaceAudio(track.Audio.Slice(frame, count), false);
        var head = track.CropAutomation(new FrameRange(0, frame), count)
            .ReplaceAudio(track.Audio.Slice(0, frame), false);
        second = tail.Id;
        // The tail is inserted right after the head, so it keeps the same position in project
        // order.
        return this with { Tracks = Tracks.SetItem(index, head).Insert(index + 1, tail) };
    }
    public Session DuplicateClip(Guid id, out Guid? copyId)
    {
        copyId = null;
        // The copy is counted at full size against MemoryLimit.
        if (!CanAddClip || TrackIndex(id) is not { } index || Bytes + Tracks[index].Bytes > MemoryLimit)
            return this;
        var track = Tracks[index];
        // Копия встаёт в конец заметного куска на той же дорожке.
        var copy = track with
        {
            Id = Guid.NewGuid(),
            Name = track.Name + Loc.L(" · копия"),
            Start = Math.Max(0, Math.Min(track.End, AudioMath.MaximumSeconds - track.Audio.Duration)),
        };
        copyId = copy.Id;
        return this with { Tracks = Tracks.Insert(index + 1, copy) };
    }
    /// <summary>
    /// Copies a lane and all its clips after checking lane, clip and memory limits; copyId is null
    /// when refused.
    /// </summary>
    public Session DuplicateLane(Guid id, out Guid? copyId)
    {
        copyId = null;
        if (LaneIndex(id) is not { } index || Lanes.Length >= MaxLanes)
            return this;
        var clips = Tracks.Where(t => t.LaneId == id).ToList();
        if (Tracks.Length + clips.Count > MaxClips || Bytes + clips.Sum(c => c.Bytes) > MemoryLimit)
            return this;
        // The copy sits right after the original lane and uses the next color in the cycle.
        var copy = Lanes[index] with
        {
            Id = Guid.NewGuid(),
            Name = Lanes[index].Name + Loc.L(" · копия"),
            Color = (Lanes[index].Color + 1) % Lane.ColorCount,
        };
        copyId = copy.Id;
        return this with
        {
            Lanes = Lanes.Insert(index + 1, copy),
            Tracks = Tracks.AddRange(clips.Select(c => c with
            {
                Id = Guid.NewGuid(),
                LaneId = copy.Id,
                Color = copy.Color,
            })),
        };
    }
    /// <summary>
    /// Removes the lane and every clip pointing at it. Clips with this id are removed even if no
    /// lane with it exists.
    /// </summary>
    public Session RemoveLane(Guid id)
    {
        return this with
        {
            Lanes = Lanes.RemoveAll(l => l.Id == id),
            Tracks = Tracks.RemoveAll(t => t.LaneId == id),
        };
    }
    /// <summary>
    /// The clip takes the target lane's color; moved is true even when the clip was already on that
    /// lane.
    /// </summary>
    public Session MoveClip(Guid id, Guid laneId, out bool moved)
    {
        moved = false;
        if (LaneIndex(laneId) is not { } lane || TrackIndex(id) is not { } clip)
            return this;
        moved = true;
        var target = Lanes[lane];
        return this with { Tracks = Tracks.SetItem(clip, Tracks[clip] with { LaneId = target.Id, Color = target.Color }) };
    }
    public Session PasteClip(AudioData audio, Guid? laneId, double time, out Guid id, string? name = null)
    {
        name ??= Loc.L("Фрагмент");
        // NaN, infinite or negative times become 0.
        var where = Math.Max(0, double.IsFinite(time) ? time : 0);
        // The checks run in order: empty audio, length limit, memory, then clip count; the first
        // failure throws.
        if (audio.Count <= 0)
            throw new StudioException(Loc.L("Буфер обмена пуст."));
        if (where + audio.Duration > AudioMath.MaximumSeconds)
            throw new StudioException(Loc.L("Длина проекта ограничена 8 минутами."));
        if (Bytes + audio.Bytes > MemoryLimit)
            throw new StudioException(Loc.L("Недостаточно памяти проекта."));
        if (!CanAddClip)
            throw new StudioException(Loc.L("В проекте может быть до {0} клипов.", MaxClips));

        // With a lane id the lane must still exist, and the clip is added there with the lane's
        // color.
        if (laneId is { } lane)
        {
            if (LaneIndex(lane) is not { } laneIndex)
                throw new StudioException(Loc.L("Дорожка удалена.#lane"));
            var laneTarget = Lanes[laneIndex];
            var laneClip = new Track(name, audio, where, laneTarget.Color) { LaneId = laneTarget.Id };
            id = laneClip.Id;
            return this with { Tracks = Tracks.Add(laneClip) };
        }
        if (Lanes.Length >= MaxLanes)
            throw new StudioException(Loc.L("Можно добавить до {0} дорожек.", MaxLanes));
        // Without a lane id, a new lane is made using the same color rule as AddLane's default.
        var newTrack = new Track(name, audio, where, Lanes.Length % Lane.ColorCount);
        return AppendOnNewLane(newTrack, out id);
    }
    /// <summary>
    /// Exports a single clip only when waveform is set and a clip id is given; otherwise it exports
    /// the lane, or an empty session that keeps the markers.
    /// </summary>
    public Session IsolatedForExport(Guid? clip, Guid? lane, bool waveform)
    {
        if (waveform && clip is { } id)
            return Isolated(id);
        return lane is { } chosen ? IsolatedLane(chosen) : new() { Markers = Markers };
    }
    /// <summary>
    /// Keeps the lane's clips and AutoCrossfade but resets its gain, pan, mute and solo; master
    /// gain and tempo fall back to defaults.
    /// </summary>
    public Session IsolatedLane(Guid id)
    {
        if (LaneIndex(id) is not { } index)
            return new() { Markers = Markers };
        var lane = Lanes[index] with { GainDB = 0, Pan = 0, Muted = false, Solo = false };
        return new()
        {
            Tracks = Tracks.Where(t => t.LaneId == id).ToImmutableArray(),
            Lanes = [lane],
            Markers = Markers,
            AutoCrossfade = AutoCrossfade,
        };
    }
    /// <summary>
    /// A soloed clip on a lane does not count; only lane solo, or solo on a clip without a lane,
    /// enables solo mode.
    /// </summary>
    public bool SoloActive => Lanes.Any(l => l.Solo) || Tracks.Any(t => t.Solo && LaneFor(t) is null);
    /// <summary>
    /// Uses the same rule as the skip test in Mixed; passing soloActive avoids recomputing it for
    /// every clip.
    /// </summary>
    public bool IsAudible(Track track, bool? soloActive = null)
    {
        var lane = LaneFor(track);
        return !track.Muted && lane?.Muted != true && ((soloActive ?? SoloActive) ? lane?.Solo ?? track.Solo : true);
    }
}
