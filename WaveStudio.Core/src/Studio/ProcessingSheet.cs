using WaveStudio.Core.Effects;
using WaveStudio.Core.Model;

namespace WaveStudio.Core.Studio;

/// <summary>The settings panes beneath the toolbar.</summary>
public enum ProcessingSheet { Width, Center, Tone, Noise, Silence }
