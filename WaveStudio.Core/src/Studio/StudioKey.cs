namespace WaveStudio.Core.Studio;

/// <summary>
/// A key the studio's key map names, platform aside. The platform maps its native key events
/// onto these — together with <see cref="StudioModifiers"/>.
/// </summary>
public enum StudioKey
{
    // Processing keys.
    Space, Backspace, Delete, Home, End, Left, Right, Up, Down,

    // Letter shortcuts.
    J, K, L, M, V, T, R,
}

/// <summary>
/// A platform's modifier keys, abstracted.
/// </summary>
[Flags]
public enum StudioModifiers
{
    /// <summary>
    /// Flags values must stay distinct powers of two so combinations OR together; None is zero,
    /// meaning no modifier held. The next modifier would be 8.
    /// </summary>
    None = 0,
    Shift = 1,
    Ctrl = 2,
    Alt = 4,
}
