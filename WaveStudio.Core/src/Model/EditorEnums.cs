namespace WaveStudio.Core.Model;

/// <summary>The start or the end of a clip.</summary>
public enum ClipEdge { Start, End }

/// <summary>The equalizer presets for dialogue.</summary>
public enum DialogueEQ { Podcast, Radio, WarmVoice, Telephone }

/// <summary>The edits the editor applies to a selection.</summary>
public enum EditAction { Normalize, Peak, FadeIn, FadeOut, Reverse, Silence, Gain, Trim, Delete }

/// <summary>The editor's views.</summary>
public enum EditorMode { Waveform, Multitrack, Mixer }

/// <summary>The shape of a fade.</summary>
public enum FadeCurve { Linear, Logarithmic, Cosine }

/// <summary>The kind of sound a clip holds.</summary>
public enum SoundType { Dialogue, Music, Effects, Ambience }

/// <summary>The tools of the multitrack timeline.</summary>
public enum TimelineTool { Move, Select, Razor }
