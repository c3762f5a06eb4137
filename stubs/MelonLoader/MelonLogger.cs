// Stand-in for MelonLoader's MelonLogger: writes each message to the console.
namespace MelonLoader
{
    public static class MelonLogger
    {
        public static void Msg(string message) => System.Console.WriteLine(message);
        public static void Warning(string message) => System.Console.WriteLine("[WARNING] " + message);
        public static void Error(string message) => System.Console.WriteLine("[ERROR] " + message);
    }
}
