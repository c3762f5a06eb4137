// Stand-in for Il2CppScheduleOne.UI.Management.ObjectListFieldUI: the clipboard row that picks objects for object list fields.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class ObjectListFieldUI : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<ObjectListField> Fields = new Il2CppSystem.Collections.Generic.List<ObjectListField>();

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
