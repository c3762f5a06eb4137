// Stand-in for Il2CppScheduleOne.GameTime.TimeManager: the game clock (day and 24h time as hhmm), one game minute a second of frames; SetTime.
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

        // A game day lasts 24 real minutes: one game minute each second.
        public const float CYCLE_DURATION_MINS = 24f;

        public int CurrentTime { get; protected set; } = DefaultTime;

        public int ElapsedDays { get; protected set; }

        public float TimeOnCurrentMinute { get; protected set; }

        public EDay CurrentDay => (EDay)(ElapsedDays % 7);

        public Action onMinutePass;

        // The clock runs with the frames; a minute past 23:59 starts the next day.
        protected virtual void Update()
        {
            TimeOnCurrentMinute += UnityEngine.Time.deltaTime;
            float minute = CYCLE_DURATION_MINS * 60f / 1440f;
            while (TimeOnCurrentMinute >= minute)
            {
                TimeOnCurrentMinute -= minute;
                if (CurrentTime == 2359)
                {
                    ElapsedDays++;
                }
                CurrentTime = AddMinutesTo24HourTime(CurrentTime, 1);
                onMinutePass?.Invoke();
            }
        }

        public void SetTime(int time, bool local = false)
        {
            if (time < 0 || time > 2359 || time % 100 > 59)
            {
                throw new ArgumentOutOfRangeException(nameof(time), "Not a 24-hour time: " + time);
            }
            CurrentTime = time;
            TimeOnCurrentMinute = 0f;
        }

        private static int AddMinutesTo24HourTime(int time, int minsToAdd)
        {
            int minutes = ((time / 100 * 60 + time % 100 + minsToAdd) % 1440 + 1440) % 1440;
            return minutes / 60 * 100 + minutes % 60;
        }
    }

    public class SleepController : Il2CppScheduleOne.DevUtilities.NetworkSingleton<SleepController>
    {
        public Il2CppSystem.Action OnSleepStart;

        public Il2CppSystem.Action OnSleepEnd;

        public bool IsSleepInProgress { get; protected set; }
    }
}
