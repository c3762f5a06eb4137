// Stand-in for S1API.Building.BuildEvents: events the host raises when a buildable or grid item is set up.
using Il2CppScheduleOne.EntityFramework;

namespace S1API.Building
{
    public static class BuildEvents
    {
        public static event Action<BuildEventArgs> OnBuildableItemInitialized;
        public static event Action<BuildEventArgs> OnGridItemCreated;

        public static void RaiseBuildableItemInitialized(BuildEventArgs args) => OnBuildableItemInitialized?.Invoke(args);

        public static void RaiseBuildableItemInitialized(BuildableItem item) => RaiseBuildableItemInitialized(For(item));

        public static void RaiseGridItemCreated(BuildEventArgs args) => OnGridItemCreated?.Invoke(args);

        public static void RaiseGridItemCreated(GridItem item) => RaiseGridItemCreated(For(item));

        private static BuildEventArgs For(BuildableItem item) =>
            new(item?.ItemInstance?.Definition?.ID ?? throw new ArgumentException("The item has no definition.", nameof(item)), item.gameObject);
    }
}
