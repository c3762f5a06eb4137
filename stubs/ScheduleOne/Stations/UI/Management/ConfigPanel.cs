// Stand-in for Il2CppScheduleOne.UI.Management.ConfigPanel: a clipboard panel bound to a list of configurations.
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class ConfigPanel : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<EntityConfiguration> Configs = new Il2CppSystem.Collections.Generic.List<EntityConfiguration>();

    public void Bind(Il2CppSystem.Collections.Generic.List<EntityConfiguration> configs)
    {
        Configs = configs ?? new Il2CppSystem.Collections.Generic.List<EntityConfiguration>();
        BindInternal(Configs);
    }

    public virtual void BindInternal(Il2CppSystem.Collections.Generic.List<EntityConfiguration> configs)
    {
    }
}
