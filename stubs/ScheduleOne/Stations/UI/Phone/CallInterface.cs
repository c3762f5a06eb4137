// Stand-in for Il2CppScheduleOne.UI.Phone.CallInterface: the phone call screen and the call it shows.
using Il2CppScheduleOne.ScriptableObjects;

namespace Il2CppScheduleOne.UI.Phone;

public class CallInterface : Il2CppScheduleOne.DevUtilities.Singleton<CallInterface>
{
    public PhoneCallData ActiveCallData;
    public bool IsOpen;
}
