using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>
/// Пакетная обработка: цепочка клипа или избранного применяется к выбранным файлам, результат
/// пишется в выбранную папку. Пока пакет идёт, лист не закрывается; «Остановить» прерывает его
/// перед следующим файлом.
/// </summary>
public sealed class BatchSheet : SheetContent
{
    private Picker<Guid?> source = null!;
    private IReadOnlyList<(Guid? Id, string Title)>? shownSources;
    private ContentControl sourceHost = null!;
    private TextBlock chain = null!, files = null!, folder = null!, progress = null!;
    private Toggle normalize = null!;
    private Button addFiles = null!, chooseFolder = null!, close = null!, start = null!;

    public override string Title => Loc.L("Пакетная обработка");
    public override double SheetWidth => 480;

    public override bool CanDismiss(StudioController controller) => controller.Batch is not { Running: true };

    public override void Dismiss(StudioController controller) => controller.CloseEffectsSheet();

    protected override void Build(StudioController c)
    {
        sourceHost = new ContentControl();
        chain = Ui.Hint("", 11);
        files = Ui.Text("", 12, null, FontWeight.Normal, false, false, true);
        folder = Ui.Text("", 12, null, FontWeight.Normal, false, false, true);
        progress = Ui.Hint("", 11);
        addFiles = Ui.Button(Loc.L("Добавить файлы…"), () => c.Batch?.AddFiles(), small: true);
        chooseFolder = Ui.Button(Loc.L("Выбрать папку…"), () => c.Batch?.ChooseFolder(), small: true);
        normalize = new Toggle(Loc.L("Нормализовать каждый файл"), on => { if (c.Batch is { } batch) batch.Normalize = on; });
        // While a batch runs, the left button stops it instead of closing the sheet.
        close = Cancel(Loc.L("Закрыть"), () =>
        {
            if (c.Batch is { Running: true } batch) batch.Cancel();
            else c.CloseEffectsSheet();
        });
        start = Default(Loc.L("Обработать"), () => c.StartBatch());

        Content = new StackPanel
        {
            Margin = new Thickness(26),
            Spacing = 16,
            Children =
            {
                Heading(Loc.L("Пакетная обработка")),
                Ui.VStack(6, Ui.Row(Ui.Text(Loc.L("Цепочка"), 12), sourceHost), chain),
                Ui.Row(files, addFiles),
                Ui.Row(folder, chooseFolder),
                normalize,
                progress,
                Buttons(null, close, start),
            },
        };
    }

    protected override void Refresh(StudioController c)
    {
        var batch = c.Batch;
        var running = batch?.Running == true;
        // The sources follow the favorites and the selected clip's chain, so the picker is
        // rebuilt only when they change.
        var sources = c.BatchSources;
        if (shownSources is null || !sources.SequenceEqual(shownSources))
        {
            shownSources = sources;
            sourceHost.Content = source = new Picker<Guid?>(sources, id => { if (c.Batch is { } b) b.FavoriteId = id; },
                Loc.L("Цепочка")) { Width = 240 };
        }
        source.Value = batch?.FavoriteId;
        chain.Text = c.BatchRackSummary;
        files.Text = batch is null || batch.Files.IsEmpty
            ? Loc.L("Файлы не выбраны")
            : Loc.LP(batch.Files.Length, "{0} файл|{0} файла|{0} файлов");
        folder.Text = batch?.OutputFolder ?? Loc.L("Папка не выбрана");
        ToolTip.SetTip(folder, batch?.OutputFolder);
        normalize.Value = batch?.Normalize == true;
        progress.Text = batch?.Progress ?? "";
        progress.IsVisible = progress.Text.Length > 0;
        source.IsEnabled = addFiles.IsEnabled = chooseFolder.IsEnabled = normalize.IsEnabled = !running;
        close.Content = running ? Loc.L("Остановить") : Loc.L("Закрыть");
        start.IsEnabled = c.CanStartBatch;
    }
}
