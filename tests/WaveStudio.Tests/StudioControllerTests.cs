/*
 * Each test drives one job of the studio controller the way the window would, and then checks the
 * resulting session, files, settings and status text. Every test creates its own StudioHarness in
 * a using block, so its folder and state are disposed when the test ends. Audio comes from the
 * statically imported helpers (Tone, Noise and Mix) or from files written into the harness folder.
 * The dialogs on h.Dialogs answer file pickers with preset names or a "picked" subfolder. Async
 * commands are awaited before their results are checked, and h.Idle waits for background work that
 * a command does not await.
 */
using System.Text.Json.Nodes;
using WaveStudio.Core;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Diagnostics;
using WaveStudio.Core.Dsp;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Export;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;
using WaveStudio.Core.Settings;
using WaveStudio.Core.Spectral;
using WaveStudio.Core.Studio;
using Xunit;
using static WaveStudio.Tests.StudioHarness;

namespace WaveStudio.Tests;

/// <summary>
/// One job of the StudioController a test, driven as the window drives it, on NullAudioPlatform.
/// </summary>
public class StudioControllerTests
{
    [Fact]
    public async Task OpensAudioFilesOntoLanesOfTheirOwn()
    {
        // Two tones are written as 16-bit WAV files and opened together. The 0.5 s tone must come
        // back as 24000 frames, which pins the sample rate at 48000 frames per second.
        using var h = new StudioHarness();
        AudioIO.Write(Tone(0.5), h.File("a.wav"), ExportFormat.Wav16);
        AudioIO.Write(Tone(0.25), h.File("b.wav"), ExportFormat.Wav16);
        await h.C.Open([h.File("a.wav"), h.File("b.wav")]);
        // Track names are the file names without the extension, and they keep the order in which
        // the files were passed.
        Assert.Equal(["a", "b"], h.C.Session.Tracks.Select(t => t.Name));
        Assert.Equal(2, h.C.Session.Lanes.Length);
        Assert.Equal(24000, h.C.Session.Tracks[0].Audio.Count);
        Assert.Equal("a", h.C.SelectedTrack?.Name);
        Assert.False(h.C.Busy);
        // An import is a change: it marks the project and undoes.
        Assert.True(h.C.Dirty);
        // One undo removes both imported tracks, so the whole multi-file open counts as a single
        // undo step.
        h.C.Undo();
        Assert.Empty(h.C.Session.Tracks);
    }

    [Fact]
    public async Task RefusesAFileOfThreeChannelsAndNamesIt()
    {
        using var h = new StudioHarness();
        // A three-channel WAV is written by hand because the audio writer only produces the
        // formats the studio accepts.
        WriteWav(h.File("three.wav"), channels: 3, frames: 480);
        await h.C.Open([h.File("three.wav")]);
        // The refused file adds no track at all, and the error names the file so the user knows
        // which one failed.
        Assert.Empty(h.C.Session.Tracks);
        Assert.Contains("three.wav", h.C.Error);
    }

    [Fact]
    public async Task StartupOpensTheDemoOrTheGivenFiles()
    {
        using var h = new StudioHarness();
        // The output device is saved before Startup runs, so the check below shows that Startup
        // already knows this device.
        h.C.UpdateSettings(s => s with { OutputDevice = NullAudioPlatform.OutputId });
        await h.C.Startup([], demo: true);
        // The saved device is listed from the start, not only after the list is refreshed.
        Assert.False(h.C.SavedOutputMissing);
        // The demo project brings three tracks, each on its own lane.
        Assert.Equal(3, h.C.Session.Tracks.Length);
        Assert.Equal(3, h.C.Session.Lanes.Length);

        using var g = new StudioHarness();
        AudioIO.Write(Tone(0.1), g.File("take.wav"), ExportFormat.Wav16);
        // When files are given, demo: true is ignored and only the given file is opened.
        await g.C.Startup([g.File("take.wav")], demo: true);
        Assert.Equal("take", Assert.Single(g.C.Session.Tracks).Name);
    }

    [Fact]
    public async Task EditsTheSelectionAndUndoesAndRedoesIt()
    {
        using var h = new StudioHarness();
        h.Load(Tone(1));
        // At 48000 frames per second, 0.25–0.5 s maps to frames 12000 to 24000, the exact slice
        // checked below.
        h.C.SetSelectionBoundary(0.25, 0.5);
        await h.C.Edit(EditAction.Silence);
        Assert.All(h.C.SelectedTrack!.Audio.Left[12000..24000], s => Assert.Equal(0, s));
        Assert.True(h.C.Dirty);
        Assert.Single(h.C.UndoNames);

        h.C.Undo();
        // Frame 18000 sits in the middle of the silenced span, so a nonzero value there shows that
        // undo brought back the original samples.
        Assert.NotEqual(0, h.C.SelectedTrack!.Audio.Left[18000]);
        Assert.Single(h.C.RedoNames);
        h.C.Redo();
        Assert.Equal(0, h.C.SelectedTrack!.Audio.Left[18000]);
    }

