// Stand-in for UnityEngine.Application: version, identifier and flags of the running game, and quitting; the host may set them.
namespace UnityEngine
{
    public static class Application
    {
        public static string version { get; set; } = "0.0.0";
        public static string identifier { get; set; } = "com.tvgs.scheduleone";
        public static bool isPlaying { get; set; } = true;
        public static bool isFocused { get; set; } = true;
        public static bool QuitRequested { get; private set; }

        public static event Action quitting;

        public static void Quit()
        {
            QuitRequested = true;
            quitting?.Invoke();
        }

        public static void Quit(int exitCode) => Quit();
    }
}
