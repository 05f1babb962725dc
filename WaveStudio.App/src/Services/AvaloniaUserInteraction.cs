using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WaveStudio.App.Dialogs;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Services;

/// <summary>
/// The studio's questions and pickers on Avalonia: the pickers of the owner window's storage
/// provider, questions as small modal windows in the sheets' look, and the OS for revealing files
/// and opening links. <paramref name="owner"/> yields the window to put them over, null while none.
/// </summary>
public sealed class AvaloniaUserInteraction(Func<Window?> owner) : IUserInteraction
{
    public async Task<IReadOnlyList<string>?> PickFilesToOpen(string title, IReadOnlyList<FileFilter> filters, bool multiple)
    {
        if (owner() is not { } window) return null;
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = multiple, FileTypeFilter = Types(filters)
        });
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        return paths.Count == 0 ? null : paths;
    }

    public async Task<string?> PickFileToSave(string title, IReadOnlyList<FileFilter> filters, string suggestedName)
    {
        if (owner() is not { } window) return null;
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title, SuggestedFileName = suggestedName, FileTypeChoices = Types(filters),
            DefaultExtension = filters.FirstOrDefault()?.Extensions.FirstOrDefault(), ShowOverwritePrompt = true
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>Avalonia's folder picker has no caption for its accept button; the title names the job.</summary>
    public async Task<string?> PickFolder(string title, string acceptButton)
    {
        if (owner() is not { } window) return null;
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <summary>The index of the button pressed; -1 when the question is closed or escaped.</summary>
    public Task<int> Ask(string message, string details, IReadOnlyList<string> buttons) =>
        Question(message, details, [.. buttons.Select((title, i) => (title, i))], -1, cancel: null);

    public Task<SaveChangesChoice> AskToSaveChanges(string message, string projectTitle) =>
        Question(message, projectTitle,
            [(Loc.L("Не сохранять"), SaveChangesChoice.Discard), (Loc.L("Отмена"), SaveChangesChoice.Cancel),
             (Loc.L("Сохранить"), SaveChangesChoice.Save)],
            SaveChangesChoice.Cancel, cancel: SaveChangesChoice.Cancel, preferred: SaveChangesChoice.Save);

    /// <summary>Opens the folder of the first path in the system's file manager, the file selected where it can.</summary>
    public void Reveal(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        var path = Path.GetFullPath(paths[0]);
        var start = OperatingSystem.IsWindows() ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            : OperatingSystem.IsMacOS() ? new ProcessStartInfo("open", ["-R", path])
            : new ProcessStartInfo("xdg-open", [Path.GetDirectoryName(path) ?? path]);
        try
        {
            Process.Start(start)?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No file manager to hand the folder to: the export itself succeeded.
        }
    }

    /// <summary>The program ships no guide.</summary>
    public bool OpenGuide() => false;

    /// <summary>Opens a link (web page, mail) through the system; a failure becomes the controller's error.</summary>
    public static void OpenOrReport(StudioController controller, string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            controller.Error = Loc.L("Не удалось открыть ссылку {0}: {1}", url, e.Message);
        }
    }

    private static List<FilePickerFileType> Types(IReadOnlyList<FileFilter> filters) =>
        [.. filters.Select(f => new FilePickerFileType(f.Title) { Patterns = [.. f.Extensions.Select(e => "*." + e)] })];

    /// <summary>
    /// A small modal window over the owner: the message, its details and a row of buttons; the
    /// answer is the value of the button pressed, <paramref name="dismissed"/> when closed
    /// otherwise. Enter presses <paramref name="preferred"/> (else the first button), Esc
    /// <paramref name="cancel"/>.
    /// </summary>
    private async Task<T> Question<T>(string message, string details, (string Title, T Value)[] buttons,
        T dismissed, T? cancel, T? preferred = null) where T : struct
    {
        var window = new Window { Width = 420, SizeToContent = SizeToContent.Height, Title = "Wave Studio" };
        SheetWindow.ApplyLook(window);
        var answer = dismissed;
        var row = Ui.HStack(8);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        var first = true;
        foreach (var (title, value) in buttons)
        {
            var isDefault = preferred is { } p ? p.Equals(value) : first;
            var button = Ui.Button(title, () => { answer = value; window.Close(); }, accent: isDefault);
            button.IsDefault = isDefault;
            button.IsCancel = cancel is { } c && c.Equals(value);
            button.MinWidth = 76;
            row.Children.Add(button);
            first = false;
        }
        var text = Ui.VStack(16, Ui.Text(message, 13, null, FontWeight.SemiBold, wrap: true));
        if (details.Length > 0) text.Children.Add(Ui.Text(details, 12, PanelBrushes.Secondary, wrap: true));
        text.Children.Add(row);
        text.Margin = new(20);
        window.Content = text;
        // Without a cancel button, Esc closes the question unanswered.
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !e.Handled) window.Close();
        };

        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        if (owner() is { IsVisible: true } parent) _ = window.ShowDialog(parent);
        else window.Show();
        await closed.Task;
        return answer;
    }
}
