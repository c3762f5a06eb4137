// Stand-in for the game's TimeManager.onMinutePass as the stations take it: each game minute that the clock has moved
// since a station last looked (a skipped stretch of time counts every minute in it, as the game's time skip does).
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    internal static class MinutePass
    {
        // The minutes passed since `last` (the clock in minutes, -1 before the first look), moving `last` to now.
        internal static int Since(ref int last)
        {
            var clock = NetworkSingleton<TimeManager>.Instance;
            if (clock == null)
            {
                return 0;
            }
            var now = clock.ElapsedDays * 1440 + clock.CurrentTime / 100 * 60 + clock.CurrentTime % 100;
            var passed = last < 0 ? 0 : Math.Max(0, now - last);
            last = now;
            return passed;
        }

        // Calls onMinPass once for each game minute passed since `last`.
        internal static void Run(ref int last, Action onMinPass)
        {
            for (var minutes = Since(ref last); minutes > 0; minutes--)
            {
                onMinPass();
            }
        }
    }
}
