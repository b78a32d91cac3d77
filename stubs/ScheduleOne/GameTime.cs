// Stand-in for the game's Il2CppScheduleOne.GameTime: the clock. CurrentTime is the time of day as HHmm
// (1430 = 14:30); the host advances it.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    public enum EDay
    {
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday,
        Sunday,
    }

    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime { get; set; }
        public int ElapsedDays { get; set; }
        public EDay CurrentDay => (EDay)(ElapsedDays % 7);

        public static int GetMinSumFrom24HourTime(int _time) => _time / 100 * 60 + _time % 100;
    }
}
