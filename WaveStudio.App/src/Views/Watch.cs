/*
 * Subscribes to a source's PropertyChanged in its constructor and dispatches each notification to
 * the actions registered under that property name. On registers an action and runs it once
 * immediately. Dispose unsubscribes, after which no action runs again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace WaveStudio.App.Views;

/// <summary>Routes property-changed notifications to actions, the way binding would.</summary>
public sealed class Watch : IDisposable
{
    private readonly INotifyPropertyChanged source;
    private readonly Dictionary<string, List<Action>> actions = new();

    public Watch(INotifyPropertyChanged source)
    {
        this.source = source;
        source.PropertyChanged += Changed;
    }

    /// <summary>
    /// An action given several names is stored under each of them. Registering it twice under the
    /// same name makes it run twice per notification.
    /// </summary>
    public void On(Action update, params string[] names)
    {
        foreach (var name in names)
        {
            if (!actions.TryGetValue(name, out var list)) actions[name] = list = new();
            list.Add(update);
        }
        update();   // initial value
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        // A notification with a null property name, or a name with no registrations, triggers
        // nothing.
        if (e.PropertyName != null && actions.TryGetValue(e.PropertyName, out var list))
            foreach (var update in list) update();
    }

    public void Dispose() => source.PropertyChanged -= Changed;
}
