// Stand-in for Il2CppScheduleOne.StationFramework.StationItem: a physical item in a station task, carrying its modules.
using UnityEngine;

namespace Il2CppScheduleOne.StationFramework;

public class StationItem : MonoBehaviour
{
    public Il2CppScheduleOne.Trash.TrashItem TrashPrefab;
    public Il2CppSystem.Collections.Generic.List<ItemModule> Modules = new Il2CppSystem.Collections.Generic.List<ItemModule>();
    public Il2CppSystem.Collections.Generic.List<ItemModule> _ActiveModules_k__BackingField = new Il2CppSystem.Collections.Generic.List<ItemModule>();

    public Il2CppSystem.Collections.Generic.List<ItemModule> ActiveModules
    {
        get => _ActiveModules_k__BackingField;
        set => _ActiveModules_k__BackingField = value;
    }

    public virtual void Initialize(Il2CppScheduleOne.ItemFramework.StorableItemDefinition itemDefinition)
    {
    }

    public void ActivateModule<T>() where T : ItemModule
    {
        var module = GetModule<T>();
        if (module != null && !ActiveModules.Contains(module))
        {
            ActiveModules.Add(module);
            module.ActivateModule(this);
        }
    }

    public bool HasModule<T>() where T : ItemModule => GetModule<T>() != null;

    public T GetModule<T>() where T : ItemModule
    {
        if (Modules != null)
        {
            foreach (var module in Modules)
            {
                if (module is T typed)
                {
                    return typed;
                }
            }
        }
        return GetComponentInChildren<T>(true);
    }
}
