// Stand-in for Il2CppScheduleOne.UI.StringDatabase: a list of strings kept as an asset (the loading hints).
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppScheduleOne.UI;

public class StringDatabase : UnityEngine.ScriptableObject
{
    public Il2CppStringArray Strings = new Il2CppStringArray(0);
}
