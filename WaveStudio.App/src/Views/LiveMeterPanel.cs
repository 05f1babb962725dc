/*
 * Shows the transport's live loudness and phase readings, or an input indicator while recording.
 * The constructor builds both views into one panel and registers callbacks with the watch, each
 * keyed to a transport property name, that push the latest value into the matching control. The
 * two views overlap in the panel and are shown alternately by the Recording flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Controls;
using WaveStudio.Core;
using WaveStudio.Core.Audio;

namespace WaveStudio.App.Views;

/// <summary>Live-метры цепочки: громкость LUFS и фазовая корреляция.</summary>
public sealed class LiveMeterPanel : Panel
{
    public LiveMeterPanel(WaveStudio.Core.Audio.IAudioTransport transport, Watch watch)
    {
        Width = 170;
        VerticalAlignment = VerticalAlignment.Center;
        var momentary = Readout("M");
        var shortTerm = Readout("S");
        var loudness = UI.Tip(UI.Column(3, momentary.Row, shortTerm.Row),
            Loc.L("Громкость LUFS (BS.1770): M — мгновенная, окно 400 мс; S — краткосрочная, окно 3 с"));
        loudness.HorizontalAlignment = HorizontalAlignment.Right;
        var correlation = new CorrelationMeter { Width = 84, VerticalAlignment = VerticalAlignment.Center };
        var meters = UI.Row(10, loudness, correlation);
        meters.HorizontalAlignment = HorizontalAlignment.Right;

        // Режим записи: индикатор входа вместо счётчиков громкости.
        var recCaption = UI.Label(Loc.L("ВХОД"), 9, WaveStudio.App.Theme.Paint.Red, true, FontWeight.Medium);
        var monCaption = UI.Label("", 9, WaveStudio.App.Theme.Paint.Secondary, true, FontWeight.Medium);
        var record = UI.Tip(UI.Row(6, new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7, Fill = WaveStudio.App.Theme.Paint.Red }, UI.Column(2, recCaption, monCaption)),
            Loc.L("Индикатор уровня показывает пиковый уровень микрофона"));
        record.HorizontalAlignment = HorizontalAlignment.Right;

        // Both groups sit in the same panel cell; the Recording callback keeps exactly one of them
        // visible.
        Children.Add(meters);
        Children.Add(record);
        watch.On(() =>
        {
            record.IsVisible = transport.Recording;
            meters.IsVisible = !transport.Recording;
        }, nameof(IAudioTransport.Recording));
        watch.On(() => recCaption.Text = transport.Overdubbing ? Loc.L("ВХОД · ПОВЕРХ") : Loc.L("ВХОД"), nameof(IAudioTransport.Overdubbing));
        watch.On(() => monCaption.Text = transport.Monitoring ? Loc.L("мониторинг вкл.") : Loc.L("мониторинг выкл."), nameof(IAudioTransport.Monitoring));
        watch.On(() => momentary.Show(transport.MomentaryLufs), nameof(IAudioTransport.MomentaryLufs));
        watch.On(() => shortTerm.Show(transport.ShortTermLufs), nameof(IAudioTransport.ShortTermLufs));
        watch.On(() => correlation.Value = transport.PhaseCorrelation, nameof(IAudioTransport.PhaseCorrelation));
    }

    /// <summary>
    /// Builds one label-value-unit row and returns it with a setter that the watch callbacks use to
    /// update the value in place.
    /// </summary>
    private static (StackPanel Row, System.Action<double?> Show) Readout(string label)
    {
        var value = UI.Label("—", 9, WaveStudio.App.Theme.Paint.Secondary, true, FontWeight.Medium);
        value.Width = 38;
        value.TextAlignment = Avalonia.Media.TextAlignment.Right;
        var row = UI.Row(4,
            UI.Label(label, 9, WaveStudio.App.Theme.Paint.Secondary, true, FontWeight.Medium), value,
            UI.Label("LUFS", 9, WaveStudio.App.Theme.Paint.Secondary, true, FontWeight.Medium));
        return (row, lufs =>
        {
            // Invariant culture keeps the decimal point fixed regardless of locale; for example
            // -14.26 shows as -14.3, and no reading shows a dash.
            value.Text = lufs?.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            // Readings above -9 LUFS turn orange, so -8.5 is orange while -9 itself stays white;
            // no reading falls back to the secondary colour.
            value.Foreground = lufs is { } l
                ? (l > -9 ? WaveStudio.App.Theme.Paint.Orange : Avalonia.Media.Brushes.White)
                : WaveStudio.App.Theme.Paint.Secondary;
        });
    }
}
