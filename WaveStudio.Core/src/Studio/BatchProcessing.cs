using System.Collections.Immutable;
using WaveStudio.Core.Effects;
using WaveStudio.Core.Export;
using WaveStudio.Core.IO;

namespace WaveStudio.Core.Studio;

/// <summary>
/// The batch sheet's state: the files to process, the output folder, normalization, the chain's
/// source, and a run of <see cref="BatchProcessor"/> off the UI thread with its progress and report.
/// The format and dither come from the export settings when the sheet opens.
/// </summary>
public sealed class BatchProcessing(IUserInteraction interaction, IUiDispatcher dispatcher, ExportFormat format, bool dither)
    : ObservableObject
{
    private ImmutableArray<string> files = [];
    private string? outputFolder;
    private bool normalize;
    private Guid? favoriteId;
    private bool running;
    private string progress = "";
    private BatchReport? report;
    private volatile bool cancelled;

    /// <summary>The input files, in the order they are processed.</summary>
    public ImmutableArray<string> Files { get => files; private set { files = value; OnPropertyChanged(); } }

    /// <summary>Where the processed files go, or null until a folder is chosen.</summary>
    public string? OutputFolder { get => outputFolder; private set => Set(ref outputFolder, value); }

    /// <summary>Peak-normalize each file after the chain.</summary>
    public bool Normalize { get => normalize; set => Set(ref normalize, value); }

    /// <summary>The favorite whose chain is applied, or null for the selected clip's own chain.</summary>
    public Guid? FavoriteId { get => favoriteId; set => Set(ref favoriteId, value); }

    /// <summary>True while a batch runs.</summary>
    public bool Running { get => running; private set => Set(ref running, value); }

    /// <summary>The file in work, or the outcome of the last run.</summary>
    public string Progress { get => progress; private set => Set(ref progress, value); }

    /// <summary>The last run's written files and failures.</summary>
    public BatchReport? Report { get => report; private set => Set(ref report, value); }

    /// <summary>Adds files chosen in the picker, skipping those already listed.</summary>
    public async Task AddFiles()
    {
        var picked = await interaction.PickFilesToOpen(Loc.L("Файлы для пакетной обработки"), [FileFilter.Audio], true);
        if (picked is null || picked.Count == 0) return;
        Files = [.. files, .. picked.Where(p => !files.Contains(p)).Distinct()];
    }

    /// <summary>Asks for the output folder.</summary>
    public async Task ChooseFolder()
    {
        if (await interaction.PickFolder(Loc.L("Папка для обработанных файлов"), Loc.L("Выбрать")) is { } folder)
            OutputFolder = folder;
    }

    /// <summary>Something to do: files, a folder, and a chain or normalization to apply.</summary>
    public bool CanStart(ImmutableArray<EffectSlot> rack)
        => !running && !files.IsEmpty && outputFolder is not null && (!rack.IsDefaultOrEmpty || normalize);

    /// <summary>Runs the batch over <paramref name="rack"/>; one file's failure does not stop the others.</summary>
    public async Task Start(ImmutableArray<EffectSlot> rack)
    {
        if (!CanStart(rack)) return;
        var job = new BatchJob(files, rack, normalize, outputFolder!, format) { Dither = dither };
        cancelled = false;
        Running = true;
        Report = null;
        try
        {
            var result = await dispatcher.Background(() => BatchProcessor.Run(job, () => cancelled,
                (index, name) => dispatcher.Post(() =>
                {
                    if (running && index < job.Inputs.Length)
                        Progress = Loc.L("Обработка {0} из {1}: {2}", index + 1, job.Inputs.Length, name);
                })));
            Report = result;
            Progress = (result.Cancelled ? Loc.L("Остановлено. ") : "")
                + Loc.L("Обработано файлов: {0}", result.Written.Count)
                + (result.Failures.Count > 0 ? Loc.L("; с ошибкой: {0}", result.Failures.Count) : "");
        }
        finally
        {
            Running = false;
        }
    }

    /// <summary>Stops the batch before the next file; files already written stay.</summary>
    public void Cancel() => cancelled = true;
}
