// Stand-in for MelonLoader's MelonLogger: writes each message to the console.
namespace MelonLoader
{
    public static class MelonLogger
    {
        /// <summary>
        /// Writes to the console only, with no timestamp, whereas MelonLoader also writes each
        /// message to its log file.
        /// </summary>
        public static void Msg(string message) => System.Console.WriteLine(message);
        public static void Warning(string message) => System.Console.WriteLine("[WARNING] " + message);
        public static void Error(string message) => System.Console.WriteLine("[ERROR] " + message);

        public class Instance
        {
            public Instance(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public void Msg(string message) => System.Console.WriteLine($"[{Name}] {message}");
            public void Warning(string message) => System.Console.WriteLine($"[{Name}] [WARNING] {message}");
            public void Error(string message) => System.Console.WriteLine($"[{Name}] [ERROR] {message}");
        }
    }
}
