// Stand-in for S1API.Property.PropertyManager: the properties the player owns.
namespace S1API.Property
{
    public static class PropertyManager
    {
        public static PropertyWrapper[] GetOwnedProperties() =>
            Il2CppScheduleOne.Property.Property.OwnedProperties.ToArray()
                .Where(p => p != null).Select(p => new PropertyWrapper(p)).ToArray();
    }
}
