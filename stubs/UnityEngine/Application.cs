// Stand-in for UnityEngine.Application: paths and flags of the running game; the host may set them.
namespace UnityEngine
{
    public static class Application
    {
        public static string dataPath { get; set; } = System.IO.Path.GetFullPath("Game_Data");
        public static string persistentDataPath { get; set; } = System.IO.Path.GetFullPath("PersistentData");
        public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetFullPath("Game_Data"), "StreamingAssets");
        public static string temporaryCachePath { get; set; } = System.IO.Path.GetTempPath();
        public static string version { get; set; } = "0.0.0";
        public static string unityVersion { get; set; } = "2022.3.0f1";
        public static string productName { get; set; } = "Schedule I";
        public static string companyName { get; set; } = "TVGS";
        public static string identifier { get; set; } = "com.tvgs.scheduleone";
        public static bool isPlaying { get; set; } = true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; }
        public static bool isBatchMode { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static bool QuitRequested { get; private set; }

        public static event Action quitting;

        public static event Action<bool> focusChanged;

        public static void Quit()
        {
            QuitRequested = true;
            quitting?.Invoke();
        }

        public static void Quit(int exitCode) => Quit();

        public static void OpenURL(string url)
        {
        }

        public static void SetFocus(bool focused)
        {
            isFocused = focused;
            focusChanged?.Invoke(focused);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public enum SystemLanguage
    {
        English = 10,
        Spanish = 34,
        Unknown = 42,
    }
}
