// Stand-in for Il2CppScheduleOne.UI.UIPanel: a navigable panel keeping the selectables it moves between.
namespace Il2CppScheduleOne.UI;

public class UIPanel : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.UISelectable> Selectables = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.UISelectable>();

    public void RemoveSelectable(Il2CppScheduleOne.UISelectable selectable, bool destroy = false)
    {
        Selectables.Remove(selectable);
        if (destroy && selectable != null)
        {
            UnityEngine.Object.Destroy(selectable);
        }
    }
}
