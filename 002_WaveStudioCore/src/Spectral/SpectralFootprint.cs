using WaveStudio.Core.IO;

namespace WaveStudio.Core.Spectral;

/// <summary>The shape a spectral selection takes.</summary>
public enum SpectralTool { Rectangle, Brush, Lasso }

/// <summary>The frequency scale the spectrogram and its selections are drawn on.</summary>
public enum SpectralScale { Log, Linear }
