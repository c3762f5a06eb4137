// Stand-in for game namespaces of this area that the mod imports without naming their types (one type each, so the imports resolve).
namespace Il2CppScheduleOne.Tools
{
    public class PlayerTool : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Phone.App
{
    public class AppIcon : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Deliveries.UI
{
    public class DeliveryStatusDisplay : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.DrugFarm
{
    public class DrugFarm : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.DrugFarm.UI
{
    public class DrugFarmInterface : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.UI.MainMenu
{
    public class MainMenuScreen : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.UI.Input
{
    public class InputPrompt : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.UI.Handover
{
    public class HandoverScreen : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.UI.Phone.ProprietorApp
{
    public class ProprietorApp : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Management.SetterScreens
{
    public class ItemSetterScreen : UnityEngine.MonoBehaviour
    {
    }
}
