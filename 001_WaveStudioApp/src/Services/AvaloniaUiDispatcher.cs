// SCAFFOLD: replaced by the real dispatcher (issue "The start").
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Services;

public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => throw new NotImplementedException("SCAFFOLD");
    public void Post(Action action) => throw new NotImplementedException("SCAFFOLD");
}
