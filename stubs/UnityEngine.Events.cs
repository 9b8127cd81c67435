// Stand-in for Unity's events (UnityEngine.Events) as Il2CppInterop shows them to a mod: UnityAction
// is an object made from a managed Action, not a delegate type of its own.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public sealed class UnityAction
{
    private readonly Action _action;

    private UnityAction(Action action) => _action = action;

    public static implicit operator UnityAction(Action action) => new(action);

    public void Invoke() => _action();
}

public class UnityEvent
{
    private readonly List<UnityAction> _listeners = new();

    public void AddListener(UnityAction call) => _listeners.Add(call);

    /// <summary>Calls every listener in the order added.</summary>
    public void Invoke()
    {
        foreach (var listener in _listeners.ToArray())
            listener.Invoke();
    }
}
