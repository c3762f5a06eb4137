// Stand-in for Il2CppScheduleOne.UI.Management.ItemFieldUI: the clipboard row that picks an item for item fields it is bound to.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class ItemFieldUI : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<ItemField> Fields = new Il2CppSystem.Collections.Generic.List<ItemField>();
    public bool SelectorOpen;

    public void Bind(Il2CppSystem.Collections.Generic.List<ItemField> fields) => Fields = fields;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clicked() => SelectorOpen = true;
}
