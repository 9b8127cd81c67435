using UnityEngine;
using UnityEngine.UI;
using WelteNia.Localization;

namespace Sideload.Calls;

/// <summary>
/// The key hint at the bottom of the screen for the current call, and the keys it names: answer
/// and decline while it rings, hang up and the phone's call key while it runs. The player can
/// take a call this way without getting the phone out, as at the wheel.
/// </summary>
internal static class CallPrompt
{
    private const KeyCode AnswerKey = KeyCode.Y;
    private const KeyCode DeclineKey = KeyCode.N;
    private const KeyCode HangUpKey = KeyCode.H;
    /// <summary>The phone's call key: it moves a running call between the call screen and the small dialog.</summary>
    private const KeyCode CallKey = KeyCode.C;

    private static GameObject _root;
    private static Text _hint;

    /// <summary>Runs every frame with the current call, or null.</summary>
    internal static void Tick(CallCenter.Call call)
    {
        string hint = null;
        if (call != null && call.State == CallCenter.State.Talking)
        {
            hint = $"[{HangUpKey}] {L10n.T("Hang up")}   [{CallKey}] {L10n.T("Phone")}";
            if (Input.GetKeyDown(HangUpKey))
                Report(CallCenter.HangUp());
            else if (Input.GetKeyDown(CallKey))
                CallCenter.ToggleView();
        }
        // A call waiting to ring again is queued, not ringing: it gets no hint.
        else if (call != null && CallCenter.StateOf(call.Id) == "ringing")
        {
            hint = $"[{AnswerKey}] {L10n.T("Answer")}   [{DeclineKey}] {L10n.T("Decline")}";
            if (Input.GetKeyDown(AnswerKey))
                Report(CallCenter.Answer());
            else if (Input.GetKeyDown(DeclineKey))
                Report(CallCenter.Decline());
        }
        Show(hint);
    }

    private static void Report(string error)
    {
        if (error != null)
            Core.Log?.Msg($"calls: the key does nothing - {error}.");
    }

    private static void Show(string hint)
    {
        if (hint == null)
        {
            _root?.SetActive(false);
            return;
        }
        if (_root == null)
        {
            _root = DrivePanel.Overlay("Sideload Call Prompt");
            var bar = DrivePanel.Part(_root.transform, "Bar", new Vector2(0f, -240f), new Vector2(420f, 36f));
            bar.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            _hint = DrivePanel.Label(bar, "Hint", new Vector2(0f, 0f), new Vector2(400f, 30f), 18);
        }
        _hint.text = hint;
        _root.SetActive(true);
    }
}
