// Stand-in for the game's phone-call assets (Il2CppScheduleOne.ScriptableObjects): who calls, and the
// stages of a call with the event fired when the last one is done.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.ScriptableObjects;

public class CallerID : ScriptableObject
{
    public string Name;
    public Sprite ProfilePicture;
}

public class PhoneCallData : ScriptableObject
{
    public CallerID CallerID;
    public Il2CppReferenceArray<Stage> Stages;
    public UnityEvent onCallCompleted;

    public class Stage
    {
        public string Text;
    }
}
