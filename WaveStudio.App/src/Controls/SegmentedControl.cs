using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Theme;

namespace WaveStudio.App.Controls;

/// <summary>
/// A row of mutually exclusive text segments of equal width. A click raises <see cref="Picked"/>;
/// setting <see cref="SelectedIndex"/> from code only moves the highlight.
/// </summary>
public sealed class SegmentedControl : Border
{
    private readonly Grid row = new();
    private IReadOnlyList<string> items = [];
    private int selected = -1;
    private bool small;

    public SegmentedControl()
    {
        Background = Paint.Black(0.25);
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(2);
        Child = row;
        Rebuild();
    }

    /// <summary>The segment titles, in order.</summary>
    public IReadOnlyList<string> Items
    {
        get => items;
        set { items = value; Rebuild(); }
    }

    /// <summary>Lower, with smaller text.</summary>
    public bool IsSmall
    {
        get => small;
        set { small = value; Rebuild(); }
    }

    /// <summary>The highlighted segment; -1 for none.</summary>
    public int SelectedIndex
    {
        get => selected;
        set { selected = value; Highlight(); }
    }

    /// <summary>The index of a clicked segment.</summary>
    public event Action<int>? Picked;

    private void Rebuild()
    {
        row.Children.Clear();
        row.ColumnDefinitions.Clear();
        Height = small ? 22 : 28;
        for (var i = 0; i < items.Count; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            var index = i;
            var segment = new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = items[i],
                    FontSize = small ? 10 : 11,
                    FontWeight = FontWeight.Medium,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(4, 0),
                },
            };
            segment.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(segment).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                SelectedIndex = index;
                Picked?.Invoke(index);
            };
            Grid.SetColumn(segment, i);
            row.Children.Add(segment);
        }
        Highlight();
    }

    private void Highlight()
    {
        for (var i = 0; i < row.Children.Count; i++)
        {
            var segment = (Border)row.Children[i];
            var on = i == selected;
            segment.Background = on ? Paint.Raised : Brushes.Transparent;
            ((TextBlock)segment.Child!).Foreground = on ? Paint.Primary : Paint.Secondary;
        }
    }
}
