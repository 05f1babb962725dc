/*
 * Static factories that build Avalonia controls for the panel views: text blocks, stacks, grids,
 * buttons and bordered plates. Each call returns a new control, set up from its arguments, that
 * the caller adds to a tree. Style classes such as "section", "hint", "accent" and "plain" hand
 * the final look to the stylesheet. Button factories wrap a plain Action into Click and drop the
 * event arguments. IconButton names itself through AutomationHelp, so its tooltip and accessible
 * name match.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using WaveStudio.App.Theme;

namespace WaveStudio.App.Views.Panels;

/// <summary>Primitives shared by the panel views.</summary>
public static class Ui
{
    public static readonly FontFamily Mono = Paint.Mono;

    public static TextBlock Text(string text, double size = 11, IBrush? brush = null, FontWeight weight = FontWeight.Normal,
        bool mono = false, bool wrap = false, bool trim = false, bool italic = false)
    {
        // Each optional setting below is applied only when asked for. Otherwise the block inherits
        // the foreground and font from its parent.
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center };
        if (italic) t.FontStyle = FontStyle.Italic;
        if (brush is not null) t.Foreground = brush;
        if (mono) t.FontFamily = Mono;
        if (wrap) t.TextWrapping = TextWrapping.Wrap;
        if (trim) t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    public static TextBlock Section(string text) =>
        new() { Text = text, Classes = { "section" }, VerticalAlignment = VerticalAlignment.Center };

    public static TextBlock Subhead(string text) =>
        new() { Text = text, Classes = { "subhead" }, TextWrapping = TextWrapping.Wrap };

    public static TextBlock Hint(string text, double size = 10) =>
        new() { Text = text, FontSize = size, Classes = { "hint" } };

    public static Border Divider(double vertical = 0) => new()
    {
        Height = 1,
        Background = PanelBrushes.Line,
        Margin = new Thickness(0, vertical),
    };

    public static StackPanel VStack(double spacing, params Control[] children)
    {
        var p = new StackPanel { Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static StackPanel HStack(double spacing, params Control[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    /// <summary>A horizontal row: the leading control fills; the rest sit to its right.</summary>
    public static Grid Row(Control leading, params Control[] trailing)
    {
        // One star column for the leading control, plus one Auto column per trailing control. With
        // two trailing controls the definition is "*,Auto,Auto". The leading control stays in
        // column 0 by default.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*" + string.Concat(Enumerable.Repeat(",Auto", trailing.Length))) };
        grid.Children.Add(leading);
        for (var i = 0; i < trailing.Length; i++)
        {
            Grid.SetColumn(trailing[i], i + 1);
            // A caller's own margin is kept. Only an unset margin gets the default gap: 6 before
            // the first trailing control and 4 between the rest.
            if (trailing[i].Margin == default) trailing[i].Margin = new Thickness(i == 0 ? 6 : 4, 0, 0, 0);
            trailing[i].VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(trailing[i]);
        }
        return grid;
    }

    /// <summary>
    /// Label/control form where the columns actually line up — unlike
    /// nested HStacks, every column shares one width.
    /// </summary>
    public static Grid Columns(int columns, double spacing, double rowSpacing, IReadOnlyList<Control> items)
    {
        var grid = new Grid();
        // Columns alternate between content and fixed-width spacers. For 3 columns the definitions
        // are star, spacing, star, spacing, star, so content sits only at even indices.
        for (var c = 0; c < columns; c++)
        {
            if (c > 0) grid.ColumnDefinitions.Add(new ColumnDefinition(spacing, GridUnitType.Pixel));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }
        // Ceiling division, so a part-filled last row still gets a row. For example, 7 items in 3
        // columns give 3 rows. Columns must be positive, and no items gives no rows.
        var rows = (items.Count + columns - 1) / columns;
        for (var r = 0; r < rows; r++)
        {
            // Row spacers work like the column spacers, so content rows also sit at even indices.
            if (r > 0) grid.RowDefinitions.Add(new RowDefinition(rowSpacing, GridUnitType.Pixel));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        for (var i = 0; i < items.Count; i++)
        {
            // Items fill row by row. Item 4 with 3 columns lands at column (4 % 3) * 2 = 2 and row
            // (4 / 3) * 2 = 2.
            Grid.SetColumn(items[i], (i % columns) * 2);
            Grid.SetRow(items[i], (i / columns) * 2);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    public static Button Button(string title, Action click, bool wide = false, bool accent = false,
        bool small = false, PanelIcon? icon = null, string? help = null)
    {
        // With an icon, the content becomes an icon-and-text label. An accent button draws it in
        // the background brush so it contrasts with the filled accent surface; any other button
        // uses the text brush.
        var button = new Button { Content = icon is { } i ? Label(i, title, accent ? PanelBrushes.Background : PanelBrushes.Text) : title };
        if (wide) button.Classes.Add("wide");
        if (accent) button.Classes.Add("accent");
        if (small) button.Classes.Add("small");
        if (help is not null) ToolTip.SetTip(button, help);
        button.Click += (_, _) => click();
        return button;
    }

    public static StackPanel Label(PanelIcon icon, string title, IBrush brush, double size = 11) => HStack(6,
        PanelIcons.Make(icon, brush),
        new TextBlock { Text = title, FontSize = size, VerticalAlignment = VerticalAlignment.Center });

    /// <summary>Square text-less button carrying its own vector icon (see PanelIcons).</summary>
    public static Button IconButton(PanelIcon icon, string help, Action click, IBrush? brush = null, double size = 14)
    {
        var button = new Button
        {
            Content = PanelIcons.Make(icon, brush ?? PanelBrushes.Secondary, size),
            Classes = { "plain" },
            Padding = new Thickness(2)
        };
        ToolTip.SetTip(button, help);
        AutomationHelp(button, help);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// What screen readers and UI automation should announce for a control.
    /// Icon buttons are tooltip-named through here, so a screen reader
    /// announces the same vocabulary the tooltips show.
    /// </summary>
    public static void AutomationHelp(Control control, string name) =>
        Avalonia.Automation.AutomationProperties.SetName(control, name);

    public static Border Plate(Control child, IBrush background, double radius = 6, Thickness? padding = null) => new()
    {
        Child = child,
        Background = background,
        CornerRadius = new CornerRadius(radius),
        Padding = padding ?? new Thickness(10),
    };

    /// <summary>
    /// A corner radius of half the size turns the square into a circle.
    /// </summary>
    public static Border Dot(IBrush brush, double size = 5) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = brush,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Returns the same control, so a width can be set inline inside a VStack or Row call.
    /// </summary>
    public static T Fixed<T>(T control, double width) where T : Control
    {
        control.Width = width;
        return control;
    }
}
