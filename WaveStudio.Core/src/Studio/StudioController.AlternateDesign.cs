/*
 * Holds the editing session controller's state. The current ProjectSession lives in one field and
 * is replaced whole, as StoreEssential and ResetEssential do through Session.SetEssential. The
 * constructor wires the clipboard, preferences, playback error and preview services to lambdas
 * that read Session each time they run, so they see the session current at that moment. Failures
 * are filtered by Fail before logging and turned into user text by Describe, while
 * DiagnosticReport gathers session, rendering, playback, task and error sections into one support
 * text. Dispose releases the owned services.
 */
using System.Collections.Immutable;
using System.Numerics;
using WaveStudio.Core.Buffers;
using WaveStudio.Core.Diagnostics;
using WaveStudio.Core.Dsp;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Io;
using WaveStudio.Core.Messaging;
using WaveStudio.Core.Model;
using WaveStudio.Core.Text;

namespace WaveStudio.Core.Studio;

public sealed record MarkerSnapTarget(string Name, double Time);
public sealed record SelectionStatistics(double Duration, double PeakDBFS, double LoudnessLUFS, int Frames);
public sealed record LoudnessMatch(double TargetLUFS, double MeasuredLUFS, double GainDB) : IClipboardSummary
{
    /// <summary>
    /// Combines the localized target label from Clipboard.TargetLabel with the gain, signed to one
    /// decimal and suffixed with dB.
    /// </summary>
    public string ClipboardSummary => Loc.L("Подогнано {0}", Clipboard.TargetLabel(TargetLUFS)) + $" · {Fmt.Signed(GainDB, 1)} dB";
}
public sealed record AutoDuckAnalysis(int HoldMilliseconds, string Detail);
public sealed record EssentialGalleryItem(string Id, string Name);
public sealed record EssentialOption(string Title, IReadOnlyList<EssentialChoice> Choices);
public sealed record EssentialChoice(string Id, string Label)
{
    /// <summary>
    /// Anything that formats a choice as text shows its Label, not the record's generated member
    /// listing; Id stays the stored key.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Worked case: tail [1.0, 5.0], start 1.5, contentEnd 3.0, margin 0.2 gives Lower max(1.0, 1.5) =
/// 1.5 and Upper min(5.0, 3.0 + 0.2) = 3.2.
/// </summary>
public readonly record struct VoiceRefineRange(double Lower, double Upper)
{
    /// <summary>Не правее фактического конца звука: окно, ищущее голос в тишине за ним, даёт пустое окончание и ложное «этот звук с этим концом не совпадает».</summary>
    public static VoiceRefineRange FromSpeechTail(ClosedRange tail, double start, double contentEnd, double margin)
        => new(Math.Max(tail.Lower, start), Math.Min(tail.Upper, Math.Max(start, contentEnd) + margin));
}

public sealed partial class StudioController : ObservableObject, IDisposable
{
    private bool busy;
    /// <summary>
    /// Snapping starts enabled; the other view flags start off.
    /// </summary>
    private bool snapping = true;
    private bool showEnvelopes;
    private bool showSpectrogram;
    private bool editGestureOpen;
    private string? bookmarkName;
    private StudioError? error;
    private string? openRecent;
    private string status = "";
    private string? taskId;
    private ProjectSession session = ProjectSession.Empty;

