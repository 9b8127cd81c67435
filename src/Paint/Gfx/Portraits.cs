using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Sideload.Paint.Gfx;

/// <summary>
/// Pictures of people: what a script hands over, made into a sprite, and a sprite made back into
/// PNG bytes for a page.
/// </summary>
internal static class Portraits
{
    /// <summary>
    /// A sprite, a texture or PNG bytes become a sprite; null, and anything else with a warning,
    /// give null, so the caller falls back on another picture.
    /// </summary>
    internal static Sprite FromObject(object picture, string id)
    {
        switch (picture)
        {
            case null:
                return null;
            case Sprite sprite:
                return sprite;
            case Texture2D texture:
                return Whole(texture, id);
            case byte[] png:
                var loaded = new Texture2D(2, 2) { name = "Sideload.Portrait." + id };
                if (loaded.LoadImage(png))
                    return Whole(loaded, id);
                Core.Log?.Warning($"portraits: the picture for '{id}' is not an image it can read - no picture.");
                return null;
            default:
                Core.Log?.Warning($"portraits: the picture for '{id}' is a {picture.GetType().Name}, not a sprite, texture or PNG - no picture.");
                return null;
        }
    }

    /// <summary>
    /// The sprite's own part of its texture as PNG bytes, or null when the pixels cannot be read.
    /// </summary>
    internal static byte[] Png(Sprite sprite)
    {
        if (sprite == null || sprite.texture == null)
            return null;
        var r = sprite.rect;
        var copy = new Texture2D((int)r.width, (int)r.height);
        try
        {
            copy.SetPixels(sprite.texture.GetPixels((int)r.x, (int)r.y, (int)r.width, (int)r.height));
            copy.Apply();
            return copy.EncodeToPNG();
        }
        catch (Exception ex)
        {
            Core.Log?.Warning($"portraits: the picture '{sprite.name}' could not be read: {ex.Message}");
            return null;
        }
        finally
        {
            Object.Destroy(copy);
        }
    }

    private static Sprite Whole(Texture2D texture, string id)
    {
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        sprite.name = "Sideload.Portrait." + id;
        return sprite;
    }
}