    [Fact]
    public async Task AnEditThatNeedsASelectionRefusesWithout()
    {
        using var h = new StudioHarness();
        var clip = h.Load(Tone(1))[0];
        // No selection was set, so Silence is refused. The clip keeps the same AudioData instance
        // and nothing is recorded for undo.
        await h.C.Edit(EditAction.Silence);
        Assert.Equal("Сначала выделите фрагмент в клипе.", h.C.Error);
        Assert.Same(clip.Audio, h.C.SelectedTrack!.Audio);
        Assert.Empty(h.C.UndoNames);
    }

    [Fact]
    public async Task TrimKeepsTheSelectedFramesWhereTheySoundAndDeleteCloses()
    {
        using var h = new StudioHarness();
        h.Load(Tone(1));
        h.C.SetSelectionBoundary(0.25, 0.5);
        await h.C.Edit(EditAction.Trim);
        Assert.Null(h.C.Error);
        // Trim keeps 0.25 s of audio, which is 12000 frames. Start moves to 0.25 so the kept audio
        // still plays at the time it did before.
        Assert.Equal(12000, h.C.SelectedTrack!.Audio.Count);
        Assert.Equal(0.25, h.C.SelectedTrack.Start, 6);

        // This selection is in project time. After the trim the clip spans 0.25–0.5 s, so 0.3–0.35
        // s lies inside it.
        h.C.SetSelectionBoundary(0.3, 0.35);
        await h.C.Edit(EditAction.Delete);
        Assert.Null(h.C.Error);
        // Delete removes 0.05 s, which is 2400 frames: 12000 − 2400 = 9600, and the gap closes up.
        Assert.Equal(9600, h.C.SelectedTrack!.Audio.Count);
    }

    [Fact]
    public async Task CopiesPastesDuplicatesAndRemovesClips()
    {
        using var h = new StudioHarness();
        h.Load(Tone(1));
        h.C.SetSelectionBoundary(0, 0.5);
        h.C.Copy();
        // The copied range 0–0.5 s holds 24000 frames.
        Assert.Equal(24000, h.C.Clipboard!.Count);
        // Clearing the selected clip and lane makes Paste place the copy at the cursor (0.75 s)
        // rather than into a selection.
        h.C.SelectedId = null;
        h.C.SelectedLaneId = null;
        h.C.Seek(0.75);
        h.C.Paste();
        Assert.Equal(2, h.C.Session.Tracks.Length);
        Assert.Equal(0.75, h.C.SelectedTrack!.Start);

        h.C.DuplicateClip();
        Assert.Equal(3, h.C.Session.Tracks.Length);
        h.C.RemoveClip();
        Assert.Equal(2, h.C.Session.Tracks.Length);
        // Three undo entries remain, for paste, duplicate and remove. Copy adds none.
        Assert.Equal(3, h.C.UndoNames.Length);
    }

    [Fact]
    public async Task MarkersAreAddedNamedVisitedAndExported()
    {
        using var h = new StudioHarness();
        h.Load(Tone(1));
        // A marker added while a range is selected stores the range (0.2–0.6 s). The marker added
        // after ClearSelection stores only a point, so its End is null.
        h.C.SetSelectionBoundary(0.2, 0.6);
        h.C.AddMarker();
        h.C.ClearSelection();
        h.C.Seek(0.8);
        h.C.AddMarker();
        var range = h.C.Session.Markers[0];
        Assert.Equal(0.6, range.End);
        Assert.Null(h.C.Session.Markers[1].End);
        h.C.RenameMarker(range.Id, "Intro");
        // Going to a range marker restores the marker's range as the selection.
        h.C.GoToMarker(h.C.Session.Markers[0]);
        Assert.Equal(new ClosedRange(0.2, 0.6), h.C.Selection);

        await h.C.ExportMarkerRanges();
        var file = Assert.Single(Directory.GetFiles(Path.Combine(h.Folder, "picked")));
        // Range exports are numbered and named after the marker, so the first range renamed Intro
        // becomes "01 Intro.wav". Its 0.4 s span is 19200 frames.
        Assert.Equal("01 Intro.wav", Path.GetFileName(file));
        Assert.Equal(19200, AudioIO.Read(file).Count);
        Assert.Equal([file], h.Dialogs.Revealed);

        await h.C.ExportMarkerCsv();
        // The CSV file name comes from the default project title, which has not been changed in
        // this test.
        Assert.Contains("Intro", File.ReadAllText(h.File("Новый проект.csv")));
        h.C.RemoveMarker(range.Id);
        Assert.Single(h.C.Session.Markers);
    }

