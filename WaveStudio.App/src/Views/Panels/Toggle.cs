using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WaveStudio.App.Views.Panels;

/// <summary>
/// A switch with its title on the left. A flip reports the new state; setting
/// <see cref="Value"/> from code reports nothing.
/// </summary>
public sealed class Toggle : UserControl
{
    private readonly ToggleSwitch toggle;
    private readonly TextBlock title;
    private bool syncing;

    public Toggle(string title, Action<bool> changed, string? help = null)
    {
        this.title = Ui.Text(title, 12, null, FontWeight.Normal, false, true);
        toggle = new ToggleSwitch
        {
            OnContent = null, OffContent = null, MinWidth = 0, Padding = default,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Ui.AutomationHelp(toggle, title);
        toggle.IsCheckedChanged += (_, _) =>
        {
            if (!syncing) changed(toggle.IsChecked == true);
        };
        if (help is not null) ToolTip.SetTip(this, help);
        Content = Ui.Row(this.title, toggle);
    }

    /// <summary>On or off.</summary>
    public bool Value
    {
        get => toggle.IsChecked == true;
        set
        {
            syncing = true;
            toggle.IsChecked = value;
            syncing = false;
        }
    }

    /// <summary>The title, which also names the switch for screen readers.</summary>
    public string Title
    {
        get => title.Text ?? "";
        set
        {
            title.Text = value;
            Ui.AutomationHelp(toggle, value);
        }
    }
}
