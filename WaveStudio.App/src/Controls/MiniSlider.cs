using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using WaveStudio.App.Theme;

namespace WaveStudio.App.Controls;

/// <summary>
/// A thin drawn slider for lane headers and mixer strips: a track, a filled part and a round
/// thumb. A drag reports its start and, on release, one commit; <see cref="Show"/> moves the thumb
/// without either.
/// </summary>
public sealed class MiniSlider : RangeBase
{
    public static readonly StyledProperty<double> StepProperty =
        AvaloniaProperty.Register<MiniSlider, double>(nameof(Step));
    public static readonly StyledProperty<double> ThumbSizeProperty =
        AvaloniaProperty.Register<MiniSlider, double>(nameof(ThumbSize), 12);
    public static readonly StyledProperty<bool> IsVerticalProperty =
        AvaloniaProperty.Register<MiniSlider, bool>(nameof(IsVertical));
    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<MiniSlider, IBrush?>(nameof(Fill), Paint.Accent);

    private static readonly IBrush track = Paint.White(0.12);
    private static readonly IBrush thumb = Paint.Primary;
    private static readonly IPen thumbEdge = new Pen(Paint.Black(0.35), 1);

    static MiniSlider()
    {
        AffectsRender<MiniSlider>(ValueProperty, MinimumProperty, MaximumProperty, ThumbSizeProperty,
            IsVerticalProperty, FillProperty);
        AffectsMeasure<MiniSlider>(ThumbSizeProperty, IsVerticalProperty);
    }

    public MiniSlider()
    {
        Minimum = 0;
        Maximum = 1;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>Values snap to multiples of this above the minimum; 0 means no snapping.</summary>
    public double Step { get => GetValue(StepProperty); set => SetValue(StepProperty, value); }
    /// <summary>Diameter of the thumb, which is also the slider's thickness.</summary>
    public double ThumbSize { get => GetValue(ThumbSizeProperty); set => SetValue(ThumbSizeProperty, value); }
    /// <summary>Runs bottom (minimum) to top (maximum) instead of left to right.</summary>
    public bool IsVertical { get => GetValue(IsVerticalProperty); set => SetValue(IsVerticalProperty, value); }
    /// <summary>The filled part of the track.</summary>
    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }

    /// <summary>True while the thumb is held.</summary>
    public bool IsDragging { get; private set; }

    /// <summary>A drag begins.</summary>
    public event Action? DragStarted;
    /// <summary>A drag ended, with the value it left.</summary>
    public event Action<double>? Committed;

    /// <summary>Shows a value from outside; ignored while a drag holds the thumb.</summary>
    public void Show(double value)
    {
        if (IsDragging) return;
        Value = double.IsFinite(value) ? Math.Clamp(value, Minimum, Maximum) : Minimum;
    }

    protected override Size MeasureOverride(Size availableSize) =>
        IsVertical ? new Size(ThumbSize, 0) : new Size(0, ThumbSize);

    /// <summary>Length of the track the thumb centre travels along.</summary>
    private double Travel => Math.Max(0, (IsVertical ? Bounds.Height : Bounds.Width) - ThumbSize);

    /// <summary>Where a value sits from 0 to 1 along the travel.</summary>
    private double Fraction(double value) =>
        Maximum > Minimum ? Math.Clamp((value - Minimum) / (Maximum - Minimum), 0, 1) : 0;

    /// <summary>The thumb centre of a value, in control coordinates.</summary>
    private Point Center(double value)
    {
        var along = ThumbSize / 2 + Fraction(value) * Travel;
        return IsVertical ? new Point(Bounds.Width / 2, Bounds.Height - along) : new Point(along, Bounds.Height / 2);
    }

    /// <summary>The value under a pointer position, snapped to the step.</summary>
    private double ValueAt(Point point)
    {
        var along = IsVertical ? Bounds.Height - point.Y : point.X;
        var fraction = Travel > 0 ? Math.Clamp((along - ThumbSize / 2) / Travel, 0, 1) : 0;
        var value = Minimum + fraction * (Maximum - Minimum);
        if (Step > 0) value = Minimum + Math.Round((value - Minimum) / Step) * Step;
        return Math.Clamp(value, Minimum, Maximum);
    }

    public override void Render(DrawingContext context)
    {
        var thickness = 3.0;
        var start = Center(Minimum);
        var end = Center(Maximum);
        // A range across zero fills from zero, so pan and gain read from their neutral point.
        var origin = Center(Minimum < 0 && Maximum > 0 ? 0 : Minimum);
        var at = Center(Value);
        context.FillRectangle(track, Band(start, end, thickness), (float)(thickness / 2));
        if (Fill is { } fill) context.FillRectangle(fill, Band(origin, at, thickness), (float)(thickness / 2));
        var radius = ThumbSize / 2 - 0.5;
        context.DrawEllipse(thumb, thumbEdge, at, radius, radius);
    }

    /// <summary>The rectangle of the track between two centres.</summary>
    private Rect Band(Point a, Point b, double thickness) => IsVertical
        ? new Rect(a.X - thickness / 2, Math.Min(a.Y, b.Y), thickness, Math.Abs(a.Y - b.Y))
        : new Rect(Math.Min(a.X, b.X), a.Y - thickness / 2, Math.Abs(a.X - b.X), thickness);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!IsEffectivelyEnabled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        IsDragging = true;
        DragStarted?.Invoke();
        e.Pointer.Capture(this);
        Value = ValueAt(e.GetPosition(this));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (IsDragging) Value = ValueAt(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Ending the drag before releasing capture keeps the capture-lost handler from
        // committing a second time.
        if (!End()) return;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        End();
    }

    /// <summary>Ends a drag and commits its value; false when no drag was running.</summary>
    private bool End()
    {
        if (!IsDragging) return false;
        IsDragging = false;
        Committed?.Invoke(Value);
        return true;
    }
}
