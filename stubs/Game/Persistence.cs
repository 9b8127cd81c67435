// Stand-in for the game's save loading (Il2CppScheduleOne.Persistence): the save the host program loads.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Persistence;

public class LoadManager : Singleton<LoadManager>
{
    public bool IsGameLoaded { get; set; }
    public string LoadedGameFolderPath { get; set; }
}
