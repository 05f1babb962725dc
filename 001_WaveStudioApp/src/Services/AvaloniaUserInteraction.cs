// SCAFFOLD: replaced by the real pickers and questions (issue "The start").
using Avalonia.Controls;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Services;

public sealed class AvaloniaUserInteraction(Func<Window?> owner) : IUserInteraction
{
    public Task<IReadOnlyList<string>?> PickFilesToOpen(string title, IReadOnlyList<FileFilter> filters, bool multiple) => throw new NotImplementedException("SCAFFOLD");
    public Task<string?> PickFileToSave(string title, IReadOnlyList<FileFilter> filters, string suggestedName) => throw new NotImplementedException("SCAFFOLD");
    public Task<string?> PickFolder(string title, string acceptButton) => throw new NotImplementedException("SCAFFOLD");
    public Task<int> Ask(string message, string details, IReadOnlyList<string> buttons) => throw new NotImplementedException("SCAFFOLD");
    public Task<SaveChangesChoice> AskToSaveChanges(string message, string projectTitle) => throw new NotImplementedException("SCAFFOLD");
    public void Reveal(IReadOnlyList<string> paths) => throw new NotImplementedException("SCAFFOLD");
    public bool OpenGuide() => throw new NotImplementedException("SCAFFOLD");
    public static void OpenOrReport(StudioController controller, string url) => throw new NotImplementedException("SCAFFOLD");
}