    [Fact]
    public void LanesAreAddedRenamedReorderedDuplicatedAndRemoved()
    {
        using var h = new StudioHarness();
        var first = h.Load(Tone(0.1))[0].LaneId!.Value;
        h.C.NewLane();
        var second = h.C.SelectedLaneId!.Value;
        // A whitespace-only name is ignored. It adds no undo entry, and the list of undo names
        // below has only one rename in it.
        h.C.RenameLane(second, "  ");
        h.C.RenameLane(second, "Voice");
        Assert.Equal("Voice", h.C.SelectedLane!.Name);

        h.C.BeginLaneDrag(second);
        // Dragging the second lane upward and ending the drag moves it above the first lane, and
        // this counts as one reorder step.
        h.C.DragLane(second, -50, 50);
        h.C.EndLaneDrag();
        Assert.Equal([second, first], h.C.Session.Lanes.Select(l => l.Id));

        h.C.SetLaneColor(first, 5);
        // A lane's color is applied to every clip on that lane.
        Assert.All(h.C.Session.Tracks, t => Assert.Equal(5, t.Color));
        h.C.DuplicateLane(first);
        Assert.Equal(3, h.C.Session.Lanes.Length);
        // Duplicating the empty first lane adds a lane but no track, so the track count stays at
        // 2.
        Assert.Equal(2, h.C.Session.Tracks.Length);
        h.C.RemoveLane(second);
        Assert.DoesNotContain(h.C.Session.Lanes, l => l.Id == second);
        // Each lane operation adds exactly one named undo entry, in the order the operations were
        // made.
        Assert.Equal(["Новая дорожка", "Название дорожки", "Порядок дорожек", "Цвет дорожки", "Копия дорожки", "Удаление дорожки"], h.C.UndoNames.ToArray());
    }

    [Fact]
    public void ANewLaneBeyondThirtyTwoIsRefused()
    {
        using var h = new StudioHarness();
        // Thirty-two new lanes on an empty session reach the limit without an error. The 33rd
        // request is refused and the lane count stays at 32.
        for (var i = 0; i < 32; i++) h.C.NewLane();
        Assert.Null(h.C.Error);
        h.C.NewLane();
        Assert.Equal("Можно добавить до 32 дорожек.", h.C.Error);
        Assert.Equal(32, h.C.Session.Lanes.Length);
    }

    [Fact]
    public async Task AppliesAnEffectAndFlattensTheRack()
    {
        using var h = new StudioHarness();
        h.Load(Tone(1));
        // Frame 6000 (0.125 s) lies inside the 0–0.25 s selection that is inverted next.
        var sample = h.C.SelectedTrack!.Audio.Left[6000];
        h.C.SetSelectionBoundary(0, 0.25);
        await h.C.ApplyEffect(EffectPreset.Invert);
        Assert.Equal(-sample, h.C.SelectedTrack!.Audio.Left[6000]);
        // Frame 30000 is outside the selection. It is expected to be untouched and equal to the
        // value read at frame 6000, to five decimals.
        Assert.Equal(sample, h.C.SelectedTrack.Audio.Left[30000], 5);

        h.C.AddRackEffect(EffectPreset.Invert);
        Assert.Single(h.C.SelectedTrack!.Rack);
        // Flattening renders the rack's Invert into the audio and empties the rack. Inverting
        // twice brings frame 6000 back to its original value.
        await h.C.FlattenRack();
        Assert.Empty(h.C.SelectedTrack!.Rack);
        Assert.Equal(sample, h.C.SelectedTrack.Audio.Left[6000]);
    }

    [Fact]
    public async Task AnEffectOutsideTheClipIsRefused()
    {
        using var h = new StudioHarness();
        h.Load(Tone(0.5));
        // The range 2–3 s lies beyond the end of the 0.5 s clip, so the effect is refused with an
        // error.
        h.C.Selection = new ClosedRange(2, 3);
        await h.C.ApplyEffect(EffectPreset.Invert);
        Assert.Equal("Выделите фрагмент внутри выбранного клипа.", h.C.Error);
    }

    [Fact]
    public void FavoritesAreSavedAppliedRenamedAndDeleted()
    {
        using var h = new StudioHarness();
        var clips = h.Load(Tone(0.1), Tone(0.1));
        h.C.AddRackEffect(EffectPreset.Invert);
        h.C.OpenEffectsSheet(EffectsSheet.SaveFavorite);
        // A name made only of whitespace is rejected. The save sheet stays open so a name can be
        // entered again.
        h.C.ConfirmSaveFavorite(" \t");
        Assert.Equal(EffectsSheet.SaveFavorite, h.C.EffectsSheet);
        h.C.ConfirmSaveFavorite("Flip");
        Assert.Null(h.C.EffectsSheet);
        var favorite = Assert.Single(h.C.Favorites);
        // Saving a favorite writes it to the favorites file right away.
        Assert.True(File.Exists(h.Paths.Favorites));

        h.C.SelectClip(clips[1].Id);
        // Applying the favorite to the second clip copies the saved rack, with its single Invert,
        // onto that clip.
        h.C.ApplyFavorite(favorite);
        Assert.Equal(EffectPreset.Invert, Assert.Single(h.C.SelectedTrack!.Rack).Preset);
        h.C.RenameFavorite(favorite.Id, "Flipped");
        // The rename is read back through a new FavoritesStore, which shows it was written to disk
        // and not only kept in memory.
        Assert.Equal("Flipped", new FavoritesStore(h.Paths.Favorites).Load().Single().Name);
        h.C.DeleteFavorite(favorite.Id);
        Assert.Empty(h.C.Favorites);
    }

