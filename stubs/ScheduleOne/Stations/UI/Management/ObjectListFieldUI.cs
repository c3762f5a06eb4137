// Stand-in for Il2CppScheduleOne.UI.Management.ObjectListFieldUI: the clipboard row that picks objects for object list fields: bound to the fields, it checks each object and sets the picked list.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class ObjectListFieldUI : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<ObjectListField> Fields = new Il2CppSystem.Collections.Generic.List<ObjectListField>();

    public void Bind(Il2CppSystem.Collections.Generic.List<ObjectListField> fields) => Fields = fields;

    // The player's picks in the world: the objects it takes, set on every bound field.
    public void ObjectsSelected(Il2CppSystem.Collections.Generic.List<BuildableItem> objects)
    {
        var valid = new Il2CppSystem.Collections.Generic.List<BuildableItem>();
        foreach (var obj in objects)
        {
            if (ObjectValid(obj, out _))
            {
                valid.Add(obj);
            }
        }
        foreach (var field in Fields)
        {
            field.SetList(valid, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ObjectValid(BuildableItem obj, out string reason)
    {
        reason = string.Empty;
        if (obj == null)
        {
            reason = "Nothing selected";
            return false;
        }
        return true;
    }
}
