// Stand-in for Il2CppScheduleOne.UI.Management.ItemFieldUI: the clipboard row that picks an item for item fields.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class ItemFieldUI : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<ItemField> Fields = new Il2CppSystem.Collections.Generic.List<ItemField>();
    public bool SelectorOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clicked() => SelectorOpen = true;
}
