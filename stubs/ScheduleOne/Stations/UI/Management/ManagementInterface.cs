// Stand-in for Il2CppScheduleOne.UI.Management.ManagementInterface: the clipboard that loads a config panel for the selected configurations.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class ManagementInterface : Il2CppScheduleOne.DevUtilities.Singleton<ManagementInterface>
{
    public ConfigPanel loadedPanel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyConfigPanel()
    {
        if (loadedPanel != null)
        {
            UnityEngine.Object.Destroy(loadedPanel.gameObject);
        }
        loadedPanel = null;
    }
}
