// Stand-in for Il2CppScheduleOne.UI.Management.NPCFieldUI: the clipboard row that shows NPC fields.
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class NPCFieldUI : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<NPCField> Fields = new Il2CppSystem.Collections.Generic.List<NPCField>();

    public void Bind(Il2CppSystem.Collections.Generic.List<NPCField> fields) => Fields = fields;
}
