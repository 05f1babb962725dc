/*
 * Builds a StudioController the way the App does, but in a fresh folder, with scripted dialogs and
 * a dispatcher that runs work straight away, so tests can drive it step by step. Load puts clips
 * into the controller's session, and Idle polls the controller until it has no pending work and is
 * not busy. The static helpers make test signals (tones, seeded noise, mixes) and measure them by
 * RMS or by one DFT bin. Dispose disposes the controller first and then deletes the folder.
 */
using WaveStudio.Core;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.Tests;

/// <summary>Answers every picker with a path in the harness's folder and every question with a preset answer.</summary>
sealed class TestInteraction(string folder) : IUserInteraction
{
    /// <summary>
    /// PickFilesToOpen returns this list as it is, whatever the multiple flag says. It defaults to
    /// empty, never null.
    /// </summary>
    public IReadOnlyList<string> FilesToOpen { get; set; } = [];
    public string? SaveName { get; set; }
    public int Answer { get; set; }
    public SaveChangesChoice SaveChoice { get; set; } = SaveChangesChoice.Discard;
    public List<string> Questions { get; } = [];
    public List<string> Revealed { get; } = [];

    public Task<IReadOnlyList<string>?> PickFilesToOpen(string title, IReadOnlyList<FileFilter> filters, bool multiple)
        => Task.FromResult<IReadOnlyList<string>?>(FilesToOpen);

    /// <summary>
    /// SaveName overrides the suggested name. Either way the path lands inside the harness folder,
    /// so Dispose removes it.
    /// </summary>
    public Task<string?> PickFileToSave(string title, IReadOnlyList<FileFilter> filters, string suggestedName)
        => Task.FromResult<string?>(Path.Combine(folder, SaveName ?? suggestedName));

    /// <summary>
    /// CreateDirectory also succeeds when "picked" already exists, so repeated picks return the
    /// same full path.
    /// </summary>
    public Task<string?> PickFolder(string title, string acceptButton)
        => Task.FromResult<string?>(Directory.CreateDirectory(Path.Combine(folder, "picked")).FullName);

    /// <summary>
    /// Only the message is recorded, and the preset Answer index is returned whatever buttons are
    /// offered.
    /// </summary>
    public Task<int> Ask(string message, string details, IReadOnlyList<string> buttons)
    {
        Questions.Add(message);
        return Task.FromResult(Answer);
    }

    public Task<SaveChangesChoice> AskToSaveChanges(string message, string projectTitle) => Task.FromResult(SaveChoice);

    public void Reveal(IReadOnlyList<string> paths) => Revealed.AddRange(paths);

    public bool OpenGuide() => false;
}

/// <summary>Runs every posted action at once, on the caller's thread.</summary>
sealed class InlineDispatcher : IUiDispatcher
{
    /// <summary>
    /// Since CheckAccess is always true, the controller treats every caller as the UI thread.
    /// </summary>
    public bool CheckAccess() => true;
    /// <summary>
    /// Posted actions finish before Post returns, so their effects are visible to the next line of
    /// a test.
    /// </summary>
    public void Post(Action action) => action();
}

/// <summary>
/// A StudioController built as the App builds it — NullAudioPlatform, a dispatcher, the dialogs,
/// StudioPaths and autosave — in a folder of its own.
/// </summary>
sealed class StudioHarness : IDisposable
{
    public string Folder { get; }
    public StudioPaths Paths { get; }
    public TestInteraction Dialogs { get; }
    public StudioController C { get; }

    public StudioHarness(string? folder = null, bool autosave = false)
    {
        // A caller-supplied folder is used as is and is still deleted on Dispose.
        Folder = folder ?? Directory.CreateTempSubdirectory("wavestudio-sc").FullName;
        Paths = new StudioPaths(Folder);
        Dialogs = new TestInteraction(Folder);
        C = new StudioController(new NullAudioPlatform(), new InlineDispatcher(), Dialogs, Paths, autosave);
    }

    public string File(string name) => Path.Combine(Folder, name);

    /// <summary>Puts the clips on a lane each and selects the first.</summary>
    public Track[] Load(params AudioData[] clips)
    {
        var session = new Session();
        var tracks = clips.Select((audio, i) => new Track("Clip " + (i + 1), audio, 0, i)).ToArray();
        // AppendOnNewLane returns a new Session, so the variable is reassigned on every step.
        foreach (var track in tracks) session = session.AppendOnNewLane(track);
        C.Session = session;
        // With no clips, tracks[0] throws.
        C.SelectClip(tracks[0].Id);
        // The controller's session tracks are returned, rather than the locally built array.
        return [.. C.Session.Tracks];
    }

    /// <summary>Waits until no launched work is left and the controller is no longer busy.</summary>
    public async Task Idle()
    {
        // Polls every 10 ms. waited counts only the requested delays, so the real time before the
        // TimeoutException may exceed 20 s.
        for (var waited = 0; C.HasPendingWork || C.Busy; waited += 10)
        {
            if (waited > 20000) throw new TimeoutException("The controller stayed busy.");
            await Task.Delay(10);
        }
    }

    public static AudioData Tone(double seconds, double hz = 440, double amplitude = 0.5)
    {
        // Seconds times the sample rate is truncated to whole frames.
        var frames = (int)(seconds * AudioData.SampleRate);
        var left = new float[frames];
        for (var i = 0; i < frames; i++) left[i] = (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / AudioData.SampleRate));
        // The right channel is a clone, so the two channels are equal but do not share an array.
        return new AudioData(left, (float[])left.Clone());
    }

    public static AudioData Noise(double seconds, double amplitude = 0.1, int seed = 1)
    {
        // A fixed seed makes the noise repeatable. Left and right alternate draws from one
        // generator, so they differ.
        var random = new Random(seed);
        var frames = (int)(seconds * AudioData.SampleRate);
        var left = new float[frames];
        var right = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            left[i] = (float)(amplitude * (random.NextDouble() * 2 - 1));
            right[i] = (float)(amplitude * (random.NextDouble() * 2 - 1));
        }
        return new AudioData(left, right);
    }

    public static AudioData Mix(AudioData a, AudioData b)
        => new(a.Left.Zip(b.Left, (x, y) => x + y).ToArray(), a.Right.Zip(b.Right, (x, y) => x + y).ToArray());

    public static double Rms(float[] samples, int start, int count)
        => Math.Sqrt(samples.Skip(start).Take(count).Sum(s => (double)s * s) / count);

    /// <summary>The amplitude of one frequency over a window (a single DFT bin).</summary>
    public static double Magnitude(float[] samples, int start, int count, double hz)
    {
        // This correlates the window with a cosine and a sine at hz. Scaling by 2/count makes a
        // sine of amplitude A over whole cycles read about A, for example about 0.5 for Tone's
        // default.
        double re = 0, im = 0;
        for (var i = 0; i < count; i++)
        {
            var phase = 2 * Math.PI * hz * i / AudioData.SampleRate;
            re += samples[start + i] * Math.Cos(phase);
            im += samples[start + i] * Math.Sin(phase);
        }
        return 2 * Math.Sqrt(re * re + im * im) / count;
    }

    public void Dispose()
    {
        C.Dispose();
        // An IOException here is swallowed, so a folder that cannot be deleted is left behind
        // rather than failing the test.
        try { Directory.Delete(Folder, true); }
        catch (IOException) { }
    }
}
