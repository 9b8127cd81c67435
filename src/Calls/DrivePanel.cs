using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Sideload.Calls;

/// <summary>
/// The small call dialog for a player at the wheel: the caller's picture and name and the line
/// being said, on the left of the screen where it hides little of the road, or in the middle
/// when the player asks. Built once with the engine's UI and kept.
/// </summary>
internal static class DrivePanel
{
    private const float Margin = 24f;
    /// <summary>Seconds the move between the left and the middle takes.</summary>
    private const float MoveSeconds = 0.25f;

    private static GameObject _root;
    private static RectTransform _panel;
    private static Image _picture;
    private static Text _caller;
    private static Text _line;
    /// <summary>0 on the left, 1 in the middle, in between while it moves.</summary>
    private static float _place;

    /// <summary>Where the dialog is, or is moving to.</summary>
    internal static bool IsCentered { get; private set; }

    /// <summary>
    /// Shows the dialog on the left for a new caller, with no line yet. False when it cannot be
    /// built, so the call goes to the call screen instead.
    /// </summary>
    internal static bool Show(Sprite picture, string caller)
    {
        if (_root == null)
        {
            try { Build(); }
            catch (Exception ex)
            {
                Core.Log?.Error($"calls: the small call dialog could not be built: {ex.Message}");
                return false;
            }
        }
        _picture.sprite = picture;
        _picture.gameObject.SetActive(picture != null);
        _caller.text = caller;
        _line.text = "";
        SetCentered(false, true);
        _root.SetActive(true);
        return true;
    }

    internal static void Hide() => _root?.SetActive(false);

    /// <summary>Lines carry the game's tags; the dialog shows them as plain text.</summary>
    internal static void SetLine(string text) => _line.text = CallCenter.Plain(text);

    /// <summary>Moves over the next frames, or at once when instant.</summary>
    internal static void SetCentered(bool centered, bool instant)
    {
        IsCentered = centered;
        if (instant)
            Place(centered ? 1f : 0f);
    }

    /// <summary>Runs every frame while the dialog is shown, to carry out a move.</summary>
    internal static void Tick() =>
        Place(Mathf.MoveTowards(_place, IsCentered ? 1f : 0f, Time.unscaledDeltaTime / MoveSeconds));

    /// <summary>
    /// Anchor and pivot slide from the left edge to the centre together, so the move needs no
    /// screen size.
    /// </summary>
    private static void Place(float place)
    {
        _place = place;
        var at = new Vector2(0.5f * place, 0.5f);
        _panel.anchorMin = at;
        _panel.anchorMax = at;
        _panel.pivot = at;
        _panel.anchoredPosition = new Vector2(Margin * (1f - place), 0f);
    }

    private static void Build()
    {
        var root = Overlay("Sideload Call Dialog");
        var panel = Part(root.transform, "Panel", new Vector2(0f, 0f), new Vector2(380f, 110f));
        panel.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
        _picture = Part(panel, "Picture", new Vector2(-135f, 0f), new Vector2(90f, 90f)).gameObject.AddComponent<Image>();
        _caller = Label(panel, "Caller", new Vector2(50f, 30f), new Vector2(260f, 30f), 20);
        _line = Label(panel, "Line", new Vector2(50f, -15f), new Vector2(260f, 60f), 16);
        _panel = panel;
        _root = root;
        Place(0f);
    }

    /// <summary>A screen overlay above the game's own UI, hidden until used.</summary>
    internal static GameObject Overlay(string name)
    {
        var root = new GameObject(name);
        Object.DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 500;
        root.SetActive(false);
        return root;
    }

    internal static RectTransform Part(Transform parent, string name, Vector2 position, Vector2 size)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    internal static Text Label(Transform parent, string name, Vector2 position, Vector2 size, int fontSize)
    {
        var text = Part(parent, name, position, size).gameObject.AddComponent<Text>();
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = fontSize;
        text.color = Color.white;
        return text;
    }
}