    [Fact]
    public async Task BatchRunsTheClipsChainOverChosenFiles()
    {
        using var h = new StudioHarness();
        AudioIO.Write(Tone(0.2), h.File("in.wav"), ExportFormat.Wav16);
        var source = AudioIO.Read(h.File("in.wav"));
        h.Load(Tone(0.1));
        h.C.AddRackEffect(EffectPreset.Invert);
        h.C.OpenEffectsSheet(EffectsSheet.Batch);
        // A batch cannot start until it has both input files and an output folder.
        Assert.False(h.C.CanStartBatch);
        h.Dialogs.FilesToOpen = [h.File("in.wav")];
        // The preset FilesToOpen answers AddFiles. ChooseFolder is answered with the harness's
        // "picked" subfolder.
        await h.C.Batch!.AddFiles();
        await h.C.Batch.ChooseFolder();
        Assert.True(h.C.CanStartBatch);
        await h.C.StartBatch();

        var written = Assert.Single(h.C.Batch.Report!.Written);
        Assert.Equal(Path.Combine(h.Folder, "picked"), Path.GetDirectoryName(written));
        // The batch runs the selected clip's rack (Invert) over the input file. Three decimals
        // allow for rounding in the 16-bit output.
        Assert.Equal(-source.Left[1000], AudioIO.Read(written).Left[1000], 3);
    }

    [Fact]
    public async Task LearnsNoiseAndReducesIt()
    {
        using var h = new StudioHarness();
        var noise = Noise(2, 0.05);
        h.Load(Mix(noise, Tone(2, 440, 0.3)));
        // Without a learned noise profile, reduction is refused.
        await h.C.ReduceNoise();
        Assert.Equal("Сначала выделите чистый шум и нажмите «Запомнить шум».", h.C.Error);

        h.Load(noise);
        h.C.SetSelectionBoundary(0, 0.01);
        await h.C.LearnNoise();
        // A 0.01 s sample is shorter than the 0.05 s minimum, so learning is refused.
        Assert.Equal("Выделите фрагмент шума длительностью не менее 0,05 секунды.", h.C.Error);
        h.C.SetSelectionBoundary(0, 1);
        await h.C.LearnNoise();
        Assert.True(h.C.CanReduceNoise);
        h.C.NoiseStrength = 1;
        h.C.SelectAll();
        // At full strength over the whole clip, the RMS level over the same span must fall to less
        // than half of the noise's RMS.
        await h.C.ReduceNoise();
        Assert.True(Rms(h.C.SelectedTrack!.Audio.Left, 24000, 48000) < Rms(noise.Left, 24000, 48000) / 2);
    }

    [Fact]
    public async Task AttenuatesASpectralRectangle()
    {
        using var h = new StudioHarness();
        h.Load(Mix(Tone(2, 1000, 0.3), Tone(2, 6000, 0.3)));
        h.C.SpectralView = true;
        h.C.SetSelectionBoundary(0.5, 1.5);
        // In spectral view, a time-only selection is not enough. A frequency band, brush or lasso
        // area is required.
        await h.C.RepairArea(heal: false);
        Assert.Equal("В режиме «Спектр» выделите область прямоугольником, кистью или лассо.", h.C.Error);

        h.C.Error = null;
        // Setting the frequency band turns the time selection into a rectangle of 0.5–1.5 s by
        // 5000–7000 Hz.
        h.C.FreqSelection = new ClosedRange(5000, 7000);
        Assert.True(h.C.HasSpectralSelection);
        await h.C.RepairArea(heal: false);
        Assert.Null(h.C.Error);
        var left = h.C.SelectedTrack!.Audio.Left;
        // The 6000 Hz tone inside the band is cut to below 0.03, while the 1000 Hz tone outside it
        // keeps its 0.3 level.
        Assert.True(Magnitude(left, 40000, 16000, 6000) < 0.03);
        Assert.Equal(0.3, Magnitude(left, 40000, 16000, 1000), 1);
        // Clear mask drops the band too: no rectangle is left to act on.
        h.C.ClearSpectralMask();
        Assert.False(h.C.HasSpectralSelection);
    }

    [Fact]
    public async Task PaintsABrushMaskOnTheSpectrogramAndHealsIt()
    {
        using var h = new StudioHarness();
        var clip = h.Load(Mix(Tone(2, 1000, 0.3), Tone(2, 6000, 0.3)))[0];
        h.C.SpectralView = true;
        h.C.TimelineTool = TimelineTool.Select;
        h.C.SpectralTool = SpectralTool.Brush;
        h.C.FreqSelection = new ClosedRange(5000, 7000);
        foreach (var time in new[] { 0.9, 1.0, 1.1 })
            h.C.ClipDragChanged(new ClipPointer(clip.Id, 0.9, time, (time - 0.9) * 100, 0, 134, null,
                6000, 6000, false, 0.01, 0.01, false));
        h.C.ClipDragEnded();
        Assert.True(h.C.SpectralMaskActive);
        // Ending the stroke turns it into a mask. The rectangle band is cleared and the time
        // selection is widened to cover the whole stroke.
        Assert.Null(h.C.FreqSelection);
        Assert.True(h.C.Selection is { Lower: < 0.9, Upper: > 1.1 });

        await h.C.RepairArea(heal: true);
        Assert.Null(h.C.Error);
        // Healing the masked area changes the clip's audio, which shows up as a new Revision.
        Assert.NotEqual(clip.Revision, h.C.SelectedTrack!.Revision);
        h.C.ClearSpectralMask();
        Assert.False(h.C.SpectralMaskActive);
    }

