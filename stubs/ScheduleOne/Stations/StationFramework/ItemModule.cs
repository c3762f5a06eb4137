// Stand-in for Il2CppScheduleOne.StationFramework.ItemModule: a behaviour module of a station item, active once its item turns it on.
using UnityEngine;

namespace Il2CppScheduleOne.StationFramework;

public class ItemModule : MonoBehaviour
{
    public StationItem Item;
    public bool IsModuleActive;

    public virtual void ActivateModule(StationItem item)
    {
        Item = item;
        IsModuleActive = true;
    }
}
