// Stand-in for the game's phone (Il2CppScheduleOne.UI.Phone): the phone held up or put away, the
// incoming-call card, and the call screen, which the player clicks through stage by stage.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ScriptableObjects;

namespace Il2CppScheduleOne.UI.Phone;

public class Phone : Singleton<Phone>
{
    public bool IsOpen { get; private set; }

    public void SetIsOpen(bool open) => IsOpen = open;
}

public class CallNotification : Singleton<CallNotification>
{
    public bool IsOpen { get; private set; }
    public CallerID Caller { get; private set; }

    public void SetIsOpen(bool open, CallerID caller)
    {
        IsOpen = open;
        Caller = open ? caller : null;
    }
}

public class CallInterface : Singleton<CallInterface>
{
    public int currentCallStage;

    public bool IsOpen => ActiveCall != null;
    public PhoneCallData ActiveCall { get; private set; }
    public CallerID Caller { get; private set; }

    public void StartCall(PhoneCallData data, CallerID caller, int startStage)
    {
        ActiveCall = data;
        Caller = caller;
        currentCallStage = startStage;
    }

    /// <summary>The player clicks on: the next stage, or past the last one the call completes and closes.</summary>
    public void Continue()
    {
        if (ActiveCall == null)
            return;
        if (currentCallStage + 1 < ActiveCall.Stages.Length)
        {
            currentCallStage++;
            return;
        }
        var done = ActiveCall;
        Close();
        done.onCallCompleted?.Invoke();
    }

    public void Close() => ActiveCall = null;
}
