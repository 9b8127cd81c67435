using System;
using System.Collections;
using System.Globalization;
using System.Text;
using AngleSharp.Dom;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Sideload.Host;
using Sideload.Layout;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sideload.Bridge;

/// The read-only host services the Studio card asks for: the mounted page's laid-out tree, a
/// scratch script evaluation against that page, and a capture of what is on screen. All three
/// run on Unity's main thread, so the Streamer calls them straight away.
///
/// <para>Inspection deliberately does not re-measure — it reports the layout tree as the
/// mounted page laid it out, which is exactly what the phone is displaying.</para>
internal static class StudioAccess
{
    /// Enough for two screenfuls of an app — the Studio says when the tree was cut short.
    private const int MaxNodes = 1500;

    /// The layout tree of a mounted page as one JSON document:
    /// <c>{ok, appId, open, onScreen, phoneRaised, viewport:{w,h}, script:{status,error}, tree, truncated}</c>,
    /// where <c>tree</c> is a node <c>{tag,id?,class?,text?,x,y,w,h,children[]}</c> in viewport pixels.
    /// Also returns the script's condition so a page whose JS threw can be told apart from one
    /// that simply has nothing to draw.
    internal static string InspectJson(string appId)
    {
        // Null when the app has no mounted page. Every field below needs a page, so this is the
        // only early exit.
        WebView view = WebView.Mounted(appId);
        if (view == null)
            return Error($"'{appId}' is not mounted - open it on the phone once, then ask again.");

        // Presized for a typical tree. The builder still grows past 4096 characters for large
        // pages.
        StringBuilder sb = new StringBuilder(4096).Append('{')
            .Append("\"ok\":true,")
            .Append("\"appId\":").Append(Quote(view.AppId)).Append(',')
            .Append("\"open\":").Append(Bool(Registry.IsAppOpen(view.AppId))).Append(',')
            .Append("\"onScreen\":").Append(Bool(Registry.IsOnScreen(view.AppId))).Append(',')
            .Append("\"phoneRaised\":").Append(Bool(Registry.IsPhoneRaised())).Append(',');

        RectTransform canvas = view.RootRect;
        // Both sides fall back to 0 when the page has no root rect, so the viewport object is
        // always present.
        float vw = canvas != null ? canvas.sizeDelta.x : 0f;
        float vh = canvas != null ? canvas.sizeDelta.y : 0f;
        sb.Append("\"viewport\":{\"w\":").Append(Num(vw)).Append(",\"h\":").Append(Num(vh)).Append("},");

        // "none" when the page has no script, "failed" once it has thrown, otherwise "ok". The
        // error is an empty string rather than null when there is none.
        string status = view.Script == null ? "none" : view.Script.Failed ? "failed" : "ok";
        sb.Append("\"script\":{\"status\":").Append(Quote(status))
            .Append(",\"error\":").Append(Quote(view.Script?.LastError ?? "")).Append("},");

        int nodeCount = 0;
        sb.Append("\"tree\":");
        // A page with no layout tree yet writes a JSON null, not an empty object.
        if (view.LayoutTree == null) sb.Append("null");
        else WriteNode(sb, view.LayoutTree, 0f, 0f, ref nodeCount);
        // True once the count has reached MaxNodes. That is also the point where WriteNode stops
        // adding children.
        sb.Append(",\"truncated\":").Append(Bool(nodeCount >= MaxNodes));

        return sb.Append('}').ToString();
    }

