// Stand-in for S1API.Console.ConsoleHelper: hands BaseConsoleCommands (given, or found in loaded assemblies) to the game console.
using S1API.Internal.Utils;

namespace S1API.Console
{
    public static class ConsoleHelper
    {
        private static readonly Dictionary<Type, BaseConsoleCommand> Registered = new();

        public static void RegisterCommand(BaseConsoleCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            Registered[command.GetType()] = command;
            Il2CppScheduleOne.Console.AddCommand(new GameCommand(command));
        }

        public static void RegisterAll()
        {
            foreach (Type type in ReflectionUtils.GetDerivedClasses<BaseConsoleCommand>())
            {
                if (Registered.ContainsKey(type)) continue;
                ReflectionUtils.Safely("Registering console command " + type.Name,
                    () => RegisterCommand((BaseConsoleCommand)Activator.CreateInstance(type, true)));
            }
        }

        private sealed class GameCommand : Il2CppScheduleOne.Console.ConsoleCommand
        {
            private readonly BaseConsoleCommand _command;

            public GameCommand(BaseConsoleCommand command) => _command = command;

            public override string CommandWord => _command.CommandWord;
            public override string CommandDescription => _command.CommandDescription;
            public override string ExampleUsage => _command.ExampleUsage;

            public override void Execute(Il2CppSystem.Collections.Generic.List<string> args) =>
                _command.ExecuteCommand(args == null ? new List<string>() : args.ToArray().ToList());
        }
    }
}
