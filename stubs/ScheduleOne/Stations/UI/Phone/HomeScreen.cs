// Stand-in for Il2CppScheduleOne.UI.Phone.HomeScreen: the phone home screen with its app icon buttons.
using System.Runtime.CompilerServices;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone;

public class HomeScreen : Il2CppScheduleOne.DevUtilities.PlayerSingleton<HomeScreen>
{
    public Il2CppSystem.Collections.Generic.List<Button> appIcons = new Il2CppSystem.Collections.Generic.List<Button>();
    public UIPanel uiPanel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        base.Start();
    }
}
