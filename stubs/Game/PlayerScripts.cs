// Stand-in for the game's player (Il2CppScheduleOne.PlayerScripts): the local player, in a vehicle or not.
namespace Il2CppScheduleOne.PlayerScripts;

public class Player
{
    public static Player Local { get; set; }

    public bool IsInVehicle { get; set; }
}
