using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Logic;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Export;
using WaveStudio.Core.IO;
using WaveStudio.Core.Recording;
using WaveStudio.Core.Settings;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>The global settings sheet.</summary>
/// <remarks>
///   <para>
///     This is one place for everything the user wants decided once and then forgotten: which
///     microphone and which output to use, how a take is counted in and captured, what an export
///     sounds like, and the autosave. Every value it shows comes from
///     <see cref="StudioController.Settings"/> or from the controller
///     (<see cref="StudioController.AvailableExportFormats"/>,
///     <see cref="StudioController.InputDevices"/>), so there is no second copy of any of it here.
///   </para>
///   <para>
///     Pre-roll, latency correction and the monitor level are read back as <see cref="RecordingPreferences"/>,
///     a value parsed from the same settings.
///   </para>
/// </remarks>
public sealed class SettingsView : ControllerView
{
    private readonly Action close;
    private Picker<string>? input;
    private Picker<string>? output;
    private Picker<int>? countdown;
    private Picker<int>? preRoll;
    private Toggle? overdub;
    private Toggle? monitor;
    private Toggle? follow;
    private Toggle? dither;
    private Toggle? autosave;
    private CommitSlider? latency;
    private CommitSlider? monitorLevel;
    private TextBlock? latencyText;
    private TextBlock? monitorText;
    private Control? inputMissing;
    private Control? outputMissing;
    private Control? monitorRows;
    private Picker<ExportFormat>? format;
    private Picker<LoudnessTarget>? loudness;
    private Picker<ExportSampleRate>? rate;
    private Picker<string>? language;
    private ContentControl? inputHost;
    private ContentControl? outputHost;
    private (IReadOnlyList<AudioDevice>, string)? shownInputs;
    private (IReadOnlyList<AudioDevice>, string)? shownOutputs;

    public SettingsView(Action close)
    {
        this.close = close;
    }

