using GamePhone = Il2CppScheduleOne.UI.Phone.Phone;

namespace Sideload.Phone;

/// <summary>
/// The game's phone as the player holds it: raised or put away. Without the game's phone it
/// counts as put away.
/// </summary>
internal static class PhoneScreen
{
    internal static bool IsRaised => GamePhone.InstanceExists && GamePhone.Instance.IsOpen;

    /// <summary>Puts the phone away, so that a call screen or dialog is not hidden behind it.</summary>
    internal static void Lower()
    {
        if (IsRaised)
            GamePhone.Instance.SetIsOpen(false);
    }
}
