// Stand-in for Il2CppScheduleOne.Console: splits a command line into words, runs its own (give, help, settime) and registered commands, and logs.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;

namespace Il2CppScheduleOne
{
    public class Console : Singleton<Console>
    {
        public abstract class ConsoleCommand : Il2CppSystem.Object
        {
            public abstract string CommandWord { get; }

            public abstract string CommandDescription { get; }

            public abstract string ExampleUsage { get; }

            public abstract void Execute(Il2CppSystem.Collections.Generic.List<string> args);
        }

        public class AddItemToInventoryCommand : ConsoleCommand
        {
            public override string CommandWord => "give";

            public override string CommandDescription => "Gives the player the item with the given id";

            public override string ExampleUsage => "give ogkush 5";

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public override void Execute(Il2CppSystem.Collections.Generic.List<string> args)
            {
                if (args == null || args.Count == 0)
                {
                    LogCommandError("Unrecognized command format. Correct format example(s): 'give ogkush', 'give ogkush 5'");
                    return;
                }
                var id = args[0].ToLowerInvariant();
                var item = Registry.GetItem(id);
                if (item == null)
                {
                    LogCommandError("Unrecognized item code '" + id + "'");
                    return;
                }
                var quantity = 1;
                if (args.Count > 1 && (!int.TryParse(args[1], out quantity) || quantity <= 0))
                {
                    LogCommandError("Unrecognized quantity '" + args[1] + "'. Please provide a positive integer");
                    return;
                }
                var inventory = PlayerSingleton<PlayerInventory>.Instance;
                if (inventory == null)
                {
                    LogCommandError("Player inventory is not available");
                    return;
                }
                var instance = item.GetDefaultInstance(quantity);
                if (!inventory.CanItemFitInInventory(instance, quantity))
                {
                    LogCommandError("Not enough inventory space for " + quantity + "x " + item.Name);
                    return;
                }
                inventory.AddItemToInventory(instance);
                Log("Added " + quantity + "x " + item.Name + " to inventory");
            }
        }

        public class HelpCommand : ConsoleCommand
        {
            public override string CommandWord => "help";

            public override string CommandDescription => "Lists all commands";

            public override string ExampleUsage => "help";

            public override void Execute(Il2CppSystem.Collections.Generic.List<string> args)
            {
                foreach (var command in Commands)
                {
                    Log("Command: " + command.CommandWord + "\nDescription: " + command.CommandDescription + "\nExample: " + command.ExampleUsage);
                }
            }
        }

        public class SetTimeCommand : ConsoleCommand
        {
            public override string CommandWord => "settime";

            public override string CommandDescription => "Sets the time of day to the given 24-hour time";

            public override string ExampleUsage => "settime 1530";

            public override void Execute(Il2CppSystem.Collections.Generic.List<string> args)
            {
                var clock = NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
                if (args == null || args.Count == 0 || !int.TryParse(args[0], out var time) || time < 0 || time > 2359 || time % 100 > 59)
                {
                    LogCommandError("Unrecognized command format. Correct format example(s): 'settime 1530'");
                    return;
                }
                if (clock == null)
                {
                    LogCommandError("The clock is not available");
                    return;
                }
                clock.SetTime(time);
                Log("Time set to " + time.ToString("0000"));
            }
        }

        public static Il2CppSystem.Collections.Generic.List<ConsoleCommand> Commands = new();

        public static Il2CppSystem.Collections.Generic.Dictionary<string, ConsoleCommand> commands = new();

        public static readonly System.Collections.Generic.List<string> LogHistory = new();

        public static event Action<string> MessageLogged;

        static Console()
        {
            AddCommand(new AddItemToInventoryCommand());
            AddCommand(new HelpCommand());
            AddCommand(new SetTimeCommand());
        }

        public static void AddCommand(ConsoleCommand command)
        {
            if (command == null)
            {
                return;
            }
            var word = command.CommandWord.ToLowerInvariant();
            if (commands.TryGetValue(word, out var old))
            {
                Commands.Remove(old);
            }
            commands[word] = command;
            Commands.Add(command);
        }

        public static void SubmitCommand(string args)
        {
            var words = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (var word in (args ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                words.Add(word);
            }
            SubmitCommand(words);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SubmitCommand(Il2CppSystem.Collections.Generic.List<string> args)
        {
            if (args == null || args.Count == 0)
            {
                return;
            }
            var word = args[0].ToLowerInvariant();
            if (!commands.TryGetValue(word, out var command))
            {
                Write("Warning: Command '" + word + "' not found.");
                return;
            }
            var rest = new Il2CppSystem.Collections.Generic.List<string>();
            for (var i = 1; i < args.Count; i++)
            {
                rest.Add(args[i]);
            }
            command.Execute(rest);
        }

        public static void Log(Il2CppSystem.Object message, UnityEngine.Object context = null) => Write(message?.ToString());

        public static void Log(Il2CppSystem.String message, UnityEngine.Object context = null) => Write(message?.ToString());

        public static void Log(string message, UnityEngine.Object context = null) => Write(message);

        public static void LogCommandError(string error) => Write("Command error: " + error);

        private static void Write(string text)
        {
            LogHistory.Add(text);
            System.Console.WriteLine(text);
            MessageLogged?.Invoke(text);
        }
    }
}
