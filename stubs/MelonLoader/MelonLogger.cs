// Stand-in for MelonLoader's MelonLogger: writes each message to the console.
namespace MelonLoader
{
    public static class MelonLogger
    {
        public static void Msg(string message) => System.Console.WriteLine(message);
        public static void Msg(object message) => Msg(message?.ToString());
        public static void Msg(string format, params object[] args) => Msg(string.Format(format, args));
        public static void Warning(string message) => System.Console.WriteLine("[WARNING] " + message);
        public static void Warning(object message) => Warning(message?.ToString());
        public static void Warning(string format, params object[] args) => Warning(string.Format(format, args));
        public static void Error(string message) => System.Console.WriteLine("[ERROR] " + message);
        public static void Error(object message) => Error(message?.ToString());
        public static void Error(string format, params object[] args) => Error(string.Format(format, args));
        public static void Error(string message, System.Exception exception) => Error(message + System.Environment.NewLine + exception);

        public class Instance
        {
            public Instance(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public void Msg(string message) => System.Console.WriteLine($"[{Name}] {message}");
            public void Msg(object message) => Msg(message?.ToString());
            public void Msg(string format, params object[] args) => Msg(string.Format(format, args));
            public void Warning(string message) => System.Console.WriteLine($"[{Name}] [WARNING] {message}");
            public void Warning(object message) => Warning(message?.ToString());
            public void Warning(string format, params object[] args) => Warning(string.Format(format, args));
            public void Error(string message) => System.Console.WriteLine($"[{Name}] [ERROR] {message}");
            public void Error(object message) => Error(message?.ToString());
            public void Error(string format, params object[] args) => Error(string.Format(format, args));
            public void Error(string message, System.Exception exception) => Error(message + System.Environment.NewLine + exception);
        }
    }
}
