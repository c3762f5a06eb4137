// Stand-in for Il2CppScheduleOne.UI.Management.ObjectFieldUI: the clipboard row that shows object fields.
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class ObjectFieldUI : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<ObjectField> Fields = new Il2CppSystem.Collections.Generic.List<ObjectField>();

    public void Bind(Il2CppSystem.Collections.Generic.List<ObjectField> fields) => Fields = fields;
}
