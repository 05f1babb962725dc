namespace WaveStudio.Core.Diagnostics;

/// <summary>
/// One diagnostic segment/marker. A lightweight, JSON-serializable record used by the
/// diagnostics wrapper (clicks / clipping / silence).
/// </summary>
public sealed record DiagnosticFinding(Guid Id, DiagnosticKind Kind, int Start, int End, double Severity)
{
    /// <summary>
    /// Each call gets a fresh Guid, so two findings with the same kind, range and severity still
    /// compare unequal as records.
    /// </summary>
    public DiagnosticFinding(DiagnosticKind kind, int start, int end, double severity)
        : this(Guid.NewGuid(), kind, start, end, severity) { }

    /// <summary>
    /// Span length, e.g. Start 100 and End 160 give 60; a reversed range yields a negative count.
    /// </summary>
    public int Count => End - Start;
}
