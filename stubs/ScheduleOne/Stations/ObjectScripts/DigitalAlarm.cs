// Stand-in for Il2CppScheduleOne.ObjectScripts.DigitalAlarm: a station's small clock screen and its text.
using Il2CppTMPro;

namespace Il2CppScheduleOne.ObjectScripts;

public class DigitalAlarm : UnityEngine.MonoBehaviour
{
    public TextMeshPro ScreenText;
}
