// Stand-in for S1API.Items.Buildable.FurnitureCreator: starts a new, empty buildable furniture definition.
namespace S1API.Items.Buildable
{
    public static class FurnitureCreator
    {
        public static BuildableItemDefinitionBuilder CreateBuilder()
        {
            var definition = UnityEngine.ScriptableObject.CreateInstance<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>();
            return new BuildableItemDefinitionBuilder(definition, null);
        }
    }
}
