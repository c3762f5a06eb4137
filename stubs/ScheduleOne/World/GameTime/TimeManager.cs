// Stand-in for Il2CppScheduleOne.GameTime.TimeManager: the game clock (day and 24h time as hhmm).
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

    public class TimeManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<TimeManager>
    {
        public const int DefaultTime = 700;

        public int CurrentTime { get; protected set; } = DefaultTime;

        public int ElapsedDays { get; protected set; }

        public EDay CurrentDay => (EDay)(ElapsedDays % 7);
    }

    public class SleepController : Il2CppScheduleOne.DevUtilities.NetworkSingleton<SleepController>
    {
        public Il2CppSystem.Action OnSleepStart;

        public Il2CppSystem.Action OnSleepEnd;

        public bool IsSleepInProgress { get; protected set; }
    }
}
