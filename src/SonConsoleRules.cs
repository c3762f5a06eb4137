/*
 * Builds help text for the mod's console commands, colors the command names for a phone display
 * and maps that colored text back to clickable ranges in the plain text. PhoneText inserts color
 * tags, PlainPhoneText strips them again, and PhoneLinks uses both to turn tagged positions into
 * plain-text offsets. ResolveGive parses "give" arguments against an item catalog with retired
 * items removed, matching first by id and then by a letters-and-digits key of aliases and names.
 * HelpMode and InstantDeliveryMode sort argument lists into numeric modes for their callers.
 */
using System.Globalization;

namespace BrateVo;

public sealed record SonConsoleItem(string Id, string Name, IReadOnlyList<string> Aliases);
public sealed record SonGiveSelection(string Id, int Quantity);
public sealed record SonConsoleLink(int Start, int Length, string Command, bool Copy);

public static class SonConsoleRules
{
	/// <summary>
	/// Only whole-word occurrences are colored and linked, so a hit inside a longer word stays
	/// plain.
	/// </summary>
	private const string BypassCommand = "bypasssonrequirements"; // @nofmt
	private const string CommandColor = "<color=#176B53>";
	public const string ClickNote = "Clicking a title will execute the command and copy it to your clipboard."; // @nofmt

	public static string[] Commands =>
	[
		ModText.T("help son - Shows SON commands and sends help texts."),
		ModText.T("bypasssonrequirements - Enables SON access immediately and saves the setting; optional true/false. Works with developer commands disabled."),
		ModText.T("start son - Completes missions up to Warehouse unlock."),
		ModText.T("son missioncomplete - Completes all SON missions."),
		ModText.T("set sondeliveriesinstant true - Makes SON deliveries and pickups instant for this save."),
		ModText.T("set sondeliveriesinstant false - Restores normal SON delivery times for this save."),
		ModText.T("give onators barn - Instantly delivers free supplies; replace barn with your property."),
		ModText.T("give Basepseudo - Adds one Base Pseudo pill pack; add a quantity for more."),
		ModText.T("max dealerfriends - Maxes dealer friendships; unlocks and maxes their prerequisite customers."),
		ModText.T("max supplierfriends - Unlocks suppliers and their customer contacts; maxes their friendships."),
		ModText.T("unlock all s&d - Unlocks all suppliers and dealers."),
	];

	public static string HelpText() => ModText.T(ClickNote) + "\n\n" + string.Join("\n", Commands); // @nofmt

	public static string PhoneText(string text)
	{
		return string.Join("\n", text.Split('\n').Select(line =>
		{
			var end = line.IndexOf(" - ", StringComparison.Ordinal);
			// A line with " - " after at least one character is a help entry, and everything
			// before the separator is colored as its command.
			if (end > 0) return CommandColor + line[..end] + "</color>" + line[end..];
			for (var i = 0; (i = line.IndexOf(BypassCommand, i, StringComparison.Ordinal)) >= 0; i += BypassCommand.Length)
			{
				if (!WholeWord(line, i, BypassCommand.Length)) continue;
				line = line.Insert(i + BypassCommand.Length, "</color>").Insert(i, CommandColor);
				// After both inserts, i points at the opening tag; this skip plus the loop's own
				// step moves i just past the closing tag, so inserted text is never searched
				// again.
				i += CommandColor.Length + "</color>".Length;
			}
			return line;
		}));
	}

