// The example host: does MelonLoader's and the game's part for Strain-O-Nator, then reads console lines on stdin.
using MelonLoader.Utils;
using GameConsole = Il2CppScheduleOne.Console;

var mod = ExampleWorld.StartMod(args.Length > 0 ? args[0] : "UserData");
var world = ExampleWorld.Load(mod, Path.Combine(MelonEnvironment.UserDataDirectory, "..", "Saves", "SaveGame_1"));

// Like the game's console: each line of input is one command.
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line);
    GameConsole.SubmitCommand(line);
    world.RunFrames(60);
}

// Leaving the save, then quitting.
world.Leave();
mod.OnDeinitializeMelon();