    /// <summary>
    /// The setter assigns the field directly and raises no change notification, unlike the
    /// properties that go through Set.
    /// </summary>
    public ProjectSession Session { get => session; private set => session = value; }
    public PlaybackController Playback { get; } = new();
    public HistoryController History { get; } = new();
    public CommandDispatcher Commands { get; } = new();
    public Clipboard Clipboard { get; }
    /// <summary>
    /// Field initializers like this run before the constructor body, so these dependencies are
    /// resolved first.
    /// </summary>
    public PinnedStore Pinned { get; } = DependencyAccessor.RequireDependency<PinnedStore>();
    public Preferences Preferences { get; }
    public AudioEditorWorkspaceRuntimeApi EditorRuntimeService { get; } = new();
    public WaveformRuntimeEntryApi Waveform { get; } = new(DependencyAccessor.RequireDependency<WaveStudio.Core.Media.WaveformGenerator>());
    public FilePreviewService Preview { get; }
    public EssentialSoundEngine Essential { get; } = new();
    /// <summary>
    /// Built once at construction, pairing each gallery profile's Id with its localized name.
    /// </summary>
    public IReadOnlyList<EssentialGalleryItem> EssentialGallery { get; } = ProfileGallery.Items.Select(item => new EssentialGalleryItem(item.Profile.Id, Loc.L(item.TextKey))).ToArray();
    /// <summary>
    /// Four options with four choices each. Id is the stored key, such as "Auto", "50" or "Off",
    /// and Label is the displayed text; the 50 Hz and 60 Hz labels are not localized.
    /// </summary>
    public IReadOnlyList<EssentialOption> EssentialOptions { get; } = new EssentialOption[]
    {
        new(Loc.L("Гул электросети"), [new("Auto", Loc.L("Определять")), new("50", "50 Hz"), new("60", "60 Hz"), new("Off", Loc.L("Выключен"))]),
        new(Loc.L("Объём"), [new("Off", Loc.L("Выключен")), new("Low", Loc.L("Низкий")), new("Medium", Loc.L("Средний")), new("High", Loc.L("Высокий"))]),
        new(Loc.L("Выравнивание"), [new("Off", Loc.L("Выключено")), new("Low", Loc.L("Низкое")), new("Medium", Loc.L("Среднее")), new("High", Loc.L("Высокое"))]),
        new(Loc.L("Подтянуть уровень"), [new("Off", Loc.L("Выключен")), new("Low", Loc.L("Low -23")), new("Medium", Loc.L("Medium -16")), new("High", Loc.L("High -14"))]),
    };
    /// <summary>
    /// Resolved once from the EffectRack and sorted by Name, so the list does not follow later
    /// changes to the rack.
    /// </summary>
    public IReadOnlyList<AudioEffectDescriptor> Effects { get; } = DependencyAccessor.RequireDependency<EffectRack>().Available.OrderBy(item => item.Name).ToArray();
    public int? HoveredTrack { get; set; }
    public int? FocusedTrack { get; set; }
    public double? HoverTime { get; set; }
    public ClosedRange? Selection { get; set; }
    public bool MoveTimeSelectionWithTracks { get; set; }
    public bool ShowEnvelopes { get => showEnvelopes; set => Set(ref showEnvelopes, value); }
    /// <summary>
    /// The PerfLog mark is written only when Set reports an actual change, so assigning the same
    /// value logs nothing.
    /// </summary>
    public bool ShowSpectrogram { get => showSpectrogram; set { if (Set(ref showSpectrogram, value)) { PerfLog.Mark(value ? "Вид → спектрограмма" : "Вид → осциллограмма"); } } }
    public bool Busy { get => busy; private set => Set(ref busy, value); }
    public bool HasUndo => History.CanUndo;
    public bool HasRedo => History.CanRedo;
    public bool Snapping { get => snapping; set => Set(ref snapping, value); }
    public string Status { get => status; private set => Set(ref status, value); }
    public StudioError? Error { get => error; private set => Set(ref error, value); }
    public string? OpenRecent { get => openRecent; private set => Set(ref openRecent, value); }
    public string? BookmarkName { get => bookmarkName; set => Set(ref bookmarkName, value); }
    public EffectProcessingPlan? EffectAbPlan { get; private set; }
    public int EffectAbIndex { get; private set; }
    public string? ActiveAutomationParameter { get; set; }

    /// <summary>
    /// Builds a new array from Session.Markers on every read.
    /// </summary>
    public IReadOnlyList<MarkerSnapTarget> MarkerSnapTargets => Session.Markers.Select(marker => new MarkerSnapTarget(marker.Name, marker.Time)).ToArray();
    public IReadOnlyList<BookmarkEntry> Bookmarks { get; private set; } = [];

    public StudioController()
    {
        // Copy supplies audio-lane tracks ordered by Start. Paste wraps the bytes in a
        // MemoryStream, imports them on the thread pool under the "bin" extension, and the await
        // using disposes the stream after ImportFile returns.
        Clipboard = new(
            () => Session.Tracks.Where(track => track.LaneId == Session.AudioLane.Id).OrderBy(track => track.Start).ToArray(),
            bytes => Task.Run(async () => { await using var stream = new MemoryStream(bytes.ToArray()); return Session.ImportFile(stream, "bin"); }));
        Preferences = new(() => Session.AudioLane, () => Session.MusicLane);
        // The report for the copy button is built when the playback error arrives, so it reflects
        // the state at that moment.
        Playback.Error = message => Error = StudioError.WithCopy(Loc.L("{0}. Файл сохранён, но звук не записан.", message), DiagnosticReport(), copyLabel: Loc.L("Журнал"), clearKey: PauseErrorKey);
        // Reads the session's tracks while holding the controller's own monitor, taking at most
        // PreviewTrackLimit of them.
        Preview = new(() => { lock (this) { return Session.Tracks.Take(Session.Project.PreviewTrackLimit).Select(track => track.Audio).ToArray(); } });
    }

    public double MousePointerY { get; private set; }
    /// <summary>Нажата ли сейчас кнопка мыши — для смены курсора не чем угодно, а жестом вида времени.
    /// «Над зоной» говорило бы одно: курсор менялся одинаково и при случайном наведении поверх линейки.</summary>
    public bool TimeAxisDragging { get; private set; }
    public HoverTooltip? Tooltip { get; private set; }
    public void SetTooltip(HoverTooltip? tooltip)
    {
        // An equal tooltip returns early, so repeated hovers over the same spot fire no Changed
        // notification.
        if (tooltip == Tooltip) return;
        Tooltip = tooltip;
        Changed();
    }

