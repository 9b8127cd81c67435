// Stand-in for the game's singletons (Il2CppScheduleOne.DevUtilities): the newest object of a kind is
// its instance, as the host program creates the game's parts.
namespace Il2CppScheduleOne.DevUtilities;

public abstract class Singleton<T> where T : Singleton<T>
{
    protected Singleton() => Instance = (T)this;

    public static T Instance { get; private set; }
    public static bool InstanceExists => Instance != null;
}

public abstract class NetworkSingleton<T> : Singleton<T> where T : NetworkSingleton<T>
{
}
