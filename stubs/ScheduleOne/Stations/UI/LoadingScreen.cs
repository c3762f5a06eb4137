// Stand-in for Il2CppScheduleOne.UI.LoadingScreen: the loading screen and the hint messages it cycles through.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppScheduleOne.UI;

public class LoadingScreen : Il2CppScheduleOne.DevUtilities.Singleton<LoadingScreen>
{
    public StringDatabase LoadingMessagesDatabase;
    public Il2CppStringArray loadingMessages = new Il2CppStringArray(0);
}
