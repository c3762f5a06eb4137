using S1API.Console;

namespace BrateVo;

// SON's mission commands (start son, son missioncomplete) join the console once the first SON quest exists,
// that is once a save's quest system is up; the registration happens once per game session.
internal static class SonQuestCommands
{
    static bool _installed;

    /// <summary>
    /// _installed is set only after both registrations succeed, so an exception leaves it false and
    /// the next call tries again.
    /// </summary>
    internal static void TryInstall()
    {
        if (_installed) return;
        try
        {
            ConsoleHelper.RegisterCommand(new SonDeveloperCommand());
            ConsoleHelper.RegisterCommand(new SonMissionCompleteCommand());
            _installed = true;
        }
        catch (System.Exception ex) { SonProgressionHooks.Report("SON quest commands", ex); }
    }
}
