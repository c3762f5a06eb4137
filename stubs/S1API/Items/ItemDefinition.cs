// Stand-in for S1API.Items.ItemDefinition: a mod-facing handle on a native item definition.
namespace S1API.Items
{
    public class ItemDefinition
    {
        internal ItemDefinition(Il2CppScheduleOne.ItemFramework.ItemDefinition definition) =>
            S1ItemDefinition = definition ?? throw new ArgumentNullException(nameof(definition));

        internal Il2CppScheduleOne.ItemFramework.ItemDefinition S1ItemDefinition { get; }

        public string ID => S1ItemDefinition.ID;
    }
}