    [Fact]
    public async Task ScansForClicksAndFixesThem()
    {
        using var h = new StudioHarness();
        // With no clip loaded, the scan is refused.
        await h.C.ScanDiagnostics();
        Assert.Equal("Выберите клип для сканирования.", h.C.Error);
        h.C.Error = null;

        var audio = Tone(1, 200, 0.1);
        // Spikes of 0.9 on a 0.1 tone are placed at 0.25, 0.5 and 0.75 s. The findings follow that
        // order, so Findings[1] is the spike at frame 24000.
        foreach (var at in new[] { 12000, 24000, 36000 }) audio.Left[at] = audio.Right[at] = 0.9f;
        h.Load(audio);
        h.C.Diagnostics.Kind = DiagnosticKind.Clicks;
        await h.C.ScanDiagnostics();
        Assert.Equal(3, h.C.Diagnostics.Findings.Length);
        // Fixing one leaves the other two listed and fixable without a rescan.
        h.C.SelectFindings([h.C.Diagnostics.Findings[1].Id]);
        await h.C.FixDiagnostics(all: false);
        Assert.Null(h.C.Error);
        Assert.Equal(2, h.C.Diagnostics.Findings.Length);
        // Once the chosen finding is repaired the selection is empty, so there is nothing selected
        // left to repair.
        Assert.False(h.C.CanFixSelectedFindings);
        Assert.True(Math.Abs(h.C.SelectedTrack!.Audio.Left[24000]) < 0.5);
        await h.C.FixDiagnostics(all: true);
        Assert.Null(h.C.Error);
        Assert.False(h.C.CanFixAllFindings);
        Assert.True(Math.Abs(h.C.SelectedTrack!.Audio.Left[36000]) < 0.5);

        // Deleting silence counts the cuts made: a pause shorter than the one kept is not cut.
        var gaps = Tone(4, 200, 0.3);
        // The 4 s tone (192000 frames) gets a 1 s gap from frame 48000 and a 0.5 s gap from frame
        // 120000. Both are longer than the 0.3 s minimum, so both are found.
        Array.Clear(gaps.Left, 48000, 48000); Array.Clear(gaps.Right, 48000, 48000);
        Array.Clear(gaps.Left, 120000, 24000); Array.Clear(gaps.Right, 120000, 24000);
        h.Load(gaps);
        h.C.Diagnostics.Kind = DiagnosticKind.Silence;
        h.C.Diagnostics.SilenceMinDuration = 0.3;
        h.C.Diagnostics.SilenceDelete = true;
        h.C.Diagnostics.SilenceKeepPause = 0.6;
        await h.C.ScanDiagnostics();
        Assert.Equal(2, h.C.Diagnostics.Findings.Length);
        await h.C.FixDiagnostics(all: true);
        // With a 0.6 s pause kept, only the 1 s gap is cut. The 0.5 s gap is already shorter than
        // the pause, so the status reports one removed span.
        Assert.Equal("Удалено: 1 участков", h.C.Status);
        Assert.Empty(h.C.Diagnostics.Findings);
    }

    [Fact]
    public async Task AClippingFixWithHeadroomLeavesTheRestFixable()
    {
        using var h = new StudioHarness();
        var audio = Tone(4);
        var (from, to) = (2 * AudioData.SampleRate, 3 * AudioData.SampleRate);
        // The third second is tripled and clamped to ±0.999, which creates flat runs of equal
        // samples at the clamp level.
        for (var i = from; i < to; i++) audio.Left[i] = audio.Right[i] = Math.Clamp(audio.Left[i] * 3, -0.999f, 0.999f);
        h.Load(audio);
        h.C.Diagnostics.Kind = DiagnosticKind.Clipping;
        h.C.Diagnostics.DeclipHeadroomDB = -6;
        await h.C.ScanDiagnostics();
        // The first fix lowers the range; the second finds the other runs where they now sit.
        h.C.SelectFindings([h.C.Diagnostics.Findings[0].Id]);
        await h.C.FixDiagnostics(all: false);
        // The first repair applies the −6 dB headroom to the chosen run. The repair-all call must
        // still find the remaining runs at their lowered level and repair them.
        await h.C.FixDiagnostics(all: true);
        Assert.Null(h.C.Error);
        var left = h.C.SelectedTrack!.Audio.Left;
        // The check passes only if no two equal neighbouring samples above 0.4 remain anywhere in
        // the tripled second.
        Assert.DoesNotContain(Enumerable.Range(from, to - from), i => left[i] == left[i + 1] && Math.Abs(left[i]) > 0.4);
    }

