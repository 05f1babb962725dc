using WaveStudio.Core.Model;

namespace WaveStudio.Core.Diagnostics;

/// <summary>The kinds of trouble the scan looks for.</summary>
public enum DiagnosticKind { Clicks, Clipping, Silence }
