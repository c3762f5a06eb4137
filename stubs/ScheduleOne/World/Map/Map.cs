// Stand-in for Il2CppScheduleOne.Map: the map's regions (by position, from host-given region areas), points of interest and the dark market.
namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion
    {
        Northtown,
        Westville,
        Downtown,
        Docks,
        Suburbia,
        Uptown,
    }

    public class Map : Il2CppScheduleOne.DevUtilities.Singleton<Map>
    {
        public class RegionArea : Il2CppSystem.Object
        {
            public EMapRegion Region;
            public UnityEngine.Vector3 Center;
            public float Radius;
        }

        public Il2CppSystem.Collections.Generic.List<RegionArea> Regions = new();

        public EMapRegion GetRegionFromPosition(UnityEngine.Vector3 position)
        {
            var best = EMapRegion.Northtown;
            var bestDistance = float.MaxValue;
            foreach (var area in Regions)
            {
                var distance = UnityEngine.Vector3.Distance(position, area.Center) - area.Radius;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = area.Region;
                }
            }
            return best;
        }
    }

    public class POI : UnityEngine.MonoBehaviour
    {
        public UnityEngine.GameObject UIPrefab;
    }

    public class DarkMarket : Il2CppScheduleOne.DevUtilities.NetworkSingleton<DarkMarket>
    {
        public bool Unlocked { get; internal set; }
    }
}
