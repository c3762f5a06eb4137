// Stand-in for Il2CppScheduleOne.UI.Management.ConfigPanel: a clipboard panel bound to a list of configurations.
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class ConfigPanel : UnityEngine.MonoBehaviour
{
    public virtual void BindInternal(Il2CppSystem.Collections.Generic.List<EntityConfiguration> configs)
    {
    }
}
