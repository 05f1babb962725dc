using System;

namespace WaveStudio.App.Views.Panels;

/// <summary>One row in the inspector findings list.</summary>
public sealed record FindingItem(Guid Id, string Time, string Length, double Severity);