	private static bool WholeWord(string text, int start, int length) => (start == 0 || !WordCharacter(text[start - 1])) && (start + length == text.Length || !WordCharacter(text[start + length]));
	/// <summary>
	/// Hyphens and underscores count as word characters, so "x-bypasssonrequirements" is not a
	/// whole-word hit.
	/// </summary>
	private static bool WordCharacter(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-';

	public static string PlainPhoneText(string text) => text.Replace(CommandColor, "").Replace("</color>", ""); // @nofmt

	/// <summary>Returns clickable command ranges in the plain phone text.</summary>
	public static SonConsoleLink[] PhoneLinks(string text)
	{
		if (!text.Contains(CommandColor, StringComparison.Ordinal)) return Array.Empty<SonConsoleLink>();
		var plain = PlainPhoneText(text);
		// Any other markup left after stripping would make plain offsets disagree with the
		// displayed text, so no links are returned.
		if (plain.Contains('<') || plain.Contains('>')) return Array.Empty<SonConsoleLink>();
		var links = new List<SonConsoleLink>();
		var rawLink = CommandColor + BypassCommand + "</color>";
		for (var i = 0; (i = text.IndexOf(rawLink, i, StringComparison.Ordinal)) >= 0; i += rawLink.Length)
		{
			// Stripping the tags from the prefix converts the raw index into an index in the plain
			// text.
			var start = PlainPhoneText(text[..i]).Length;
			if (WholeWord(plain, start, BypassCommand.Length)) links.Add(new(start, BypassCommand.Length, BypassCommand, false)); // @nofmt
		}
		var offset = 0;
		foreach (var line in plain.Split('\n'))
		{
			var end = line.IndexOf(" - ", StringComparison.Ordinal);
			if (end > 0)
			{
				var command = line[..end];
				var parts = command.Split(' ');
				// A "give <item>" line, optionally ending in the "[QUANTITY]" placeholder, is a
				// clickable example unless it names onators, a retired id or a legacy male seed
				// name, or has characters other than letters, digits, hyphens and dots.
				var example = parts[0] == "give" && (parts.Length == 2 || (parts.Length == 3 && parts[2] == "[QUANTITY]")) && parts[1].Length > 0 && !parts[1].Equals("onators", StringComparison.OrdinalIgnoreCase) && !Retired(parts[1]) && !LegacyMaleSeedName(parts[1]) && parts[1].All(static c => char.IsLetterOrDigit(c) || c is '-' or '.');
				// Other lines link only when they begin a known help entry, and a range already
				// linked at the same start and length is not added twice.
				if ((example || Commands.Any(entry => entry.StartsWith(command + " - ", StringComparison.Ordinal))) && !links.Any(link => link.Start == offset && link.Length == command.Length)) // @nofmt
				{
					// Example links run with quantity 1, so "give Basepseudo [QUANTITY]" becomes
					// "give Basepseudo 1".
					links.Add(new(offset, command.Length, example ? "give " + parts[1] + " 1" : command, false)); // @nofmt
				}
			}
			// The extra 1 covers the newline removed by Split, keeping offset aligned with plain.
			offset += line.Length + 1;
		}
		return links.ToArray();
	}

	/// <summary>
	/// Only letters, digits and hyphens are kept, so an item with no aliases named "Base Pseudo"
	/// yields "give BasePseudo".
	/// </summary>
	public static string GiveExample(SonConsoleItem item) => "give " + new string((item.Aliases.FirstOrDefault() ?? item.Name).Where(static c => char.IsLetterOrDigit(c) || c == '-').ToArray()); // @nofmt
	public static string GiveHelp(SonConsoleItem item) => GiveExample(item) + ModText.T(" - Adds ") + item.Name + ModText.T(" to your inventory."); // @nofmt

	/// <summary>
	/// Besides the two listed ids, a "strainonator.*.male" id is retired unless GeneticsItems lists
	/// it as a meth input; an id missing from Inputs counts as retired.
	/// </summary>
	public static bool Retired(string id) => id.Equals("strainonator.emptysyringe", StringComparison.OrdinalIgnoreCase) || id.Equals("strainonator.emptypseudopackage", StringComparison.OrdinalIgnoreCase) || (id.StartsWith("strainonator.", StringComparison.OrdinalIgnoreCase) && id.EndsWith(".male", StringComparison.OrdinalIgnoreCase) && GeneticsItems.Inputs.GetValueOrDefault(id)?.Kind != StrainKind.Meth); // @nofmt
	/// <summary>
	/// "OG Kush!" becomes "ogkush", so spacing, punctuation and case don't affect matching.
	/// </summary>
	private static string Key(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

	private static bool LegacyMaleSeedName(string value)
	{
		var key = Key(value);
		return key is "maleogkushseed" or "malesourdieselseed" or "malegreencrackseed" or "malegranddaddypurpleseed" or "malecocaseed";
	}

	private static SonConsoleItem? Match(string query, SonConsoleItem[] items)

	{
		query = query.Trim().Trim('"', '\'');
		// After whitespace and quotes are trimmed, an id match that ignores case wins over
		// everything else.
		var exact = items.FirstOrDefault(i => i.Id.Equals(query, StringComparison.OrdinalIgnoreCase));
		if (exact != null) return exact;
		var key = Key(query);
		if (key.Length == 0) return null;
		var aliasMatches = items.Where(i => i.Aliases.Any(a => Key(a) == key)).ToArray();
		// A single alias match wins even if other items have that key as their name.
		if (aliasMatches.Length == 1) return aliasMatches[0];
		var matches = items.Where(i => Key(i.Name) == key || i.Aliases.Any(a => Key(a) == key)).ToArray();
		if (matches.Length > 1)
			throw new InvalidOperationException(ModText.T("More than one mod item has that name. Use a unique item name."));
		return matches.SingleOrDefault();
	}

	/// <summary>Resolves give input against the given item catalog.</summary>
	public static SonGiveSelection? ResolveGive(IReadOnlyList<string> args, IEnumerable<SonConsoleItem> catalog)
	{
		if (args.Count == 0) return null;
		// Retired items can't be given, and for duplicate ids only the first catalog entry is
		// kept.
		var items = catalog.Where(i => !Retired(i.Id)).DistinctBy(i => i.Id).ToArray();
		// All but the last argument are tried as the name first, so ["base","pseudo","3"] matches
		// "base pseudo" with quantity 3; otherwise the whole input is matched with quantity 1.
		if (args.Count > 1 && Match(string.Join(" ", args.Take(args.Count - 1)), items) is { } named)
		{
			// NumberStyles.None rejects signs and spaces, and overflow fails TryParse; these and 0
			// raise the usage error, even when the last word was meant as part of the name.
			if (!int.TryParse(args[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var quantity) || quantity < 1)
				throw new InvalidOperationException(ModText.T("Usage: give <mod item> <positive whole-number quantity>."));
			return new(named.Id, quantity);
		}
		return Match(string.Join(" ", args), items) is { } single ? new(single.Id, 1) : null;
	}

	/// <returns>0: not help; -1: invalid help arguments; 1: full help.</returns>
	public static int HelpMode(IReadOnlyList<string> args)
	{
		if (args.Count < 2 || !args[0].Equals("help", StringComparison.OrdinalIgnoreCase) || !args[1].Equals("son", StringComparison.OrdinalIgnoreCase)) return 0;
		return args.Count == 2 ? 1 : -1;
	}
	public static int InstantDeliveryMode(IReadOnlyList<string> args)
	{
		// "set" is optional, so ["set","sondeliveriesinstant","true"] and
		// ["sondeliveriesinstant","true"] both return 1.
		var offset = args.Count > 0 && args[0].Equals("set", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
		if (args.Count <= offset || !args[offset].Equals("sondeliveriesinstant", StringComparison.OrdinalIgnoreCase)) return 0;
		// A missing or extra value gives -1; 2 means false.
		if (args.Count != offset + 2) return -1;
		return args[offset + 1].Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : args[offset + 1].Equals("false", StringComparison.OrdinalIgnoreCase) ? 2 : -1;
	}
}
