// Stand-in for S1API.Building.BuildEvents: events for when a buildable or grid item is set up; nothing raises them here.
namespace S1API.Building
{
    public static class BuildEvents
    {
        public static event Action<BuildEventArgs> OnBuildableItemInitialized;
        public static event Action<BuildEventArgs> OnGridItemCreated;
    }
}
