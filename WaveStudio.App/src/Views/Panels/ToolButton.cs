using Avalonia.Controls;
using Avalonia.Media;

namespace WaveStudio.App.Views.Panels;

/// <summary>
/// The square transport button used in the toolbar row. A real Button subclass with its own
/// styling — not a styled Button inside a bordered Button, which renders its own chrome
/// inside the custom border and reads as an awkward nested button. This one is one surface.
/// </summary>
public sealed class ToolButton : Button
{
    private readonly Control icon;
    private readonly IBrush tint;
    private bool active;

    public ToolButton(PanelIcon symbol, string title, Action click, IBrush? tint = null, bool active = false)
    {
        // Kept so Active can switch between the filled and transparent looks without the caller
        // passing the brush again.
        this.tint = tint ?? PanelBrushes.Text;
        Classes.Add("tool");
        icon = PanelIcons.Make(symbol, this.tint, 16);
        Content = icon;
        ToolTip.SetTip(this, title);
        Ui.AutomationHelp(this, title);
        Click += (_, _) => click();
        // Set through the property, not the field, so the initial background, class and icon
        // colour match the toggled state.
        Active = active;
    }

    /// <summary>
    /// Reuses the theme's Button styles for this subclass; without it the subclass would get no
    /// Button template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    /// <summary>Filled (toggled-on state) or transparent. Drives both background and icon contrast.</summary>
    public bool Active
    {
        get => active;
        set
        {
            active = value;
            Classes.Set("active", value);
            Background = value ? tint : Brushes.Transparent;
            // When filled, the icon takes the background brush so it stays visible against the
            // tint.
            PanelIcons.Recolor(icon, value ? PanelBrushes.Background : tint);
        }
    }
}
