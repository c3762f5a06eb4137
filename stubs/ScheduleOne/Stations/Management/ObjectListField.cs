// Stand-in for Il2CppScheduleOne.Management.ObjectListField: a configuration field holding a list of placed objects.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.EntityFramework;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Management;

public class ObjectListField : ConfigField
{
    public Il2CppSystem.Collections.Generic.List<BuildableItem> SelectedObjects = new Il2CppSystem.Collections.Generic.List<BuildableItem>();
    public int MaxItems = 1;
    public UnityEvent<Il2CppSystem.Collections.Generic.List<BuildableItem>> onListChanged = new UnityEvent<Il2CppSystem.Collections.Generic.List<BuildableItem>>();

    public ObjectListField()
    {
    }

    public ObjectListField(EntityConfiguration parentConfig) : base(parentConfig)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetList(Il2CppSystem.Collections.Generic.List<BuildableItem> list, bool network)
    {
        SelectedObjects = new Il2CppSystem.Collections.Generic.List<BuildableItem>();
        if (list != null)
        {
            foreach (var item in list)
            {
                SelectedObjects.Add(item);
            }
        }
        onListChanged?.Invoke(SelectedObjects);
        ParentConfig?.InvokeChanged();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItem(BuildableItem item)
    {
        if (item == null || SelectedObjects.Contains(item) || SelectedObjects.Count >= MaxItems)
        {
            return;
        }
        SelectedObjects.Add(item);
        onListChanged?.Invoke(SelectedObjects);
        ParentConfig?.InvokeChanged();
    }

}
