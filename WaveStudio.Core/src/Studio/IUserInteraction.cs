namespace WaveStudio.Core.Studio;

/// <summary>
/// The studio's conversations with the user — dialogs, file pickers and the shell actions a
/// platform exposes. Core knows what to ask and what to do with the answer; every platform
/// supplies the how.
/// </summary>
public interface IUserInteraction
{
    /// <summary>A picker for files to open.</summary>
    Task<IReadOnlyList<string>?> PickFilesToOpen(string title, IReadOnlyList<FileFilter> filters, bool multiple);

    /// <summary>A picker for a save location.</summary>
    Task<string?> PickFileToSave(string title, IReadOnlyList<FileFilter> filters, string suggestedName);

    /// <summary>A folder picker.</summary>
    Task<string?> PickFolder(string title, string acceptButton);

    /// <summary>Puts a question to the user, offering the given buttons.</summary>
    Task<int> Ask(string message, string details, IReadOnlyList<string> buttons);

    /// <summary>The close-with-unsaved-changes question.</summary>
    Task<SaveChangesChoice> AskToSaveChanges(string message, string projectTitle);

    /// <summary>Reveals files in the platform's file manager.</summary>
    void Reveal(IReadOnlyList<string> paths);

    /// <summary>Shows the user guide; returns whether it could.</summary>
    bool OpenGuide();
}
