// Stand-in for S1API.Leveling.LevelManager: the player's rank and XP, over the game's level manager.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using NativeLevels = Il2CppScheduleOne.Levelling.LevelManager;

namespace S1API.Leveling
{
    public static class LevelManager
    {
        private static NativeLevels Native => NetworkSingleton<NativeLevels>.Instance;

        public static bool Exists => NetworkSingleton<NativeLevels>.InstanceExists;
        public static FullRank CurrentRank => new((Rank)(int)Native.Rank, Native.Tier);
        public static int TotalXP => Native.TotalXP;

        public static void AddXP(int xp) => Native.AddXP(xp);

        public static int GetTotalXPForRank(FullRank rank) =>
            Native.GetTotalXPForRank(new Il2CppScheduleOne.Levelling.FullRank((ERank)(int)rank.Rank, rank.Tier));
    }
}
