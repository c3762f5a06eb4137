// Stand-in for UnityEngine.Debug: log calls write to the console.
namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Only prints the text with a prefix, unlike Unity, which records it as an error entry in
        /// its log.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);

        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }
}
