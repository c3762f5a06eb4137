// Stand-in for Il2CppInterop.Runtime.InteropTypes.Fields: fields of injected classes that the runtime can see; here they only keep their field name.
namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>
    /// This keeps only the field name, while Il2CppInterop's field also reads and writes the native
    /// value.
    /// </summary>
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
    }
}
