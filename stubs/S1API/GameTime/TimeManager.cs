// Stand-in for S1API.GameTime.TimeManager: the game's day count, clock (hhmm) and weekday.
using Il2CppScheduleOne.DevUtilities;
using NativeTime = Il2CppScheduleOne.GameTime.TimeManager;

namespace S1API.GameTime
{
    public static class TimeManager
    {
        private static NativeTime Native => NetworkSingleton<NativeTime>.Instance;

        public static int ElapsedDays => Native?.ElapsedDays ?? 0;
        public static int CurrentTime => Native?.CurrentTime ?? 0;
        public static Day CurrentDay => Native == null ? Day.Monday : (Day)(int)Native.CurrentDay;
    }
}