    /// <summary>
    /// Node X and Y are relative to the parent, so offsets add up along the path. A parent at
    /// (10,20) and a child at X=5, Y=3 give (15,23). The count is shared across the whole walk.
    /// </summary>
    private static void WriteNode(StringBuilder sb, LayoutNode node, float parentX, float parentY, ref int count)
    {
        count++;
        float x = parentX + node.X;
        float y = parentY + node.Y;
        // Any node whose Tag is not a DOM element is reported as "#text".
        IElement element = node.Tag as IElement;

        sb.Append('{');
        if (element != null)
        {
            sb.Append("\"tag\":").Append(Quote(element.LocalName)).Append(',');
            string id = element.Id;
            if (!string.IsNullOrEmpty(id)) sb.Append("\"id\":").Append(Quote(id)).Append(',');
            string classes = element.GetAttribute("class");
            if (!string.IsNullOrEmpty(classes)) sb.Append("\"class\":").Append(Quote(classes)).Append(',');
        }
        else sb.Append("\"tag\":\"#text\",");

        if (!string.IsNullOrEmpty(node.Text))
        {
            // Long text is cut to 80 characters plus "...", so the field is at most 83 characters.
            string text = node.Text.Length > 80 ? node.Text.Substring(0, 80) + "..." : node.Text;
            sb.Append("\"text\":").Append(Quote(text)).Append(',');
        }
        sb.Append("\"x\":").Append(Num(x)).Append(",\"y\":").Append(Num(y))
            .Append(",\"w\":").Append(Num(node.Width)).Append(",\"h\":").Append(Num(node.Height));

        // The "children" key is left out entirely for leaves and for nodes reached after the
        // limit.
        if (node.Children.Count > 0 && count < MaxNodes)
        {
            sb.Append(",\"children\":[");
            bool first = true;
            foreach (LayoutNode child in node.Children)
            {
                // Checked before each child, so the count never passes MaxNodes. Later siblings
                // are dropped.
                if (count >= MaxNodes) break;
                if (!first) sb.Append(',');
                first = false;
                // The child gets this node's absolute position as its parent offset.
                WriteNode(sb, child, x, y, ref count);
            }
            sb.Append(']');
        }
        sb.Append('}');
    }

    /// Runs one statement against a mounted page's own script instance and returns a small JSON document:
    /// <c>{ok, failed, value}</c>. Fails loudly when the app is not mounted or has no script to
    /// evaluate against. String only because the bridge's wire format is.
    internal static string EvalJson(string appId, string code)
    {
        WebView view = WebView.Mounted(appId);
        if (view == null)
            return Error($"'{appId}' is not mounted - open it on the phone once, then ask again.");
        if (view.Script == null)
            return Error($"'{appId}' has no script yet.");

        // A null code string is evaluated as an empty one.
        string value = view.Script.Evaluate(code ?? "", out bool failed);

        // "ok" stays true even when the evaluation threw. "failed" and the returned value carry
        // that outcome.
        return new StringBuilder().Append('{')
            .Append("\"ok\":true,\"failed\":").Append(Bool(failed))
            .Append(",\"value\":").Append(Quote(value))
            .Append('}').ToString();
    }

    /// Captures the screen as it stands at the end of the current frame and hands the PNG
    /// bytes to the callback, on the main thread.
    ///
    /// <para>Without an <paramref name="appId"/> that is the whole screen. With one it is
    /// cropped to the app's own on-screen rect. A crop that cannot be done — the app is not
    /// on screen, has no mounted page, or its rect does not cover a real area — hands back
    /// null rather than a wrong frame.</para>
    internal static void Capture(string appId, Action<byte[]> done)
    {
        if (done == null)
        {
            Core.Log?.Warning("[Sideload/studio] capture asked for without a callback - nothing to do.");
            return;
        }

        // A coroutine, because the screenshot has to wait for the frame to finish rendering.
        MelonCoroutines.Start(CaptureAtEndOfFrame(appId, done));
    }

    /// The app's mounted root rect in screen pixels, projected through its canvas camera and
    /// clamped to the screen. False, with a reason, when there is nothing usable to crop to.
    private static bool ScreenRectOf(string appId, int screenW, int screenH,
        out RectInt area, out string why)
    {
        area = default;
        why = "";
        if (!Registry.IsOnScreen(appId))
        {
            why = "the app is not on screen";
            return false;
        }

        RectTransform rect = WebView.Mounted(appId)?.RootRect;
        if (rect == null)
        {
            why = "the app has no mounted page";
            return false;
        }

        Canvas canvas = rect.GetComponentInParent<Canvas>();
        // Overlay canvases have no camera. A null camera makes WorldToScreenPoint take world
        // positions as screen pixels.
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;

        Rect r = rect.rect;
        // All four corners are projected so that a rotated or scaled rect still gets a covering
        // box.
        Vector3[] corners =
        {
            rect.TransformPoint(new Vector3(r.xMin, r.yMin, 0f)),
            rect.TransformPoint(new Vector3(r.xMin, r.yMax, 0f)),
            rect.TransformPoint(new Vector3(r.xMax, r.yMax, 0f)),
            rect.TransformPoint(new Vector3(r.xMax, r.yMin, 0f)),
        };

        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (Vector3 c in corners)
        {
            Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, c);
            minX = Math.Min(minX, sp.x); maxX = Math.Max(maxX, sp.x);
            minY = Math.Min(minY, sp.y); maxY = Math.Max(maxY, sp.y);
        }

