/*
 * Maps each diagnostic kind to a localized title, with any unmatched kind getting the silence
 * title, and lists the three kinds in a fixed order.
 */
namespace WaveStudio.Core.Diagnostics;

public static class DiagnosticKindInfo
{
    public static string Title(this DiagnosticKind kind) => kind switch {
        DiagnosticKind.Clicks => Loc.L("Щелчки"),
        DiagnosticKind.Clipping => Loc.L("Клиппинг"),
        _ => Loc.L("Тишина") };
    public static IReadOnlyList<DiagnosticKind> All { get; } = [DiagnosticKind.Clicks, DiagnosticKind.Clipping, DiagnosticKind.Silence];
}
