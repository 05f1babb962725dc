using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace WaveStudio.App.Controls;

/// <summary>
/// A text box that reverts on Escape and commits when focus leaves or Enter is pressed.
/// The original carried the focus state directly; ours is the same state read off the control.
///
/// <para>Escape is the point of the whole arrangement. A text box that writes through on every
/// change has two ways out — Enter commits, and tabbing away also commits — and no way out at
/// all. The time it got wrong, a sheet's cancel button erased the character being typed, then
/// committed the erasure on its way out. So: each change is held here, and only Enter or focus
/// loss writes it through; Escape puts back what was there when the current edit began, and
/// leaves nothing behind to be committed afterwards.</para>
/// </summary>
public class EditableText : TextBox
{
    private string original = "";

    protected override Type StyleKeyOverride => typeof(TextBox);

    public event Action<string>? Committed;

    /// <summary>Sets the displayed value — while focused, only if the text is untouched, so a poll can't clobber an edit.</summary>
    public void Show(string value)
    {
        var untouched = (Text ?? "") == original;
        original = value;
        // The stored original updates even while focused, so Escape and the next commit compare
        // against the latest shared value.
        if (!IsFocused || untouched) Text = value;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Commit();
            Unfocus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Restores the text before unfocusing; the lost-focus commit then finds text equal to
            // original and raises nothing.
            Text = original;
            Unfocus();
            e.Handled = true;
        }
        else base.OnKeyDown(e);
    }

    protected override void OnLostFocus(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        Commit();
    }

    private void Commit()
    {
        var text = Text ?? "";
        // Unchanged text never raises Committed, so focus leaving an untouched box writes nothing
        // back.
        if (text != original) Committed?.Invoke(text);
        // write the shared state back into ourselves (guarded so polling can't overwrite live edits)
        Dispatcher.Post(() => { if (!IsFocused) Text = original; });
    }

    private static Avalonia.Threading.Dispatcher Dispatcher => Avalonia.Threading.Dispatcher.UIThread;
    private void Unfocus() => TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
}
