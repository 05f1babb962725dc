namespace WaveStudio.Core;

/// <summary>An error whose message is meant for the user.</summary>
public class StudioException(string message) : Exception(message);
