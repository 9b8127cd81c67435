using System;
using System.Collections.Generic;

namespace Sideload.Paint;

/// <summary>
/// Pictures that the mod's code hands to an app's page. A page names them as s1://name, and each
/// app sees only its own, so one app cannot read another's pictures.
/// </summary>
internal static class ImageCache
{
    private const string Scheme = "s1://";
    private static readonly Dictionary<string, byte[]> _images = new(StringComparer.Ordinal);

    /// <summary>Keeps the PNG under the app and name; a second supply of the name replaces it.</summary>
    internal static void Supply(string app, string name, byte[] png) => _images[app + "\n" + name] = png;

    /// <summary>The PNG that an s1:// address of the app's page stands for, or null.</summary>
    internal static byte[] Resolve(string app, string url)
    {
        if (url == null || !url.StartsWith(Scheme, StringComparison.Ordinal))
            return null;
        return _images.TryGetValue(app + "\n" + url.Substring(Scheme.Length), out var png) ? png : null;
    }
}
