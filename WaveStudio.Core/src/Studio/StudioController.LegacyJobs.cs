/*
 * Runs heavy audio work through the controller's Background helper and then applies the results on
 * return: automatic ducking envelopes, loudness matching, mixdown to a new track, export at
 * markers, and spectral repair. Each job's RunAsync awaits a computation method, then usually
 * calls Checkpoint, assigns a new Session and sets Status. Every job clears Busy when it finishes.
 * Jobs that change existing tracks first compare the live track with the one captured before the
 * work started, so results computed from outdated audio are dropped.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using WaveStudio.App.Infrastructure;
using WaveStudio.Core;
using WaveStudio.Core.Cli;
using WaveStudio.Core.Export;
using WaveStudio.Core.FileIO;
using WaveStudio.Core.Model;
using WaveStudio.Core.Sidecar;
using WaveStudio.Core.Spectral;

namespace WaveStudio.Core.Studio;

public sealed partial class StudioController : ObservableObject, IDisposable
{
    private sealed partial class ed
    {
        internal List<(Guid Id, ImmutableArray<AutomationPoint> Envelope)> ComputeEnvelopes()
        {
            // HoldMS is converted to seconds for SpeechRegions, so 250 ms becomes 0.25.
            var regions = AutoDuck.SpeechRegions(voices, settings.ThresholdDB, settings.HoldMS / 1000d);
            // The speech regions are computed once and shared by every target; each result pairs
            // the target's first item with its keyframes.
            return targets.Select(target => (target.Item1, AutoDuck.Keyframes(regions, target.Item2, target.Item3, settings))).ToList();
        }

        /// <summary>
        /// Drops empty envelopes and results whose track no longer exists in the session.
        /// </summary>
        internal bool TargetsExistingTrack((Guid Id, ImmutableArray<AutomationPoint> Envelope) r) { return !r.Envelope.IsEmpty && ala.session.TrackWithId(r.Id) is not null; }

        internal async Task RunAsync()
        {
            var results = await ala.Background(ComputeEnvelopes);
            // Busy is cleared before filtering, so it is also cleared on the early return below.
            ala.Busy = false;
            var envelopes = results.Where(TargetsExistingTrack).ToList();
            if (envelopes.Count == 0)
            {
                ala.Status = Loc.L("Речь под дорожками не найдена");
                return;
            }
            // Checkpoint is called only when step differs from the controller's editCounter.
            if (step != ala.editCounter)
                ala.Checkpoint(Loc.L("Автоприглушение"));
            var session = ala.session;
            // Updates are folded into a local session, so Session is assigned only once, after
            // every envelope has been applied.
            foreach (var (id, points) in envelopes)
                session = session.UpdateTrack(id, t => t with { VolumeEnvelope = points });
            ala.Session = session;
            ala.ShowEnvelopes = true;
            ala.Status = Loc.L("Автоприглушение: дорожек — {0}", envelopes.Count);
        }
    }

    private sealed class LoudnessMatchJob
    {
        public IReadOnlyDictionary<Guid, LoudnessMatch.Entry> entries;
        public LoudnessTarget target;
        public StudioController owner;
        public List<(Track Track, double? Gain)> jobs;

        internal (Track Track, LoudnessMatch.Entry Entry) PairWithEntry(Track t) { return (t, entries[t.Id]); }

        internal async Task RunAsync()
        {
            try
            {
                var results = await owner.Background(ProcessAll);
                owner.Checkpoint(Loc.L("Сопоставление громкости"));
                var session = owner.session;
                foreach (var (track, output) in results)
                {
                    var current = session.TrackWithId(track.Id);
                    // The output is applied only if the track's Revision, rack contents and rack
                    // bypass flag all still match the captured track, because the processing
                    // depended on them.
                    if (current is not null && current.Revision == track.Revision && current.Rack.SequenceEqual(track.Rack) && current.RackBypassed == track.RackBypassed)
                        session = session.UpdateTrack(track.Id, t => LoudnessMatch.Apply(output, t));
                }
                owner.Session = session;
                owner.Status = Loc.L("Громкость обработана ({0}): дорожек {1}", LoudnessTargetInfo.Title(target), results.Count);
            }
            catch (Exception ex)
            {
                owner.Error = Describe(ex);
            }
            owner.Busy = false;
        }

        /// <summary>
        /// Tracks are processed one after another in list order, all inside the single background
        /// call.
        /// </summary>
        internal List<(Track Track, ValueTuple<AudioData, bool> Output)> ProcessAll() { return jobs.Select(Process).ToList(); }

        /// <summary>
        /// A null Gain is passed to LoudnessMatch.Process unchanged.
        /// </summary>
        internal (Track Track, ValueTuple<AudioData, bool> Output) Process((Track Track, double? Gain) job) { return (job.Item1, LoudnessMatch.Process(job.Item1, target, job.Item2)); }
    }

    private sealed class MixdownJob
    {
        public StudioController owner;
        public Session snapshot;
        public ClosedRange? range;
        public string name;
        public int color;

        internal async Task RunAsync()
        {
            try
            {
                var track = await owner.Background(CreateTrack);
                // The limit is 384 × 1024 × 1024 = 402,653,184 bytes. For example, a 300 MiB
                // session plus a 100 MiB mixdown throws here, before any Checkpoint, and the catch
                // below reports it as Error.
                if (owner.session.Bytes + track.Audio.Bytes > 384L * 1024 * 1024)
                    throw new StudioException(Loc.L("Недостаточно памяти проекта для новой дорожки."));
                owner.Checkpoint(Loc.L("Свести в новую дорожку"));
                // The new track's id comes back through the out parameter and becomes the
                // selection.
                owner.Session = owner.session.AppendOnNewLane(track, out var newId, null);
                owner.SelectedId = newId;
                owner.Status = Loc.L("Сведено в «{0}»: {1}", name, Texts.TimeLabel(track.Audio.Duration));
            }
            catch (Exception ex)
            {
                owner.Error = Describe(ex);
            }
            owner.Busy = false;
        }

        internal Track CreateTrack() { return Mixdown.Track(snapshot, range, name, color); }
    }

    private sealed class MarkerExportJob
    {
        public StudioController owner;
        public Session snapshot;
        public string directory;
        public ExportOptions options;
        public bool replace;

        internal async Task RunAsync()
        {
            try
            {
                var files = await owner.Background(ExportFiles);
                // Trimming the trailing separator first makes GetFileName return the folder's
                // name, so "/out/stems/" yields "stems" instead of an empty string.
                owner.Status = Loc.L("Экспортировано файлов: {0} в «{1}»", files.Count, Path.GetFileName(Path.TrimEndingDirectorySeparator(directory)));
                owner.interaction.Reveal(files);
            }
            catch (Exception ex)
            {
                owner.Error = Describe(ex);
                owner.Status = Loc.L("Ошибка экспорта");
            }
            owner.Busy = false;
        }

        internal List<string> ExportFiles() { return MarkerExport.Export(snapshot, directory, options, replace); }
    }

    private sealed class SpectralRepairJob
    {
        public StudioController owner;
        public Track track;
        public SpectralMask mask;
        public SpectralRepairMode mode;
        public string title;
        public bool painted;
        public bool heal;

        internal async Task RunAsync()
        {
            var audio = await owner.Background(Repair);
            var current = owner.session.TrackWithId(track.Id);
            // If the track was edited or removed during the repair, the result is discarded with
            // no checkpoint or status change.
            if (current is not null && current.Revision == track.Revision)
            {
                owner.Checkpoint(title);
                owner.Session = owner.session.UpdateTrack(track.Id, t => t.ReplaceAudio(audio, false));
                // A painted mask is used up by the repair, so the mask is reset and the selection
                // is cleared.
                if (painted)
                {
                    owner.SpectralMask = new SpectralMask();
                    owner.Selection = null;
                }
                owner.Status = heal ? Loc.L("Область восстановлена по соседним участкам") : title;
            }
            owner.Busy = false;
        }

        /// <summary>
        /// The repair reads the captured track's audio, not the live session.
        /// </summary>
        internal AudioData Repair() { return SpectralRepair.Repair(track.Audio, mask, mode); }
    }
}