        // Min edges floor and max edges ceil, so partly covered pixels are kept. Then each edge is
        // clamped to the screen: a minX of -12.4 floors to -13 and clamps to 0.
        int x0 = Mathf.Clamp(Mathf.FloorToInt(minX), 0, screenW);
        int y0 = Mathf.Clamp(Mathf.FloorToInt(minY), 0, screenH);
        int x1 = Mathf.Clamp(Mathf.CeilToInt(maxX), 0, screenW);
        int y1 = Mathf.Clamp(Mathf.CeilToInt(maxY), 0, screenH);

        // A degenerate rect (off-screen clamp, zero-area transform) is not a usable crop —
        // an empty crop is worse than an answer that says so.
        if (x1 - x0 < 2 || y1 - y0 < 2)
        {
            // Carries the raw, unclamped bounds so the log shows how far off screen the rect was.
            why = $"the app's rect on screen is empty ({minX:0},{minY:0} to {maxX:0},{maxY:0} on {screenW}x{screenH})";
            return false;
        }

        area = new RectInt(x0, y0, x1 - x0, y1 - y0);
        return true;
    }

    private static IEnumerator CaptureAtEndOfFrame(string appId, Action<byte[]> done)
    {
        // Read at end of frame so the screenshot holds the completed frame.
        yield return new WaitForEndOfFrame();

        byte[] png = null;
        Texture2D texture = null;
        Texture2D cropped = null;
        try
        {
            texture = ScreenCapture.CaptureScreenshotAsTexture();
            if (string.IsNullOrEmpty(appId))
            {
                png = ImageConversion.EncodeToPNG(texture);
            }
            else if (ScreenRectOf(appId, texture.width, texture.height, out RectInt rect, out string why))
            {
                cropped = new Texture2D(rect.width, rect.height, TextureFormat.RGBA32, false);
                // Screen points and texture pixels both start at the bottom left, so the rect
                // indexes the screenshot directly.
                cropped.SetPixels(texture.GetPixels(rect.x, rect.y, rect.width, rect.height));
                cropped.Apply();
                png = ImageConversion.EncodeToPNG(cropped);
            }
            else
            {
                // Logged here, where the reason — and not just "no capture" — exists.
                Core.Log?.Msg($"[Sideload/studio] capture of '{appId}' skipped: {why}.");
            }
        }
        catch (Exception ex)
        {
            Core.Log?.Warning($"[Sideload/studio] capture failed: {ex.Message}");
            // On failure the callback still runs, with null.
            png = null;
        }
        finally
        {
            // CaptureScreenshotAsTexture hands back a fresh full-screen texture each time;
            // both it and the cropped copy are released here.
            if (texture != null) UnityEngine.Object.Destroy(texture);
            if (cropped != null) UnityEngine.Object.Destroy(cropped);
        }

        if (png != null)
        {
            Core.Log?.Msg($"[Sideload/studio] captured {(string.IsNullOrEmpty(appId) ? "the screen" : $"'{appId}'")}: {png.Length} bytes.");
        }

        // The callback runs exactly once per capture. Its exceptions are caught so they don't end
        // the coroutine.
        try { done(png); }
        catch (Exception ex) { Core.Log?.Warning($"[Sideload/studio] capture consumer threw: {ex.Message}"); }
    }

    private static string Quote(string s) => CompanionAccess.Quote(s);

    /// <summary>
    /// The same shape as the success documents, with ok false and a message.
    /// </summary>
    private static string Error(string message) => "{\"ok\":false,\"error\":" + Quote(message) + "}";

    private static string Bool(bool b) => b ? "true" : "false";

    /// <summary>
    /// JSON has no NaN or Infinity, so those become 0. Values are rounded to one decimal with a '.'
    /// separator, so 12.345 gives "12.3".
    /// </summary>
    private static string Num(float f)
        => float.IsNaN(f) || float.IsInfinity(f) ? "0" : Math.Round(f, 1).ToString(CultureInfo.InvariantCulture);
}
