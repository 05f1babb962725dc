using WaveStudio.Core.IO;

namespace WaveStudio.Core.Spectral;

/// <summary>The shape a spectral selection takes.</summary>
public enum SpectralTool { Rectangle, Brush, Lasso }

#if false // repeats SpectralScale in Spectral/SpectralDisplay.cs
/// <summary>The frequency scale the spectrogram and its selections are drawn on.</summary>
public enum SpectralScale { Log, Linear }
#endif
