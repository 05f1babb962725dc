using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace WaveStudio.App.Controls;

/// <summary>
/// Editable number box with <c>.number</c> styling.
///
/// <para>The box <i>displays</i> a number: right-aligned, tabular numerals (the <c>.number</c>
/// class). It does not <i>accept</i> one. <c>NumericUpDown</c> runs its text through a number
/// parser on every keystroke — mid-typing that is <c>""</c> or <c>"-"</c> or <c>"12."</c>, which
/// throw <c>FormatException</c>, so the control refuses the edit and the own setter snaps the
/// box back to the old value. The field could not commit, and the snap looked like defaults.
/// Some of these boxes fed <c>{Binding}</c> straight; some carried their own text handler, which
/// is the control's and saved nothing. Neither could be fixed at the typing layer.</para>
///
/// <para>Plain <see cref="TextBox"/> with its own exit: explicit commit on Enter/Tab/focus-loss.
/// Commits only change the value (no per-keystroke writes, so no render/commit-echo loops), the
/// backing data gets the parsed number — never the typing-in-progress text — and the box
/// re-establishes the canonical form after the shared value moves.</para>
/// </summary>
public class NumberField : TextBox
{
    private double value;
    private readonly int digits = 3;

    public NumberField()
    {
        Classes.Add("number");
    }

    /// <summary>A box showing <paramref name="digits"/> decimals, <paramref name="width"/> wide.</summary>
    public NumberField(int digits, double width = 70) : this()
    {
        this.digits = digits;
        Width = width;
    }

    protected override System.Type StyleKeyOverride => typeof(TextBox);

    /// <summary>Fires with a parsed value, only when the parsed value actually differs from the shown one.</summary>
    public event Action<double>? Committed;

    /// <summary>
    /// The shown number. Programmatic sets repaint the box in the canonical form — unless the box
    /// is focused (live edits aren't clobbered); focus loss (<see cref="Submit"/>) reads the same
    /// value back and settles the box into it. Focused text that still reads as the old number is
    /// no live edit: it follows a new one, such as a commit that a posted refresh hands back.
    /// </summary>
    public double Value
    {
        get => value;
        set
        {
            var follow = !IsFocused || value != this.value && Text == Format(this.value);
            this.value = value;
            if (!follow) return;
            Text = Format(value);
            // A focused box keeps the whole number selected, as Submit leaves it.
            if (IsFocused) SelectAll();
        }
    }

    private string Format(double v) => v.ToString("F" + digits, CultureInfo.CurrentCulture);

    /// <summary>
    /// The shown form, parsed: the culture the app formats with, then invariant. The same text a
    /// developer would paste back into a script — "0.125" reads in every culture — so a file typed
    /// on one machine loads on another. The interface otherwise stands alone, and this function
    /// must stand with it: nothing it displays can parse here.
    /// </summary>
    public static double? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Spaces, no-break spaces and the Unicode minus are stripped or normalised so grouped or
        // typographic numbers still parse.
        var t = text.Trim().Replace(" ", "").Replace('\u00A0'.ToString(), "").Replace('−', '-');
        // Infinity and NaN are rejected in both passes, so the field only ever commits a finite
        // number.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out var x) && double.IsFinite(x))
            return x;
        // The second pass treats a comma as the decimal point; under an invariant reading "1,5"
        // becomes 1.5.
        if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.IsFinite(x))
            return x;
        return null;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Submit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape repaints from the stored value before unfocusing, so the lost-focus submit
            // parses that same text and raises nothing.
            Text = Format(value);
            TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
            e.Handled = true;
        }
        else base.OnKeyDown(e);
    }

    protected override void OnLostFocus(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        Submit();
    }

    private void Submit()
    {
        // Unparseable text commits nothing and the box reverts to the stored value below.
        if (Text != Format(value) && Parse(Text) is { } parsed && parsed != value)
            Committed?.Invoke(parsed);
        // Shows the stored value, not the parsed one: a handler that updates Value, at once or on a
        // posted refresh, repaints it, and one that refused leaves the old number.
        Text = Format(value);
        // Selecting everything lets the next keystroke replace the number when Enter keeps focus
        // in the box.
        SelectAll();
    }
}
