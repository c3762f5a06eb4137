// Stand-in for S1API.Leveling.Rank: the player's rank names, in the game's order.
namespace S1API.Leveling
{
    public enum Rank
    {
        StreetRat,
        Hoodlum,
        Peddler,
        Hustler,
        Bagman,
        Enforcer,
        ShotCaller,
        BlockBoss,
        Underlord,
        Baron,
        Kingpin
    }
}
