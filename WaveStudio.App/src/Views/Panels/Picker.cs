using Avalonia.Controls;

namespace WaveStudio.App.Views.Panels;

/// <summary>
/// A drop-down of titled values. Choosing one reports it; setting <see cref="Value"/> from code
/// reports nothing, and a value not in the list clears the selection.
/// </summary>
public sealed class Picker<T> : ComboBox
{
    private readonly List<T> values = [];
    private readonly Action<T> changed;
    private bool syncing;

    /// <param name="items">The values and their titles, in order.</param>
    /// <param name="changed">Called with the value the user chose.</param>
    /// <param name="name">The accessible name.</param>
    public Picker(IEnumerable<(T Value, string Title)> items, Action<T> changed, string name)
    {
        this.changed = changed;
        var titles = new List<string>();
        foreach (var (value, title) in items)
        {
            values.Add(value);
            titles.Add(title);
        }
        ItemsSource = titles;
        Ui.AutomationHelp(this, name);
        SelectionChanged += (_, _) =>
        {
            if (!syncing && SelectedIndex >= 0 && SelectedIndex < values.Count) this.changed(values[SelectedIndex]);
        };
    }

    /// <summary>Uses the theme's ComboBox template.</summary>
    protected override Type StyleKeyOverride => typeof(ComboBox);

    /// <summary>The chosen value, or default when nothing is chosen.</summary>
    public T? Value
    {
        get => SelectedIndex >= 0 && SelectedIndex < values.Count ? values[SelectedIndex] : default;
        set
        {
            syncing = true;
            SelectedIndex = values.FindIndex(v => EqualityComparer<T>.Default.Equals(v, value));
            syncing = false;
        }
    }
}
