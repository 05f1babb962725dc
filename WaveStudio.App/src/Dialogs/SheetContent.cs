using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>Содержимое листа, открываемого по кнопке панели. Наследник наполняет <see cref="ControllerView.Content"/>
/// и обновляет его своими средствами при <see cref="Refresh"/>.</summary>
public abstract class SheetContent : ControllerView
{
    // Фон листа
    public static readonly IBrush SheetBackground = new SolidColorBrush(Color.FromRgb(36, 38, 41));

    /// <summary>Заголовок листа; показывается во всплывающем окне.</summary>
    public abstract string Title { get; }

    /// <summary>Ширина листа.</summary>
    public virtual double SheetWidth => 420;

    /// <summary>Закрытие по Esc и по щелчку мимо листа. Пока идёт работа, лист не закрывается.</summary>
    public virtual bool CanDismiss(StudioController controller) => true;

    /// <summary>
    /// Closes the sheet without applying it; called for Esc and for a click outside the sheet once
    /// CanDismiss allows it.
    /// </summary>
    public abstract void Dismiss(StudioController controller);

    /// <summary>Заголовок, как у листа проекта.</summary>
    protected static TextBlock Heading(string text)
        => Ui.Text(text, 20, null, FontWeight.SemiBold, false, true);

    /// <summary>Строка с кнопками: «по умолчанию» слева, действия справа.</summary>
    protected static Grid Buttons(Control? leading, params Control[] trailing)
    {
        // Column 0 is star-sized and takes the leftover width, so the trailing buttons stay pushed
        // to the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*" + string.Concat(Enumerable.Repeat(",Auto", trailing.Length))),
        };
        // Leading stays in column 0; with no leading control that column is left empty, and the
        // trailing buttons still sit on the right.
        if (leading is not null)
        {
            leading.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(leading);
        }
        for (var i = 0; i < trailing.Length; i++)
        {
            // Trailing buttons take columns 1..n, matching the one Auto column added for each of
            // them.
            Grid.SetColumn(trailing[i], i + 1);
            trailing[i].Margin = new Thickness(8, 0, 0, 0);
            grid.Children.Add(trailing[i]);
        }
        return grid;
    }

    /// <summary>Кнопка отмены: Esc закрывает лист.</summary>
    protected static Button Cancel(string title, Action click)
    {
        var button = Ui.Button(title, click);
        // IsCancel lets Esc press this button, so Esc goes through the same click action as the
        // button itself.
        button.IsCancel = true;
        button.MinWidth = 76;
        return button;
    }

    /// <summary>Кнопка действия по умолчанию: Enter применяет лист.</summary>
    protected static Button Default(string title, Action click, bool accent = true)
    {
        var button = Ui.Button(title, click, accent: accent);
        // IsDefault lets Enter press this button, which applies the sheet with the same action as
        // a click.
        button.IsDefault = true;
        button.MinWidth = 76;
        return button;
    }

    /// <summary>Текст ошибки и значок; скрыт, пока ошибки нет.</summary>
    protected sealed class ErrorText : UserControl
    {
        private readonly TextBlock text;

        public ErrorText()
        {
            text = new TextBlock { FontSize = 11, Foreground = PanelBrushes.Orange, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            var icon = PanelIcons.Make(PanelIcon.Warning, PanelBrushes.Orange, 14, 1.4);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 1, 6, 0);
            Grid.SetColumn(text, 1);
            grid.Children.Add(icon);
            grid.Children.Add(text);
            Content = grid;
            IsVisible = false;
        }

        public void Show(StudioController controller)
        {
            // The text shows only when the controller marks the error for the sheet and an error
            // exists; otherwise it stays hidden even with text set.
            IsVisible = controller.SheetShowsError && controller.Error is not null;
            // Null error becomes an empty string, so stale text is cleared while the control is
            // hidden.
            text.Text = controller.Error ?? "";
        }
    }
}
