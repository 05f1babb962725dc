/*
 * Holds factory helpers that build the styled Avalonia controls the views assemble their layouts
 * from: labels, rows, columns, divider lines and buttons. Each button helper wires the given
 * Action to Click and makes the button non-focusable. The Dock and Tip extensions return the
 * control they were called on, so they can be chained inside collection initializers and argument
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using static WaveStudio.Core.Loc;

namespace WaveStudio.App.Views;

public static class UI
{
    /// <summary>
    /// A null brush falls back to Paint.Primary. Long text is cut off with an ellipsis rather than
    /// wrapped. The mono flag switches to Paint.Mono.
    /// </summary>
    public static TextBlock Label(string text = "", double size = 11, IBrush? brush = null,
        bool mono = false, FontWeight weight = FontWeight.Normal, bool center = false) => new()
    {
        Text = text, FontSize = size, Foreground = brush ?? Paint.Primary, FontWeight = weight,
        TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        FontFamily = mono ? Paint.Mono : FontFamily.Default,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    public static StackPanel Row(double spacing, params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        row.Children.AddRange(children);
        return row;
    }

    public static StackPanel Column(double spacing, params Control[] children)
    {
        var column = new StackPanel { Spacing = spacing };
        column.Children.AddRange(children);
        return column;
    }

    public static Border HLine() => new() { Height = 1, Background = Paint.Line };
    public static Border VLine() => new() { Width = 1, Background = Paint.Line };
    public static Border ToolDivider() => new()
    {
        Width = 1, Height = 20, Background = Paint.Line, Margin = new(3, 0), VerticalAlignment = VerticalAlignment.Center
    };

    public static ToolButton Tool(string icon, string title, Action action, IBrush? tint = null)
    {
        var button = new ToolButton { Icon = icon, Title = title, Tint = tint };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The icon is only added when one is given, and sits before the title. With accent set, the
    /// icon is drawn in Paint.Background and the button gets the "accent" style class.
    /// </summary>
    public static Button Button(string title, Action action, string? icon = null,
        bool accent = false, double size = 12)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (icon != null)
            row.Children.Add(new IconView { Icon = icon, Width = 13, Height = 13,
                Foreground = accent ? Paint.Background : Paint.Primary });
        row.Children.Add(new TextBlock { Text = title, FontSize = size, VerticalAlignment = VerticalAlignment.Center });
        // Focusable = false means clicking the button does not take keyboard focus away from the
        // control that holds it.
        var button = new Button { Content = row, Focusable = false };
        if (accent) button.Classes.Add("accent");
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Wraps any content in a zero-padding, transparent button with the "flat" style class. The
    /// tooltip is only set when tip is not null.
    /// </summary>
    public static Button Flat(Control content, Action action, string? tip = null)
    {
        var button = new Button { Content = content, Focusable = false, Padding = new(0),
            Background = Brushes.Transparent };
        button.Classes.Add("flat");
        if (tip != null) ToolTip.SetTip(button, tip);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A plain Border with stretch alignment and no size of its own, used to fill leftover space.
    /// </summary>
    public static Control Spacer() => new Border { HorizontalAlignment = HorizontalAlignment.Stretch };

    public static T Dock<T>(this T control, Dock dock) where T : Control
    {
        DockPanel.SetDock(control, dock);
        return control;
    }
    public static T Tip<T>(this T control, string tip) where T : Control
    {
        ToolTip.SetTip(control, tip);
        return control;
    }

    /// <summary>
    /// Simply invokes the delegate and returns its task. An exception thrown before the delegate's
    /// first await reaches the caller directly.
    /// </summary>
    public static Task Run(Func<Task> action) => action();
}
