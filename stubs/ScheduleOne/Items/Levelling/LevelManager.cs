// Stand-in for Il2CppScheduleOne.Levelling.LevelManager: adds XP and moves the rank and tier (five tiers per rank).
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Levelling
{
    public class LevelManager : NetworkSingleton<LevelManager>
    {
        public const int TIERS_PER_RANK = 5;

        public ERank Rank { get; private set; } = ERank.Street_Rat;

        public int Tier { get; private set; } = 1;

        public int XP { get; private set; }

        public int TotalXP { get; private set; }

        public int XPToNextTier => GetXPForTier(Rank);

        public static int GetXPForTier(ERank rank) => 200 + 100 * (int)rank;

        public int GetTotalXPForRank(FullRank fullRank)
        {
            var total = 0;
            for (var rank = ERank.Street_Rat; rank <= fullRank.Rank; rank++)
            {
                var tiers = rank == fullRank.Rank ? fullRank.Tier - 1 : TIERS_PER_RANK;
                total += tiers * GetXPForTier(rank);
            }
            return total;
        }

        public void AddXP(int xp)
        {
            if (xp <= 0)
            {
                return;
            }
            XP += xp;
            TotalXP += xp;
            while (XP >= XPToNextTier)
            {
                XP -= XPToNextTier;
                if (Tier < TIERS_PER_RANK || Rank == ERank.Kingpin)
                {
                    Tier++;
                }
                else
                {
                    Rank++;
                    Tier = 1;
                }
            }
        }
    }
}
