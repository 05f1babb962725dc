using WaveStudio.Core;

namespace WaveStudio.Core.Studio;

/// <summary>The three effects panes.</summary>
public enum EffectsSheet { SaveFavorite, ManageFavorites, Batch }
