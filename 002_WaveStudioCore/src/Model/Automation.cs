// SCAFFOLD: replaced by the real envelope logic (issue "Core: the missing halves").
using System.Collections.Immutable;

namespace WaveStudio.Core.Model;

public static class Automation
{
    public static ClosedRange VolumeRange { get; } = new(-60, 12);
    public static ClosedRange PanRange { get; } = new(-1, 1);
    public static ImmutableArray<AutomationPoint> Cropped(ImmutableArray<AutomationPoint> points, ClosedRange window) => throw new NotImplementedException("SCAFFOLD");
    public static ImmutableArray<AutomationPoint> Restored(ImmutableArray<AutomationPoint> visible, ImmutableArray<AutomationPoint> stored, ClosedRange window) => throw new NotImplementedException("SCAFFOLD");
    public static ImmutableArray<AutomationPoint> Replacing(ImmutableArray<AutomationPoint> points, ClosedRange selection, double newLength) => throw new NotImplementedException("SCAFFOLD");
    public static bool IsValid(ImmutableArray<AutomationPoint> points, ClosedRange range) => throw new NotImplementedException("SCAFFOLD");
    public static void Fill(ReadOnlySpan<AutomationPoint> points, int from, int to, bool scalar, Span<float> output) => throw new NotImplementedException("SCAFFOLD");
    public static void ApplyFades(int from, int to, int count, int fadeIn, int fadeOut, FadeCurve fadeInCurve, FadeCurve fadeOutCurve, Span<float> gains) => throw new NotImplementedException("SCAFFOLD");
    public static int Insert(AutomationPoint point, ref ImmutableArray<AutomationPoint> points) => throw new NotImplementedException("SCAFFOLD");
    public static void Move(int index, AutomationPoint point, ref ImmutableArray<AutomationPoint> points, ClosedRange range, double duration) => throw new NotImplementedException("SCAFFOLD");
}