    [Fact]
    public async Task SwapsChannelsAndGeneratesToneAndNoiseTracks()
    {
        using var h = new StudioHarness();
        h.Load(new AudioData([0.5f, 0.5f], [-0.5f, -0.5f]));
        // Swap exchanges the two sides, so the left channel now holds the old right value of −0.5.
        await h.C.ApplyChannelOperation(ChannelOperation.Swap);
        Assert.Equal(-0.5f, h.C.SelectedTrack!.Audio.Left[0]);

        h.C.Diagnostics.ToneDuration = 0;
        // A zero duration is refused before anything is generated.
        await h.C.GenerateTone();
        Assert.Equal("Укажите длительность больше нуля.", h.C.Error);
        h.C.Diagnostics.ToneDuration = 0.5;
        await h.C.GenerateTone();
        Assert.Equal(24000, h.C.SelectedTrack!.Audio.Count);
        h.C.Diagnostics.NoiseDuration = 0.25;
        await h.C.GenerateNoise();
        Assert.Equal(12000, h.C.SelectedTrack!.Audio.Count);
        // The tone and the noise each go onto a new lane, which gives three lanes in total.
        Assert.Equal(3, h.C.Session.Lanes.Length);
    }

    [Fact]
    public async Task InsertsSilenceAtTheCursor()
    {
        using var h = new StudioHarness();
        h.Load(Tone(1));
        h.C.Seek(0.5);
        h.C.Diagnostics.SilenceDuration = 0.25;
        // Inserting 0.25 s (12000 frames) at 0.5 s lengthens the clip to 48000 + 12000 = 60000
        // frames and selects the inserted span.
        await h.C.InsertSilence();
        Assert.Null(h.C.Error);
        Assert.Equal(60000, h.C.SelectedTrack!.Audio.Count);
        Assert.Equal(new ClosedRange(0.5, 0.75), h.C.Selection);
    }

    [Fact]
    public async Task DoublesTheSpeed()
    {
        using var h = new StudioHarness();
        h.Load(Tone(1));
        h.C.OpenTimePitch();
        h.C.TimeRate = 2;
        await h.C.ApplyTimePitch();
        Assert.Null(h.C.Error);
        // Rate 2 halves the length: 48000 frames become 24000. Applying the change also closes the
        // time and pitch panel.
        Assert.Equal(24000, h.C.SelectedTrack!.Audio.Count);
        Assert.False(h.C.ShowTimePitch);
    }

    [Fact]
    public async Task MatchesClipLoudnessToTheTarget()
    {
        using var h = new StudioHarness();
        var clips = h.Load(Tone(1, 440, 0.5), Tone(1, 440, 0.1));
        h.C.ShowMatchLoudness = true;
        // Loudness rows are measured in the background and show "…" until they are ready, so the
        // test waits for Idle first.
        await h.Idle();
        Assert.DoesNotContain(h.C.MatchLoudnessRows, row => row.Lufs == "…");
        h.C.MatchTarget = LoudnessTarget.Streaming;
        await h.C.ApplyMatchLoudness();
        Assert.False(h.C.ShowMatchLoudness);
        foreach (var clip in clips)
            Assert.Equal(-14 - clip.Audio.Integrated()!.Value, h.C.Session.TrackWithId(clip.Id)!.GainDB, 1);
    }

    [Fact]
    public async Task DucksMusicUnderTheVoice()
    {
        using var h = new StudioHarness();
        var voice = new AudioData(new float[96000], new float[96000]);
        // The voice is silent except for 0.5 s of noise starting at frame 48000, which is 1.0 s.
        Noise(0.5, 0.5).Left.CopyTo(voice.Left, 48000);
        Noise(0.5, 0.5).Right.CopyTo(voice.Right, 48000);
        var music = h.Load(Tone(2, 220, 0.3))[0];
        await h.C.ConfirmAutoDuck(new AutoDuckSettings(), null);
        // With only the music on the session, there is no speech to duck under, so the command is
        // refused.
        Assert.Equal("Нет дорожек с речью для автоприглушения.", h.C.Error);

        h.C.Session = h.C.Session.AppendOnNewLane(new Track("Voice", voice));
        h.C.SelectClip(music.Id);
        await h.C.ConfirmAutoDuck(new AutoDuckSettings(), null);
        var envelope = h.C.Session.TrackWithId(music.Id)!.VolumeEnvelope;
        Assert.Equal(-15, envelope.Min(p => p.Value));
        // The music's volume envelope reaches its −15 dB minimum around 1 s, where the voice
        // begins.
        Assert.Contains(envelope, p => p.Value == -15 && p.Time is > 0.9 and < 1.1);
    }

    [Fact]
    public async Task EssentialSoundSetsTheTypeAndMatchesLoudness()
    {
        using var h = new StudioHarness();
        var clip = h.Load(Tone(1, 440, 0.05))[0];
        await h.C.SetEssentialType(SoundType.Dialogue);
        Assert.Null(h.C.Error);
        Assert.Equal(SoundType.Dialogue, h.C.SelectedTrack!.EssentialSound?.Type);
        // Choosing Dialogue sets the gain so the clip reaches −16 LUFS, and the inspector switches
        // to tab 3.
        Assert.Equal(-16 - clip.Audio.Integrated()!.Value, h.C.SelectedTrack.GainDB, 1);
        Assert.Equal(3, h.C.InspectorTab);

        await h.C.ResetEssentialSound();
        Assert.Null(h.C.SelectedTrack!.EssentialSound);
    }

