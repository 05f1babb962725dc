using System;
using Avalonia.Input;

namespace WaveStudio.App.Views;

/// <summary>
/// A menu / context-menu entry expressed as pure view-model data: title, action, enabled
/// predicate, checked-state predicate, and an optional accelerator gesture.
/// </summary>
/// <param name="Title">Supplies the display text.</param>
/// <param name="Run">The action to perform.</param>
/// <param name="Can">Whether the item is enabled; <see langword="null"/> means always enabled.</param>
/// <param name="Checked">Whether the item shows a toggle check; <see langword="null"/> means never checked.</param>
/// <param name="Gesture">The accelerator gesture, or null for none.</param>
public sealed record MenuCommand(
    Func<string> Title,
    Action Run,
    Func<bool>? Can = null,
    Func<bool>? Checked = null,
    KeyGesture? Gesture = null,
    bool InText = true,
    bool ShowOnly = false,
    KeyGesture[]? Extra = null);