    /// <summary>
    /// Both values are plain auto properties, so moving the pointer raises no notification.
    /// </summary>
    public void MovePointer(double time, double y) { HoverTime = time; MousePointerY = y; }

    #region ручки
    /// <summary>Одна <see cref="StudioError"/>-строка с единственной кнопкой копирования, без блока-пояснения:
    /// инфо-сообщению причина не нужна, ей нужен адрес — «Выделенное меньше кадра», «Маркер на длину не ставится»,
    /// «Выделения нет», «Внешний клип не разрешён», — и «Хорошо» его только прятала за кликом от повтора.</summary>
    public void Notice(string message) { Status = ""; Error = StudioError.WithCopy(message); }
    #endregion

    #region ход
    /// <summary>
    /// previous and gain are optional and forwarded unchanged to SetEssential.
    /// </summary>
    private void StoreEssential(Guid id, EssentialSound? settings, EssentialSound? previous = null, double? gain = null)
        => Session = Session.SetEssential(id, settings, previous, gain);
    #endregion

    #region проект и движение
    /// <summary>
    /// Passing null settings removes the essential-sound entry for this id.
    /// </summary>
    private void ResetEssential(Guid id) => Session = Session.SetEssential(id, null);
    public void Dispose()
    {
        Playback.Dispose();
        Preview.Dispose();
        Essential.Dispose();
        History.Dispose();
        Commands.Dispose();
        Clipboard.Dispose();
        // EditorRuntimeService and Waveform receive this controller, so they release what was
        // registered for it.
        EditorRuntimeService.DisposeOwned(this);
        Waveform.Dispose(this);
        Pinned.Dispose();
        GC.SuppressFinalize(this);
    }
    #endregion

    #region доставка и ошибки
    private static void Fail(Exception exception)
    {
        // These exception types are skipped for logging. A failure inside StudioLog.Write is
        // swallowed, so reporting never throws on top of the original error.
        if (exception is StudioException or FileFormatException or AudioDecodeException or ArgumentException) return;
        try { StudioLog.Write(exception); }
        catch { }
    }
    /// <summary>
    /// Branch order matters. A FileFormatException with a Detail takes the first branch, and
    /// without one it falls to the second. Any other SystemException reaches the generic branch, so
    /// an InvalidOperationException with message "m" yields the "Действие не выполнено
    /// (InvalidOperationException)" text followed by "Причина: m".
    /// </summary>
    private static string Describe(Exception exception)
        => exception is FileFormatException { Detail: { } detail }
            ? exception.Message + " " + Loc.L("Причина: {0}", detail)
            : exception is StudioException or FileFormatException
            ? exception.Message
            : exception is AudioDecodeException
            ? Loc.L("Не удалось прочитать звук: {0}", exception.Message)
            : exception is SystemException or ArgumentException or FormatException or IndexOutOfRangeException
            ? Loc.L("Действие не выполнено ({0})", exception.GetType().Name) + ". " + Loc.L("Причина: {0}", exception.Message)
            : exception.Message;

    /// <summary>Самодостаточный отчёт для обращения в поддержку — задумка 8; там же раздел <c>## Журнал</c>,
    /// без которого отчёт описывал обстоятельства, но не содержал ошибку.</summary>
    public string DiagnosticReport()
        => Session.DiagnosticSummary() + "\n" +
           $"## {Loc.L("Холст")}\n" + WaveformFactory.Continuity.Summary() + $".\n{Loc.L("песни {0}", WaveformFactory.Song.Summary())}." +
           $" {Loc.L("экран {0}", PerfLog.ScreenSummary())}. {Loc.L("кисть {0}", BrushRegistry.Summary())}. {WaveformDiagnostics.CacheSummary()}." +
           PerfLog.Snapshot() + "\n" + GpuHealth.AsClipboardLine() + "\n" +
           $"## {Loc.L("Холсты")}\n" + string.Join(Environment.NewLine, Playback.Lanes.Select(lane => lane.Path + " → " + (lane.SinkName ?? "—"))) + "\n" + OutputSink.Probe() +
           $"\n## {Loc.L("Задачи")}\n" + TaskCenter.Snapshot() +
           $"\n## {Loc.L("Журнал")}\n" + JoinSections([Error?.Text, Playback.Health, StudioErrorReporter.Text]);

    /// <summary>Непустые разделы через перевод строки — для отчётов, где пустой раздел неотличим от его отсутствия.</summary>
    private static string JoinSections(params string?[] sections) => string.Join(Environment.NewLine, sections.Where(section => !string.IsNullOrEmpty(section)));

    /// <summary>
    /// Builds an operation key from the "Ошибка" prefix and the path through OperationKeys.New.
    /// </summary>
    internal static string FailureKey(string path) => OperationKeys.New("Ошибка", path);
    #endregion
}
