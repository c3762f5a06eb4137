// Stand-in for S1API.Registry.Registry: the game's item registry as mods see it; nothing is looked up here.
namespace S1API.Registry
{
    public static class Registry
    {
    }
}
