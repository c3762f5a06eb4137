// Stand-in for Il2CppScheduleOne.UI.Management.NumberFieldUI: the clipboard row that shows number fields.
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class NumberFieldUI : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<NumberField> Fields = new Il2CppSystem.Collections.Generic.List<NumberField>();

    public void Bind(Il2CppSystem.Collections.Generic.List<NumberField> fields) => Fields = fields;
}
