// Stand-in for the game's clock (Il2CppScheduleOne.GameTime): the day and time the host program sets.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime;

public class TimeManager : NetworkSingleton<TimeManager>
{
    public int ElapsedDays { get; set; }
    /// <summary>The time of day as hhmm, e.g. 1430.</summary>
    public int CurrentTime { get; set; }
}
