// Stand-in for S1API.Leveling.FullRank: a rank and its tier, ordered rank first, then tier.
namespace S1API.Leveling
{
    public readonly struct FullRank : IComparable<FullRank>, IEquatable<FullRank>
    {
        public FullRank(Rank rank, int tier)
        {
            Rank = rank;
            Tier = tier;
        }

        public Rank Rank { get; }
        public int Tier { get; }

        public int CompareTo(FullRank other) => Rank != other.Rank ? Rank.CompareTo(other.Rank) : Tier.CompareTo(other.Tier);
        public bool Equals(FullRank other) => Rank == other.Rank && Tier == other.Tier;
        public override bool Equals(object obj) => obj is FullRank other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Rank, Tier);
        public override string ToString() => $"{Rank} {Tier}";

        public static bool operator <(FullRank a, FullRank b) => a.CompareTo(b) < 0;
        public static bool operator >(FullRank a, FullRank b) => a.CompareTo(b) > 0;
        public static bool operator <=(FullRank a, FullRank b) => a.CompareTo(b) <= 0;
        public static bool operator >=(FullRank a, FullRank b) => a.CompareTo(b) >= 0;
    }
}
