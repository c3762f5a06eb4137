/*
 * Takes zero or one true/false argument. It writes the bypass value into the cached cfg text,
 * saves the file, and only then updates the cached text and the live setting.
 */
using S1API.Console;

namespace BrateVo;

/// <summary>Console command that sets BypassSONRequirements and saves it to the CFG; works without developer commands.</summary>
public sealed class SonBypassRequirementsCommand : BaseConsoleCommand
{
	public override string CommandWord => "bypasssonrequirements";
	public override string CommandDescription => ModText.T("bypasssonrequirements - Enables SON access immediately and saves the setting; optional true/false. Works with developer commands disabled.");
	public override string ExampleUsage => "bypasssonrequirements true";

	public override void ExecuteCommand(List<string> args)
	{
		try
		{
			// Two or more arguments, or one that bool.TryParse rejects, raise the usage error.
			// With no argument the value is true.
			if (args.Count > 1 || args.Count == 1 && !bool.TryParse(args[0], out _))
				throw new InvalidOperationException(ModText.T("Usage: bypasssonrequirements [true|false]"));
			bool enabled = args.Count == 0 || bool.Parse(args[0]);
			string text = SettingsFile.WithBypassSONRequirements(ModConfig.Text, enabled);
			// The file is written before the cache and the setting change, so a failed write
			// leaves both as they were.
			SettingsFile.WriteAtomic(ModConfig.Path, text);
			ModConfig.Text = text;
			ModConfig.Settings.BypassSONRequirements = enabled;
			Il2CppScheduleOne.Console.Log((Il2CppSystem.Object)(Il2CppSystem.String)(enabled
				? ModText.T("SON requirements bypass enabled and saved. SON access is available now.")
				: ModText.T("SON requirements bypass disabled and saved. Earned SON access is preserved.")), (UnityEngine.Object)null);
		}
		catch (Exception error)
		{
			// Every failure, the usage error included, reaches the console only as its message.
			Il2CppScheduleOne.Console.LogCommandError(error.Message);
		}
	}
}
