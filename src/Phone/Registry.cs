using System;
using System.Collections.Generic;

namespace Sideload.Phone;

/// <summary>
/// The mod's apps on the phone: the one open (one at a time, seen only while the phone is
/// raised), the badge counts on their icons, and the notifications they posted.
/// </summary>
internal static class Registry
{
    private static string _openApp;
    private static readonly Dictionary<string, int> _badges = new(StringComparer.Ordinal);
    private static readonly List<string> _notifications = new();

    internal static string OpenApp => _openApp;

    internal static IReadOnlyList<string> Notifications => _notifications;

    /// <summary>An app is on the screen when it is the open one and the player holds the phone up.</summary>
    internal static bool IsOnScreen(string app) => _openApp == app && PhoneScreen.IsRaised;

    /// <summary>Opening one app closes the one before; closing an app that is not open changes nothing.</summary>
    internal static void SetAppOpen(string app, bool open)
    {
        if (open)
            _openApp = app;
        else if (_openApp == app)
            _openApp = null;
    }

    internal static int Badge(string app) => _badges.TryGetValue(app, out var count) ? count : 0;

    internal static void SetBadge(string app, int count) => _badges[app] = count;

    internal static void Notify(string app, string title, string text)
    {
        _notifications.Add($"{app}: {title} - {text}");
        Core.Log?.Msg($"phone: {app} notifies '{title}': {text}");
    }
}
