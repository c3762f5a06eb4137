// Stand-in for Il2CppInterop.Runtime.InteropTypes.Fields: fields of injected classes that the runtime can see; here they hold a value.
namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    public sealed class Il2CppValueField<T> where T : unmanaged
    {
        public Il2CppValueField()
        {
        }

        public Il2CppValueField(Il2CppObjectBase obj, string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; }

        public T Value { get; set; }

        public T Get() => Value;

        public void Set(T value) => Value = value;

        public static implicit operator T(Il2CppValueField<T> field) => field.Value;
    }

    public sealed class Il2CppReferenceField<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceField()
        {
        }

        public Il2CppReferenceField(Il2CppObjectBase obj, string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; }

        public T Value { get; set; }

        public T Get() => Value;

        public void Set(T value) => Value = value;

        public static implicit operator T(Il2CppReferenceField<T> field) => field?.Value;
    }
}
