namespace WaveStudio.Core.Audio;

/// <summary>An input or output device: the platform's id and the name shown.</summary>
public sealed record AudioDevice(string Id, string Name);