    [Fact]
    public async Task ExportsTheMixAsWavAtThePeakTarget()
    {
        using var h = new StudioHarness();
        h.Load(Tone(1, 440, 0.25));
        h.C.OpenExport();
        h.C.ExportFormat = ExportFormat.Wav16;
        await h.C.Export();
        Assert.False(h.C.ShowExport);
        var written = AudioIO.Read(h.File("Новый проект.wav"));
        Assert.Equal(48000, written.Count);
        // The mix is normalized so that its peak is −1 dBFS, since 20·log10(peak) ≈ −1.
        Assert.Equal(-1, 20 * Math.Log10(written.Peak), 1);
        // The chosen export format is saved to the settings file as "wav16".
        Assert.Equal("wav16", StudioSettings.Load(h.Paths.Settings).ExportFormat);
    }

    [Fact]
    public async Task ExportsToALoudnessTarget()
    {
        using var h = new StudioHarness();
        h.Load(Tone(3, 440, 0.05));
        h.C.ExportLoudness = LoudnessTarget.Ebu;
        await h.C.Export();
        // With the EBU target, the exported file measures −23 LUFS integrated, within rounding.
        Assert.Equal(-23, AudioIO.Read(h.File("Новый проект.wav")).Integrated()!.Value, 0);
    }

    [Fact]
    public async Task ExportsOnlyTheSelectionOrTheSelectedLane()
    {
        using var h = new StudioHarness();
        var clips = h.Load(Tone(1), Tone(2));
        h.C.SetSelectionBoundary(0.25, 0.75);
        Assert.True(h.C.CanExportSelection && h.C.CanExportSelectedTrack);
        h.C.ExportSelection = true;
        h.Dialogs.SaveName = "part.wav";
        await h.C.Export();
        // Exporting only the selection writes 0.25–0.75 s, which is 24000 frames.
        Assert.Equal(24000, AudioIO.Read(h.File("part.wav")).Count);

        h.C.ExportSelection = false;
        h.C.ExportSelectedTrack = true;
        h.C.SelectLane(clips[0].LaneId!.Value);
        h.Dialogs.SaveName = "lane.wav";
        await h.C.Export();
        // Exporting only the selected lane writes just the 1 s clip (48000 frames), without the 2
        // s clip on the other lane.
        Assert.Equal(48000, AudioIO.Read(h.File("lane.wav")).Count);
    }

    [Fact]
    public async Task ExportsAiffAndFlac()
    {
        using var h = new StudioHarness();
        h.Load(Tone(0.5));
        foreach (var (format, name) in new[] { (ExportFormat.Aiff24, "mix.aiff"), (ExportFormat.Flac, "mix.flac") })
        {
            // Chosen in Settings, the format reaches the export and stays the stored one after it.
            h.C.UpdateSettings(s => s.WithExportOptions(s.ExportOptions with { Format = format }));
            h.Dialogs.SaveName = name;
            await h.C.Export();
            Assert.Null(h.C.Error);
            Assert.Equal(format, h.C.Settings.ExportOptions.Format);
            Assert.Equal(24000, AudioIO.Read(h.File(name)).Count);
        }
    }

    [Fact]
    public async Task SavesAProjectAndOpensItAgain()
    {
        using var h = new StudioHarness();
        h.Load(Tone(0.5), Tone(0.25));
        h.Dialogs.SaveName = "song.wavestudio";
        // SaveProject returns true once the file is written. The title comes from the file name,
        // and the project is no longer dirty.
        Assert.True(await h.C.SaveProject());
        Assert.Equal("song", h.C.Title);
        Assert.False(h.C.Dirty);
        await h.C.NewProject();
        Assert.Empty(h.C.Session.Tracks);

        await h.C.Open([h.File("song.wavestudio")]);
        // Reopening the project restores both clips at their original lengths of 0.5 s and 0.25 s.
        Assert.Equal([24000, 12000], h.C.Session.Tracks.Select(t => t.Audio.Count));
        Assert.Equal(h.File("song.wavestudio"), h.C.ProjectPath);
        // Recent documents store the full path, and the newest entry comes first.
        Assert.Equal(Path.GetFullPath(h.File("song.wavestudio")), h.C.RecentDocuments[0]);
    }

    [Fact]
    public async Task ARecentDocumentThatIsGoneIsDroppedFromTheList()
    {
        var folder = Directory.CreateTempSubdirectory("wavestudio-sc").FullName;
        var missing = Path.Combine(folder, "gone.wavestudio");
        // The recent list is written into the folder before the harness is created, so the
        // controller loads this list at startup.
        File.WriteAllText(Path.Combine(folder, "Recent.json"), new JsonArray(missing).ToJsonString());
        using var h = new StudioHarness(folder);
        Assert.Equal(missing, Assert.Single(h.C.RecentDocuments));
        await h.C.OpenRecent(missing);
        Assert.Equal("Файл «gone.wavestudio» не найден.", h.C.Error);
        // Opening a recent entry whose file no longer exists reports the missing file and removes
        // it from the list.
        Assert.Empty(h.C.RecentDocuments);
    }

