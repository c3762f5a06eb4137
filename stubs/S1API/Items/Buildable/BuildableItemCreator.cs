// Stand-in for S1API.Items.Buildable.BuildableItemCreator: starts a buildable definition as a copy of a registered one.
namespace S1API.Items.Buildable
{
    public static class BuildableItemCreator
    {
        public static BuildableItemDefinitionBuilder CloneFrom(string sourceId)
        {
            if (!Il2CppScheduleOne.Registry.ItemExists(sourceId))
                throw new InvalidOperationException("Item to clone is not registered: " + sourceId);
            var source = Il2CppScheduleOne.Registry.GetItem(sourceId).Cast<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>();
            var copy = UnityEngine.Object.Instantiate(source);
            copy.name = source.name;
            return new BuildableItemDefinitionBuilder(copy, sourceId);
        }
    }
}
