/*
 * Turns pointer gestures on a slider into single commits. A press records the starting value and
 * raises `Began`, and value changes while pressed raise `Dragged`. A release, or a loss of
 * capture, raises `Committed` once, and only if the value moved. Changes made without a press,
 * such as a track click or an arrow key, commit at once. `Show` sets the value without raising any
 * of these events and is ignored during a gesture.
 */
namespace WaveStudio.App.Views.Panels;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

// Один жест на один проход истории. Перерисовка не создаёт новые записи.
public class CommitSlider : Slider
{
    private bool pressed;

    private bool syncing;

    /// <summary>
    /// Value at the moment of the press, compared against the value on release.
    /// </summary>
    private double pressValue;

    /// <summary>
    /// Reuses the stock `Slider` theme for this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Slider);

    public CommitSlider(double minimum, double maximum, double step = 0)
    {
        Minimum = minimum;
        Maximum = maximum;
        VerticalAlignment = VerticalAlignment.Center;
        if (step > 0)
        {
            IsSnapToTickEnabled = true;
            TickFrequency = step;
            SmallChange = step;
        }
        else
        {
            // Without a step, arrow keys move one hundredth of the range; for example, 0..1 gives
            // 0.01.
            SmallChange = (maximum - minimum) / 100;
        }

        LargeChange = (maximum - minimum) / 10;

        // Handled-события: наши контролы внутри этого, не получают PointerPressed.
        AddHandler(PointerPressedEvent, (_, _) =>
        {
            // A second press during a gesture keeps the first `pressValue` and raises no second
            // `Began`.
            if (pressed)
            {
                return;
            }

            pressed = true;
            pressValue = Value;
            Began?.Invoke();
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, (_, _) => Release(), RoutingStrategies.Tunnel, handledEventsToo: true);
        // Losing capture also ends the gesture, so `pressed` cannot stay set when no release
        // arrives.
        AddHandler(PointerCaptureLostEvent, (_, _) => Release(), RoutingStrategies.Direct | RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);

        ValueChanged += (_, _) =>
        {
            if (syncing)
            {
                return;
            }

            if (pressed)
            {
                Dragged?.Invoke(Value);
            }
            else
            {
                // Клик в дорожку или стрелка клавиатуры: одно событие — одна запись.
                Committed?.Invoke(Value);
            }
        };
    }

    public event Action? Began;

    public event Action<double>? Dragged;

    public event Action<double>? Committed;

    public bool Dragging => pressed;

    private void Release()
    {
        if (!pressed)
        {
            return;
        }

        // `pressed` is cleared before `Committed` fires, so a handler that calls `Show` is not
        // ignored.
        pressed = false;

        // Запись нужна только если значение действительно изменилось за жест.
        if (Value != pressValue)
        {
            Committed?.Invoke(Value);
        }
    }

    // Программное обновление UI не пишет в историю.
    public void Show(double value)
    {
        if (pressed)
        {
            return;
        }

        syncing = true;
        // NaN or an infinity falls back to `Minimum`; out-of-range values are clamped, so 5 on a
        // 0..1 slider becomes 1.
        Value = double.IsFinite(value)
            ? Math.Clamp(value, Minimum, Maximum)
            : Minimum;
        syncing = false;
    }
}
