// Stand-in for S1API.Property.PropertyWrapper: a mod-facing handle on a native property.
namespace S1API.Property
{
    public class PropertyWrapper
    {
        internal PropertyWrapper(Il2CppScheduleOne.Property.Property property) => S1Property = property;

        internal Il2CppScheduleOne.Property.Property S1Property { get; }

        public string PropertyCode => S1Property.PropertyCode;
        public string PropertyName => S1Property.PropertyName;
    }
}
