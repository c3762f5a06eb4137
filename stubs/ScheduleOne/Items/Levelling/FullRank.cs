// Stand-in for Il2CppScheduleOne.Levelling.FullRank and ERank: a rank with its tier, ordered by rank then tier.
namespace Il2CppScheduleOne.Levelling
{
    public enum ERank
    {
        Street_Rat,
        Hoodlum,
        Peddler,
        Hustler,
        Bagman,
        Enforcer,
        Shot_Caller,
        Block_Boss,
        Underlord,
        Baron,
        Kingpin
    }

    public struct FullRank : IComparable<FullRank>, IEquatable<FullRank>
    {
        public ERank Rank;

        public int Tier;

        public FullRank(ERank rank, int tier)
        {
            Rank = rank;
            Tier = tier;
        }

        public int CompareTo(FullRank other) => Rank != other.Rank ? Rank.CompareTo(other.Rank) : Tier.CompareTo(other.Tier);

        public bool Equals(FullRank other) => Rank == other.Rank && Tier == other.Tier;

        public override bool Equals(object obj) => obj is FullRank other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Rank, Tier);

        public override string ToString() => $"{Rank.ToString().Replace('_', ' ')} {Tier}";
    }
}
