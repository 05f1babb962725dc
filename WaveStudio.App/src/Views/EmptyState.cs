/*
 * Shows a centered placeholder with an icon, a title, buttons that call the controller's open,
 * record and demo actions, and two contact links opened through
 * AvaloniaUserInteraction.OpenOrReport. A Watch on the controller keeps the whole panel disabled
 * while the controller reports Locked, and Detach ends that subscription.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Controls;
using WaveStudio.App.Services;
using WaveStudio.App.Theme;
using WaveStudio.Core;
using WaveStudio.Core.Studio;
using static WaveStudio.Core.Loc;

namespace WaveStudio.App.Views;

public sealed class EmptyState : Panel, IWorkspace
{
    private readonly Watch watch;
    /// <summary>
    /// Only unsubscribes the Watch from the controller. After this the panel keeps whatever enabled
    /// state it last had.
    /// </summary>
    public new void Detach() => watch.Dispose();

    public EmptyState(StudioController c)
    {
        watch = new(c);
        var glyph = new IconView
        {
            Icon = "waveform.path", Width = 72, Height = 72, Weight = 0.4,
            Foreground = Paint.Brush(Palette.Accent, 0.75), HorizontalAlignment = HorizontalAlignment.Center
        };
        var title = UI.Label(L("Новый проект"), 22, weight: FontWeight.Medium);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var open = UI.Button(L("Открыть аудио"), () => c.OpenPanel(), "folder", accent: true, size: 13);
        var record = UI.Button(L("Записать"), () => c.Record(), "mic", size: 13);
        var row = UI.Row(12, open, record);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        var demo = UI.Flat(UI.Label(L("Демо-проект"), 12, Paint.Accent), () => c.LoadDemo());
        demo.HorizontalAlignment = HorizontalAlignment.Center;
        demo.Cursor = new Cursor(StandardCursorType.Hand);
        var tgButton = UI.Flat(UI.Label("@studio_contact", 12, Paint.Accent),
            () => AvaloniaUserInteraction.OpenOrReport(c, "https://t.me/studio_contact"));
        var mailButton = UI.Flat(UI.Label("contact@studio.example", 12, Paint.Accent),
            () => AvaloniaUserInteraction.OpenOrReport(c, "mailto:contact@studio.example"));
        var contact = UI.Row(12, tgButton, mailButton);
        contact.HorizontalAlignment = HorizontalAlignment.Center;
        var box = UI.Column(22, glyph, title, row, demo, contact);
        box.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(box);
        // Watch.On runs the action once right away, so the panel starts with the current lock
        // state. It then runs again each time Locked is raised.
        watch.On(() => IsEnabled = !c.Locked, nameof(StudioController.Locked));
    }
}
