using System;
using System.Collections.Immutable;
using System.Linq;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;

namespace WaveStudio.Core.Recording
{
    /// <summary>
    /// Запись с заменой (punch): новый дубль ложится в дорожку, а старый
    /// материал под ним в той же дорожке и в её ряду заглушается.
    /// </summary>
    public static class SessionRecording
    {
        /// <summary>
        /// Заглушает музыку в округе <paramref name="range"/> в дорожке
        /// <paramref name="id"/> и во всех дорожках её ряда. Если дорожки
        /// с таким идентификатором нет, сессия возвращается без изменений.
        /// Длина дорожек не меняется.
        /// </summary>
        /// <param name="replaced">Хотя бы в одной дорожке материал стал тишиной.</param>
        public static Session PunchOut(this Session session, ClosedRange range, Guid? id, out bool replaced)
        {
            // Cleared before the early return so callers always see false when the track is
            // missing or nothing inside the range was silenced.
            replaced = false;
            Track owner = session.TrackWithId(id);
            if (owner is null)
            {
                return session;
            }

            // Затрагиваются сама дорожка и дорожки того же ряда.
            Guid? lane = session.LaneFor(owner)?.Id;
            ImmutableArray<Track>.Builder tracks = session.Tracks.ToBuilder();
            for (int i = 0; i < tracks.Count; i++)
            {
                // A track is touched only when it is the owner itself or shares the owner's lane;
                // with no lane, only the owner is processed.
                if (tracks[i].Id != id
                    && (lane is null || tracks[i].LaneId != lane))
                {
                    continue;
                }
                // Frames empty means the range misses this track, so its audio stays untouched and
                // replaced is not set by it.
                FrameRange frames = tracks[i].Frames(range);
                if (frames.IsEmpty)
                {
                    continue;
                }
                AudioData audio = tracks[i].Audio;
                // The buffers are cloned before clearing so the original session's audio arrays
                // are never modified by the punch.
                float[] left = (float[])audio.Left.Clone();
                float[] right = (float[])audio.Right.Clone();
                // Only samples inside the frame range become zero; the array length is kept, so
                // track length never changes.
                left.AsSpan(frames.Lower, frames.Count).Clear();
                right.AsSpan(frames.Lower, frames.Count).Clear();
                tracks[i] = tracks[i].ReplaceAudio(new AudioData(left, right));
                replaced = true;
            }

            // When nothing was silenced, the same session instance is returned rather than a
            // rebuilt copy.
            return replaced ? session with { Tracks = tracks.ToImmutable() } : session;
        }

        /// <summary>Заглушает округу в дорожке и её ряду (см. перегрузку с <c>replaced</c>).</summary>
        public static Session PunchOut(this Session session, ClosedRange range, Guid? id)
            => session.PunchOut(range, id, out _);

        /// <summary>
        /// Кладёт дубль <paramref name="take"/>, помеченный как punch, в ряд
        /// дорожки <paramref name="id"/>, предварительно заглушив материал на
        /// его отрезке (<see cref="PunchOut(Session, ClosedRange, Guid?, out bool)"/>).
        /// Если ряда нет, дубль добавляется в новый ряд.
        /// </summary>
        public static Session AddPunchTake(this Session session, Track take, Guid? id, out bool replaced)
        {
            // Silencing happens before the take is added, so the new take itself is never cleared
            // by its own range.
            Session afterPunch = session.PunchOut(new ClosedRange(take.Start, take.End), id, out replaced);
            take = take with { PunchTake = true };
            // The owner is looked up in the original session; the punch keeps track ids, so
            // afterPunch gives the same lane.
            Track owner = session.TrackWithId(id);
            Lane lane = owner is null ? null : afterPunch.LaneFor(owner);
            return lane is not null
                ? afterPunch with { Tracks = afterPunch.Tracks.Add(take with { LaneId = lane.Id, Color = lane.Color }) }
                : afterPunch.AppendOnNewLane(take);
        }

        /// <summary>
        /// После точки <paramref name="origin"/> в проекте есть что слушать:
        /// точка раньше конца сессии и хотя бы одна дорожка не заглушена.
        /// </summary>
        public static bool HasAudibleMaterial(this Session session, double origin)
            => origin < session.Duration && session.Tracks.Any(t => !session.IsMuted(t));

        /// <summary>
        /// То, что звучит во время записи: сведённый проект от точки начала
        /// (с заглушённым окном замены, если оно задано) и метроном.
        /// <para>
        /// Метроном строится заранее на всю длину <paramref name="length"/>,
        /// но не короче сведённого проекта. <c>null</c> — звучать нечему.
        /// </para>
        /// </summary>
        public static AudioData RecordingPlayback(
            this Session session,
            PunchPlan plan,
            double length,
            bool includeProject,
            BeatGrid? clicks)
        {
            // Project audio counts only when requested and something audible remains after the
            // origin.
            bool project = includeProject && session.HasAudibleMaterial(plan.Origin);
            if (!project && clicks is null)
            {
                // Ни проекта, ни метронома.
                return null;
            }

            AudioData result = AudioData.Empty;
            if (project)
            {
                Session playbackSession = session;
                if (plan.Window is { } window)
                {
                    // The punch window is silenced in a copy used only for playback, so the
                    // caller's session keeps its audio.
                    playbackSession = playbackSession.PunchOut(window, plan.Target);
                }
                result = playbackSession.Mixed(new ClosedRange(plan.Origin, session.Duration));
            }
            if (clicks is { } grid)
            {
                // Frame count is length at 48000 Hz, capped at 23,040,000 (480 s), and never below
                // the mixed project length; e.g. length 10 s gives 480,000 frames.
                int frames = System.Math.Max((int)System.Math.Min(
                        Num.Rounded(System.Math.Max(0d, length) * AudioData.SampleRate),
                        AudioMath.MaximumFrames),
                    result.Count);
                float[] left = new float[frames];
                float[] right = new float[frames];
                // Проект — только в своей части; дальше — тишина.
                result.Left.CopyTo(left, 0);
                result.Right.CopyTo(right, 0);
                Metronome.AddClicks(left, right, plan.Origin, grid);
                result = new AudioData(left, right);
            }
            // An empty result, such as a zero-length mix with no clicks, is reported as null.
            return result.Count > 0 ? result : null;
        }
    }
}
