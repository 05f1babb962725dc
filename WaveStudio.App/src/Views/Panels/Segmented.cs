using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace WaveStudio.App.Views.Panels;

/// <summary>
/// A row of equal-width <c>segment</c> toggle buttons of which one is on. A click on another
/// segment reports its value; setting <see cref="Value"/> from code reports nothing.
/// </summary>
public sealed class Segmented<T> : UserControl
{
    private readonly List<(T Value, ToggleButton Button)> segments = [];
    private T? value;

    /// <param name="items">The values and their titles, in order.</param>
    /// <param name="changed">Called with the value the user picked.</param>
    /// <param name="fontSize">Text size of the segments.</param>
    public Segmented(IEnumerable<(T Value, string Title)> items, Action<T> changed, double fontSize = 11)
    {
        var grid = new Grid();
        foreach (var (item, title) in items)
        {
            var button = new ToggleButton
            {
                Content = title,
                FontSize = fontSize,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Classes = { "segment" },
            };
            button.Click += (_, _) =>
            {
                // A click on the segment already on keeps it on and reports nothing.
                var picked = !EqualityComparer<T>.Default.Equals(item, value);
                Value = item;
                if (picked) changed(item);
            };
            Grid.SetColumn(button, segments.Count);
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.Children.Add(button);
            segments.Add((item, button));
        }
        Content = grid;
    }

    /// <summary>The value whose segment is on.</summary>
    public T? Value
    {
        get => value;
        set
        {
            this.value = value;
            foreach (var (item, button) in segments)
                button.IsChecked = EqualityComparer<T>.Default.Equals(item, value);
        }
    }
}