    protected override void Build(StudioController c)
    {
        inputHost = new ContentControl();
        outputHost = new ContentControl();
        inputMissing = Warning(PanelIcon.Warning, Loc.L("Сохранённый микрофон сейчас не подключён. Подключите его или выберите другой."));
        outputMissing = Warning(PanelIcon.Warning, Loc.L("Сохранённое устройство вывода сейчас не подключено. Подключите его или выберите другое."));

        countdown = new Picker<int>(
            new[]
            {
                (0, Loc.L("Выключен")),
                (1, Loc.LP(1L, "{0} секунда|{0} секунды|{0} секунд")),
                (3, Loc.LP(3L, "{0} секунда|{0} секунды|{0} секунд"))
            },
            v => c.UpdateSettings(s => s with { Countdown = v }),
            Loc.L("Отсчёт перед записью")) { Width = 200 };
        overdub = new Toggle(Loc.L("Воспроизводить проект во время записи"), on => c.UpdateSettings(s => s with { OverdubPlayback = on }));

        // Pre-roll and latency correction are read back as a parsed RecordingPreferences value (see Refresh).
        preRoll = new Picker<int>(
            RecordingPreferences.PreRollChoices.Select(v => (v, v == 0 ? Loc.L("Выключена") : Loc.L("{0} с", v))),
            v => c.UpdateSettings(s => s with { PreRoll = v }),
            Loc.L("Предзапись")) { Width = 200 };
        latency = new CommitSlider(RecordingLatency.ManualRange.Lower, RecordingLatency.ManualRange.Upper, 1);
        Ui.AutomationHelp(latency, Loc.L("Коррекция задержки, мс"));
        latencyText = Ui.Text("", 11, null, FontWeight.Normal, true);
        // A fixed width keeps the slider from shifting as the signed reading changes length.
        latencyText.Width = 44; latencyText.TextAlignment = TextAlignment.Right;
        // While the thumb is held the reading follows it; the setting is committed only on release.
        latency.Dragged += v => latencyText.Text = PanelText.Signed(v, 0);
        latency.Committed += v => c.UpdateSettings(s => s with { LatencyCorrection = v });
        monitor = new Toggle(Loc.L("Слышать микрофон во время записи"), on => c.UpdateSettings(s => s with { MonitorInput = on }));
        // Monitor level is a fraction from 0 to 1, shown as a percentage.
        monitorLevel = new CommitSlider(0, 1, 0);
        Ui.AutomationHelp(monitorLevel, Loc.L("Громкость мониторинга"));
        monitorText = Ui.Text("", 11, null, FontWeight.Normal, true);
        monitorText.Width = 44; monitorText.TextAlignment = TextAlignment.Right;
        // Shown as a whole percent, e.g. 0.734 reads "73 %".
        monitorLevel.Dragged += v => monitorText.Text = $"{(int)Math.Round(v * 100, MidpointRounding.AwayFromZero)} %";
        monitorLevel.Committed += v => c.UpdateSettings(s => s with { MonitorLevel = v });
        monitorRows = Ui.VStack(10,
            SliderRow(Loc.L("Громкость мониторинга"), monitorLevel, monitorText),
            Warning(PanelIcon.Headphones, Loc.L("Используйте наушники: через динамики микрофон создаст обратную связь (свист).")));
        follow = new Toggle(Loc.L("Следовать за курсором при воспроизведении"), on => c.UpdateSettings(s => s with { FollowPlayhead = on }));

        // Export defaults.
        format = new Picker<ExportFormat>(c.AvailableExportFormats.Select(f => (f, ExportFormatInfo.Title(f))), f => c.UpdateSettings(s => s.WithExportOptions(s.ExportOptions with { Format = f })), Loc.L("Формат")) { Width = 200 };
        loudness = new Picker<LoudnessTarget>(LoudnessTargetInfo.All.Select(t => (t, LoudnessTargetInfo.Title(t))), t => c.UpdateSettings(s => s.WithExportOptions(s.ExportOptions with { Loudness = t })), Loc.L("Громкость")) { Width = 200 };
        rate = new Picker<ExportSampleRate>(ExportSampleRateInfo.All.Select(r => (r, ExportSampleRateInfo.Title(r))), r => c.UpdateSettings(s => s.WithExportOptions(s.ExportOptions with { SampleRate = r })), Loc.L("Частота#samplerate")) { Width = 200 };
        dither = new Toggle(Loc.L("Дизеринг TPDF для WAV 16 бит"), on => c.UpdateSettings(s => s.WithExportOptions(s.ExportOptions with { Dither = on })));

        autosave = new Toggle(Loc.L("Автосохранение копии восстановления (раз в минуту)"), on => c.UpdateSettings(s => s with { Autosave = on }));
        // The language is offered as three choices rather than a switch.
        language = new Picker<string>(
            new[]
            {
                ("system", Loc.L("Системный")),
                ("ru", "Русский"),
                ("en", "English")
            },
            v => c.UpdateSettings(s => s with { Language = v }),
            "Язык / Language") { Width = 200 };
        Control scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(20, 16, 20, 20),
                Spacing = 14,
                Children =
                {
                    Group(null,
                        Row("Язык / Language", language),
                        Note(Loc.L("Язык интерфейса меняется после перезапуска Wave Studio."))),
                    Group(Loc.L("Запись"),
                        Row(Loc.L("Микрофон"), inputHost),
                        inputMissing,
                        Row(Loc.L("Отсчёт перед записью"), countdown),
                        overdub,
                        Row(Loc.L("Предзапись"), preRoll),
                        Note(Loc.L("Если есть выделение, запись идёт только внутри него (панч-ин): проект начинает звучать раньше на время предзаписи, запись останавливается в конце выделения.")),
                        SliderRow(Loc.L("Коррекция задержки, мс"), latency, latencyText),
                        Note(Loc.L("Задержка устройств учитывается автоматически. Если дубль всё равно опаздывает, увеличьте значение; если спешит — уменьшите.")),
                        monitor,
                        monitorRows),
                    Group(Loc.L("Воспроизведение"), Row(Loc.L("Устройство вывода"), outputHost), outputMissing, follow),
                    Group(Loc.L("Экспорт по умолчанию"), Row(Loc.L("Формат"), format), Row(Loc.L("Громкость"), loudness), Row(Loc.L("Частота#samplerate"), rate), dither),
                    Group(Loc.L("Проект"), autosave, Note(Loc.L("Копия хранится в папке {0} и предлагается к восстановлению, если приложение закрылось нештатно. Файл проекта на диске не перезаписывается.", RecoveryFolderText()))),
                    Group(null,
                        new Border { Child = Ui.Button(Loc.L("Обновить список устройств"), c.ReloadDevices), HorizontalAlignment = HorizontalAlignment.Left },
                        Note(Loc.L("Микрофон и устройство вывода применяются со следующей записи или воспроизведения. Звук не покидает этот компьютер.")))
                }
            }
        };
        // Done, right of the footer, closes – escape and return do the same.
        // It stays outside the scrolling content so it is never scrolled away.
        Button done = Ui.Button(Loc.L("Готово"), close, false, true);
        // Being both default and cancel, Return and Escape both invoke close.
        done.IsDefault = true; done.IsCancel = true; done.MinWidth = 76;
        Control footer = new Border
        {
            Child = done,
            Padding = new Thickness(20, 12, 20, 14),
            BorderBrush = PanelBrushes.Line,
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // Aligned after the footer is built; the border itself spans the full width so its top
        // line does.
        done.HorizontalAlignment = HorizontalAlignment.Right;

        DockPanel composite = new();
        // The footer must be added before the scroll content: a DockPanel's last child fills the
        // remaining space, so this order keeps the footer pinned to the bottom.
        DockPanel.SetDock(footer, Dock.Bottom);
        composite.Children.Add(footer);
        composite.Children.Add(scroll);
        Content = composite;
    }

    private static string RecoveryFolderText()
    {
        // On Windows the folder is shown as the environment-variable form rather than the resolved
        // path.
        return OperatingSystem.IsWindows() ? @"%LOCALAPPDATA%\Wave Studio" : AppPaths.RecoveryDirectory;
    }

    /// <summary>A plate of settings, optionally under a heading, so the sheet reads as a few intentions.</summary>
    /// <remarks>The rows go into a <see cref="StackPanel"/> – not straight into the plate's own
    /// <see cref="Border.Child"/> – because a <see cref="Border"/> holds exactly one child and every
    /// settings group has several rows.</remarks>
    private static Control Group(string? title, params Control[] rows)
    {
        StackPanel stack = new() { Spacing = 10 };
        foreach (Control row in rows)
        {
            stack.Children.Add(row);
        }
        // Alpha 12 of 255 gives a faint white wash over the background.
        Border plate = Ui.Plate(stack, new SolidColorBrush(Color.FromArgb(12, 255, 255, 255)), 8, new Thickness(12, 10));
        plate.BorderBrush = PanelBrushes.Line;
        plate.BorderThickness = new Thickness(1);
        // Without a title the plate is returned directly, with no heading row above it.
        return title is null ? plate : Ui.VStack(6, Ui.Text(title, 12, PanelBrushes.Secondary, FontWeight.SemiBold), plate);
    }

    private static Grid Row(string title, Control control)
    {
        return Ui.Row(Ui.Text(title, 12, wrap: true), control);
    }

    /// <summary>A slider with its label and reading, on the <c>Title | well | Readout</c> shape, so the
    /// caption and the fixed-width figure sit on one line.</summary>
    private static Grid SliderRow(string title, CommitSlider slider, TextBlock value)
    {
        // Caption and readout take their own width; the slider gets whatever is left.
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        TextBlock caption = Ui.Text(title, 12);
        caption.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(value, 2);
        row.Children.Add(caption);
        row.Children.Add(slider);
        row.Children.Add(value);
        return row;
    }

    private static TextBlock Note(string text)
    {
        return Ui.Hint(text);
    }

    /// <summary>A caution line with a lead icon. It is shown only while its condition holds, so a
    /// correct setup never carries one – these are corrections, not always-on copy.</summary>
    private static Control Warning(PanelIcon icon, string text)
    {
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Control glyph = PanelIcons.Make(icon, PanelBrushes.Orange, 14, 1.4);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 1, 6, 0);
        TextBlock caption = Ui.Text(text, 11, PanelBrushes.Orange, wrap: true);
        Grid.SetColumn(caption, 1);
        grid.Children.Add(glyph);
        grid.Children.Add(caption);
        return grid;
    }

    private static Picker<string> DevicePicker(IReadOnlyList<AudioDevice> devices, string saved, string systemTitle, string missingTitle, string name, Action<string> changed)
    {
        // The empty id stands for the system default and always comes first.
        List<(string, string)> items = new() { ("", systemTitle) };
        items.AddRange(devices.Select(d => (d.Id, d.Name)));
        // A saved device that is not connected gets its own entry, so the picker says why nothing is
        // selected instead of showing whichever device happens to be first in the list.
        if (saved.Length > 0 && !devices.Any(d => d.Id == saved))
        {
            items.Add((saved, missingTitle));
        }
        return new Picker<string>(items, changed, name) { Width = 240 };
    }

    protected override void Refresh(StudioController c)
    {
        StudioSettings settings = c.Settings;
        // Rebuilt only when the list or the saved choice under the picker changes, so a refresh
        // triggered by something else does not replace it under the user.
        if (shownInputs != (c.InputDevices, settings.InputDevice))
        {
            shownInputs = (c.InputDevices, settings.InputDevice);
            inputHost!.Content = input = DevicePicker(
                c.InputDevices,
                settings.InputDevice,
                Loc.L("Системный по умолчанию"),
                Loc.L("Не подключён"),
                Loc.L("Микрофон"),
                id => c.UpdateSettings(s => s with { InputDevice = id }));
        }
        if (shownOutputs != (c.OutputDevices, settings.OutputDevice))
        {
            shownOutputs = (c.OutputDevices, settings.OutputDevice);
            outputHost!.Content = output = DevicePicker(
                c.OutputDevices,
                settings.OutputDevice,
                Loc.L("Системное по умолчанию"),
                Loc.L("Не подключено"),
                Loc.L("Устройство вывода"),
                id => c.UpdateSettings(s => s with { OutputDevice = id }));
        }
        // The picker is built before these writes whenever the shown pair first differs from null,
        // so both are non-null here; the saved id is always among the items, either as a real
        // device, the "" system entry, or the added not-connected entry.
        input!.Value = settings.InputDevice;
        output!.Value = settings.OutputDevice;
        inputMissing!.IsVisible = c.SavedInputMissing;
        outputMissing!.IsVisible = c.SavedOutputMissing;

        RecordingPreferences recording = RecordingPreferences.Load(settings);
        countdown!.Value = settings.Countdown;
        overdub!.Value = settings.OverdubPlayback;
        // The picker's choices are whole seconds from PreRollChoices, so the parsed pre-roll is
        // cast to int to match an item.
        preRoll!.Value = (int)recording.PreRoll;
        latency!.Show(recording.LatencyMilliseconds);
        // A refresh that arrives mid-drag would otherwise overwrite the reading with the stored
        // value while the thumb shows another; Show moves only the slider, the text waits for
        // release.
        if (!latency.Dragging)
        {
            latencyText!.Text = PanelText.Signed(recording.LatencyMilliseconds, 0);
        }
        monitor!.Value = settings.MonitorInput;
        // The level slider and the headphone warning are only meaningful while monitoring is on.
        monitorRows!.IsVisible = settings.MonitorInput;
        monitorLevel!.Show(recording.MonitorLevel);
        // Same rule as the latency reading: the text follows the thumb until release, then the
        // committed level.
        if (!monitorLevel.Dragging)
        {
            // Rounds half away from zero to a whole percent, matching the drag reading: 0.125
            // gives 13 %, 0.5 gives 50 %.
            monitorText!.Text = $"{(int)Math.Round(recording.MonitorLevel * 100, MidpointRounding.AwayFromZero)} %";
        }
        follow!.Value = settings.FollowPlayhead;

        ExportOptions export = settings.ExportOptions;
        format!.Value = export.Format;
        loudness!.Value = export.Loudness;
        rate!.Value = export.SampleRate;
        // The dither toggle reads ExportDither while it writes through ExportOptions; both must
        // reflect the same value for the toggle to stay in step.
        dither!.Value = settings.ExportDither;
        autosave!.Value = settings.Autosave;
        // Any stored value other than "ru" or "en", including an empty or unknown code, is shown
        // as the system choice, so the picker never has nothing selected.
        language!.Value = settings.Language is "ru" or "en" ? settings.Language : "system";
    }
}
