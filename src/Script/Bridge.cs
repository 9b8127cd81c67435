using System;
using System.Collections.Generic;

namespace Sideload.Script;

/// <summary>
/// Carries events from the mod's code to whoever listens for an app, such as the calls app's
/// page, so that the code never needs to know whether a page is there.
/// </summary>
internal static class Bridge
{
    private static readonly Dictionary<string, Action<string, string>> _listeners = new(StringComparer.Ordinal);

    /// <summary>The listener gets the event name and its JSON.</summary>
    internal static void Listen(string app, Action<string, string> listener)
    {
        _listeners.TryGetValue(app, out var before);
        _listeners[app] = before + listener;
    }

    internal static void Emit(string app, string evt, string json)
    {
        if (_listeners.TryGetValue(app, out var listener))
            listener(evt, json);
    }
}
