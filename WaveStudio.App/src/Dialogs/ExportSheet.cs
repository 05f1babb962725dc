/*
 * Shows the export settings as a sheet: each control is created once in Build, and every edit is
 * passed straight to a controller property or action. Refresh runs the other way and copies the
 * controller's current values, enabled states, changing labels and tooltips back into those
 * controls. Build assigns every control field, and Refresh reads them, so Refresh depends on Build
 * having run first. Cancel and Dismiss both close the sheet by clearing ShowExport.
 */
using Avalonia.Controls;
using Avalonia.Media;
using WaveStudio.App.Logic;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Export;
using WaveStudio.Core.IO;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>
/// Параметры публикации — бывшая раскрывающаяся секция боковой колонки, теперь
/// в лист. Контролы возникают разово и отдают правку контроллеру; обновление
/// повторяет значения и блокировки.
/// </summary>
public sealed class ExportSheet : SheetContent
{
    private StudioController c = null!;
    private Picker<ExportFormat> format = null!;
    private Segmented<ExportSampleRate> rate = null!;
    private Picker<LoudnessTarget> loudness = null!;
    private Toggle dither = null!, selection = null!, selectedTrack = null!;
    private TextBlock note = null!;
    private Button markers = null!, export = null!;

    public override string Title => Loc.L("Экспорт аудио");
    public override double SheetWidth => 460;
    public override void Dismiss(StudioController controller) => controller.ShowExport = false;

    protected override void Build(StudioController controller)
    {
        c = controller;
        // Offers only the formats the controller reports as available, not every ExportFormat
        // value, each labelled by ExportFormatInfo.Title.
        format = new Picker<ExportFormat>(
            controller.AvailableExportFormats.Select(f => (f, ExportFormatInfo.Title(f))),
            f => controller.ExportFormat = f, Loc.L("Формат")) { Width = 230 };
        rate = new Segmented<ExportSampleRate>(
            ExportSampleRateInfo.All.Select(r => (r, ExportSampleRateInfo.Title(r))),
            r => controller.ExportSampleRate = r, 11) { Width = 230 };
        loudness = new Picker<LoudnessTarget>(
            LoudnessTargetInfo.All.Select(t => (t, LoudnessTargetInfo.Title(t))),
            t => controller.ExportLoudness = t, Loc.L("Громкость")) { Width = 230 };
        // The tooltip is set on the whole row, not just the picker, so hovering the label shows it
        // too.
        var loudnessRow = Ui.Row(Ui.Text(Loc.L("Громкость")), loudness);
        ToolTip.SetTip(loudnessRow, Loc.L("Цели LUFS измеряются по BS.1770; если " +
            "истинный пик превысит потолок (−1 dBTP, для ATSC −2 dBTP), включается лимитер"));
        dither = new Toggle(Loc.L("Дизеринг TPDF"),
            on => controller.ExportDither = on,
            Loc.L("Треугольный шум ±1 младший разряд при переводе в 16 бит: тихие " +
                  "хвосты не превращаются в искажения"));
        // Starts empty; Refresh fills it from ExportEffectiveRateNote.
        note = Ui.Hint("", 10);
        selection = new Toggle(Loc.L("Только выделение"),
            on => controller.ExportSelection = on);
        // Created with no title because its label depends on controller state; Refresh sets Title
        // and the tooltip each time.
        selectedTrack = new Toggle("", on => controller.ExportSelectedTrack = on);
        markers = Ui.Button(Loc.L("Диапазоны маркеров…"),
            () => controller.ExportMarkerRanges(),
            help: Loc.L("Отдельный файл для каждого маркера-диапазона с этими настройками: " +
                        "«01 Название»"));
        export = Default(Loc.L("Экспортировать"), () => controller.Export(), true);

        // Children are laid out top to bottom in this order, with the marker, cancel and export
        // buttons in one button row at the end.
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(26),
            Spacing = 18,
            Children =
            {
                Heading(Loc.L("Экспорт аудио")),
                Ui.Row(Ui.Text(Loc.L("Формат")), format),
                Ui.Row(Ui.Text(Loc.L("Частота#samplerate")), rate),
                loudnessRow,
                dither,
                note,
                selection,
                selectedTrack,
                Buttons(markers, Cancel(Loc.L("Отмена"),
                    () => controller.ShowExport = false), export),
            },
        };
    }

    protected override void Refresh(StudioController controller)
    {
        // Turning off the whole sheet while the controller is locked blocks every control at once,
        // whatever the per-control states below say.
        IsEnabled = !controller.Locked;
        format.Value = controller.ExportFormat;
        rate.Value = controller.ExportSampleRate;
        loudness.Value = controller.ExportLoudness;
        dither.Value = controller.ExportDither;
        // The toggle still shows the stored ExportDither value when disabled; only editing is
        // blocked.
        dither.IsEnabled = controller.CanDither;
        note.Text = controller.ExportEffectiveRateNote;
        selection.Value = controller.ExportSelection;
        selection.IsEnabled = controller.CanExportSelection;
        selectedTrack.Title = controller.ExportSelectedTrackTitle;
        selectedTrack.Value = controller.ExportSelectedTrack;
        selectedTrack.IsEnabled = controller.CanExportSelectedTrack;
        // Set again on every refresh because the help text is read from the controller and can
        // change along with the selected track.
        ToolTip.SetTip(selectedTrack, controller.ExportSelectedTrackHelp);
        markers.IsEnabled = controller.CanExportMarkerRanges;
        export.IsEnabled = controller.CanExport;
    }
}
