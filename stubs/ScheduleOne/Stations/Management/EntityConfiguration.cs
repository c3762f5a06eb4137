// Stand-in for Il2CppScheduleOne.Management.EntityConfiguration: the configuration of a managed object, a list of fields.
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Management;

public class EntityConfiguration : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<ConfigField> Fields = new Il2CppSystem.Collections.Generic.List<ConfigField>();
    public UnityEvent onChanged = new UnityEvent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Reset()
    {
    }

    public void InvokeChanged() => onChanged?.Invoke();
}
