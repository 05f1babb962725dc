using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using WaveStudio.App.Theme;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views;

/// <summary>Menu items for the context menus and flyouts of the timeline.</summary>
public static class Menus
{
    /// <summary>
    /// A header as a menu shows it literally: an underscore would otherwise mark an access key and
    /// vanish, so names with underscores keep them.
    /// </summary>
    public static string Title(string text) => text.Replace("_", "__");

    /// <summary>A command item, with an optional picture before its title.</summary>
    public static MenuItem Item(string title, Action action, bool enabled = true, Control? image = null)
    {
        var item = new MenuItem { Header = Title(title), IsEnabled = enabled, Icon = image };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>An item without a command: the parent of a submenu, or a caption when disabled.</summary>
    public static MenuItem Header(string title, bool enabled) => new() { Header = Title(title), IsEnabled = enabled };

    /// <summary>A dot in one of the lane colours.</summary>
    public static Control Swatch(int color) => new Ellipse { Width = 10, Height = 10, Fill = Paint.Track(color) };

    /// <summary>The clip's fade and envelope commands.</summary>
    public static IEnumerable<Control> ClipAutomationItems(StudioController controller, Track clip)
    {
        var id = clip.Id;
        yield return new Separator();
        yield return Item(Loc.L("Огибающие громкости и панорамы"), () => controller.ShowEnvelopes = !controller.ShowEnvelopes,
            image: controller.ShowEnvelopes ? new Controls.IconView { Icon = "checkmark", Foreground = Paint.Primary, Width = 12, Height = 12 } : null);
        yield return Item(Loc.L("Очистить огибающие"), () => controller.ClearEnvelopes(id),
            !clip.VolumeEnvelope.IsDefaultOrEmpty || !clip.PanEnvelope.IsDefaultOrEmpty);
        yield return Item(Loc.L("Убрать нарастание и затухание"), () => controller.RemoveFades(id),
            clip.FadeIn > 0 || clip.FadeOut > 0);
    }
}
