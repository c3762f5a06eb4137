using System.IO;
using BrateVo;
using Xunit;
using GameConsole = Il2CppScheduleOne.Console;

namespace StrainONator.Tests;

// Tests that run in one process with the world: one collection, run one at a time.
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class InWorldCollection
{
    public const string Name = "In the example world";
}

// Loads example/'s world in this process as example/ does: the mod is started once (developer console, verbose log,
// Heavenly fresh liquid meth and short refining on), each test loads the Main scene with a save folder of its own and
// leaves it; Log is what the console got.
internal sealed class InWorld : System.IDisposable
{
    /// <summary>
    /// One temporary root for the whole process. Every InWorld shares it because it is static, and
    /// the mod's UserData folder lives under it.
    /// </summary>
    private static readonly string Root = Directory.CreateTempSubdirectory("son-world-").FullName;
    private static BrateVoMod _mod;
    private readonly StringWriter _log = new();
    private readonly TextWriter _console = System.Console.Out;
    private readonly bool _ownSave;

    // A save folder to load, as a saved game's next load does (kept when the world is left); else a new one of its own.
    public InWorld(string save = null)
    {
        // This is redirected before the mod starts, so the first test's Log also holds the mod's
        // startup output. Dispose puts the previous writer back.
        System.Console.SetOut(_log);
        // The mod starts only once per process. Every later InWorld reuses it, along with the
        // settings written here.
        if (_mod == null)
        {
            Directory.CreateDirectory(Path.Combine(Root, "UserData"));
            // Fresh liquid meth cooks Heavenly (BaseLiquidMethQuality 4), as job 12 asks; the mod reads it only when it starts.
            var settings = ExampleHost.Developer;
            settings.BaseLiquidMethQuality = 4;
            settings.ChemicalRefineryProcessingSeconds = 20; // the Heisenberg-O-Nator's passes kept short in game time
            File.WriteAllText(Path.Combine(Root, "UserData", SettingsFile.Filename), SettingsFile.Render(settings));
            _mod = ExampleWorld.StartMod(Path.Combine(Root, "UserData"));
        }
        // Only a save folder made here is deleted on Dispose. A folder passed in survives, so a
        // later InWorld can load it again.
        _ownSave = save == null;
        Save = save ?? Directory.CreateTempSubdirectory("son-save-").FullName;
        World = ExampleWorld.Load(_mod, Save);
    }

    public ExampleWorld World { get; }

    public string Save { get; }

    public string Log => _log.ToString();

    // A console line, as the game's console takes it, then a second of frames.
    public void Command(string line)
    {
        GameConsole.SubmitCommand(line);
        World.RunFrames(60);
    }

    public void Dispose()
    {
        // The world is left while the console still writes to _log, so output from leaving lands
        // in Log too.
        World.Leave();
        System.Console.SetOut(_console);
        if (_ownSave) Directory.Delete(Save, true);
    }
}
