// Stand-in for Il2CppScheduleOne.GameTime.TimeManager: the game clock (day and 24h time as hhmm) that the host advances minute by minute.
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

        public Action onMinutePass;

        public Action onHourPass;

        public Action onDayPass;

        public Action onTimeChanged;

        public static int GetMinSumFrom24HourTime(int time) => time / 100 * 60 + time % 100;

        public static int Get24HourTimeFromMinSum(int minSum)
        {
            minSum = ((minSum % 1440) + 1440) % 1440;
            return minSum / 60 * 100 + minSum % 60;
        }

        public int GetTotalMinSum() => ElapsedDays * 1440 + GetMinSumFrom24HourTime(CurrentTime);

        public void SetTime(int time)
        {
            CurrentTime = Get24HourTimeFromMinSum(GetMinSumFrom24HourTime(time));
            onTimeChanged?.Invoke();
        }

        public void SetElapsedDays(int days) => ElapsedDays = Math.Max(0, days);

        public void AdvanceMinutes(int minutes)
        {
            for (var i = 0; i < minutes; i++)
            {
                var minute = GetMinSumFrom24HourTime(CurrentTime) + 1;
                if (minute >= 1440)
                {
                    minute = 0;
                    ElapsedDays++;
                    CurrentTime = 0;
                    onDayPass?.Invoke();
                }
                CurrentTime = Get24HourTimeFromMinSum(minute);
                onMinutePass?.Invoke();
                if (CurrentTime % 100 == 0)
                {
                    onHourPass?.Invoke();
                }
            }
            onTimeChanged?.Invoke();
        }
    }

    public class SleepController : Il2CppScheduleOne.DevUtilities.NetworkSingleton<SleepController>
    {
        public Il2CppSystem.Action OnSleepStart;

        public Il2CppSystem.Action OnSleepEnd;

        public bool IsSleepInProgress { get; protected set; }

        public void StartSleep()
        {
            IsSleepInProgress = true;
            OnSleepStart?.Invoke();
        }

        public void EndSleep()
        {
            IsSleepInProgress = false;
            OnSleepEnd?.Invoke();
        }
    }
}
