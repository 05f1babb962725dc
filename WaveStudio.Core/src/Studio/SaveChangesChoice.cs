namespace WaveStudio.Core.Studio;

/// <summary>
/// What the user answers when a close finds unsaved changes.
/// </summary>
public enum SaveChangesChoice { Save, Cancel, Discard }