    [Fact]
    public async Task ALaterControllerRestoresTheRecoveryCopy()
    {
        var folder = Directory.CreateTempSubdirectory("wavestudio-sc").FullName;
        // This harness is not in a using block because it must be disposed right after the
        // autosave, before the second harness opens the same folder.
        var first = new StudioHarness(folder);
        var clip = first.Load(Tone(0.5))[0];
        first.C.SetClipGain(clip.Id, -6);
        first.C.Autosave();
        // Idle waits for the background autosave to finish writing before the first instance is
        // disposed.
        await first.Idle();
        first.C.Dispose();

        using var later = new StudioHarness(folder);
        Assert.True(later.C.HasRecovery);
        await later.C.Startup([], demo: false);
        Assert.Equal("Найдена автосохранённая копия проекта", Assert.Single(later.Dialogs.Questions));
        Assert.Equal(-6, Assert.Single(later.C.Session.Tracks).GainDB);
        // The restored copy has never been saved as a project, so it counts as unsaved.
        // HasRecovery is cleared once the copy has been taken.
        Assert.True(later.C.Dirty);
        Assert.False(later.C.HasRecovery);
    }

    [Fact]
    public async Task PlaybackMovesThePlayheadAndEnds()
    {
        using var h = new StudioHarness();
        h.Load(Tone(0.3));
        await h.C.PlayPause();
        Assert.True(h.C.Transport.Playing);
        // The playhead moves on a ticker that a busy thread pool may hold back.
        for (var waited = 0; h.C.Playhead == 0 && waited < 3000; waited += 20) await Task.Delay(20);
        Assert.True(h.C.Playhead > 0);
        // The end arrives on a timer thread: wait for its last step, the status line.
        for (var waited = 0; h.C.Status != "Воспроизведение завершено" && waited < 3000; waited += 20) await Task.Delay(20);
        Assert.Equal("Воспроизведение завершено", h.C.Status);
        Assert.False(h.C.Transport.Playing);
        // When playback ends, the cursor rests at the clip's end, 0.3 s.
        Assert.Equal(0.3, h.C.Cursor, 3);
    }

    [Fact]
    public async Task RecordingEndsInTheNeedsWindowsError()
    {
        using var h = new StudioHarness();
        await h.C.Record();
        // The null platform cannot record, so Record fails with its error, and the busy and armed
        // flags are both reset.
        Assert.Equal(NullAudioPlatform.RecordingUnavailable, h.C.Error);
        Assert.False(h.C.Busy);
        Assert.False(h.C.RecordArmed);
    }

    [Fact]
    public async Task MixesDownToANewLane()
    {
        using var h = new StudioHarness();
        h.Load(Tone(1, 440, 0.2), Tone(0.5, 440, 0.2));
        await h.C.Bounce();
        Assert.Equal(3, h.C.Session.Lanes.Length);
        var mix = h.C.SelectedTrack!;
        Assert.Equal(48000, mix.Audio.Count);
        // The bounce spans the longest clip (48000 frames). At frame 300 the two 0.2-level tones
        // add up to −0.4; 300 frames is 2.75 cycles of 440 Hz.
        Assert.Equal(-0.4, mix.Audio.Left[300], 4);
    }

    [Fact]
    public void TransportAndSelectionReadoutsFollowTheirState()
    {
        using var h = new StudioHarness();
        h.Load(Tone(2));
        h.C.SetSelectionBoundary(0.5, 1.5);
        Assert.Equal("00:00.500 – 00:01.500", h.C.SelectionFormatted);
        // Cycling the time format switches to seconds, and the choice is written to the settings
        // file as "seconds".
        h.C.CycleTimeFormat();
        Assert.Equal("1.000 с", h.C.SelectedLength);
        Assert.Equal("seconds", StudioSettings.Load(h.Paths.Settings).TimeFormat);
        h.C.ClearSelection();
        // With no selection, the length readout is an empty string.
        Assert.Equal("", h.C.SelectedLength);

        h.C.ToggleLoop();
        Assert.True(h.C.Loop);
        Assert.NotEmpty(h.C.LoopText);
        h.C.SetTempo(90, 3);
        Assert.Equal((90.0, 3), (h.C.Session.Tempo, h.C.Session.BeatsPerBar));
        h.C.ZoomIn();
        h.C.ZoomIn();
        Assert.Equal(4, h.C.Zoom);
        h.C.ZoomToFit();
        // ZoomToFit resets the zoom to 1 for this single 2 s clip.
        Assert.Equal(1, h.C.Zoom);
        h.C.ChangeAmplitudeZoom(true);
        Assert.Equal(2, h.C.AmplitudeZoom);
    }

    static void WriteWav(string path, int channels, int frames)
    {
        using var w = new BinaryWriter(File.Create(path));
        // The data size is frames × channels × 2 bytes per 16-bit sample; for 3 channels and 480
        // frames that is 2880 bytes.
        int data = frames * channels * 2;
        // The RIFF size is the data plus 36 bytes: the remaining header fields after this one (4
        // for WAVE, 24 for the fmt chunk, 8 for the data chunk header).
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels);
        // The byte rate is rate × channels × 2, and the block align is channels × 2 bytes. Only
        // the three-channel count makes the file one the studio refuses.
        w.Write(48000); w.Write(48000 * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        // The samples are all zero, because only the header is under test.
        w.Write(new byte[data]);
    }
}
