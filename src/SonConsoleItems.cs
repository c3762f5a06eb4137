/*
 * Supports the console's "give" and "help son" commands for the mod's items. Catalog lists the
 * registered, non-retired, storable items with the strainonator. prefix, with aliases, without
 * duplicate IDs and sorted by name then ID. MaterialsText turns four item groups into give lines
 * and lists each item only once overall. PrepareGive passes base-game requests through, resolves
 * mod items, and rewrites the arguments in place. It returns false after logging an error. Help
 * logs the command help and, while a save is active, queues two phone texts through
 * SonConsoleContact.Send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime;
using S1API.Console;
using S1API.Internal.Utils;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;

namespace BrateVo;

internal static class SonConsoleItems {
    /// <summary>
    /// Gives extra accepted names for an item ID and returns an empty array when it has none.
    /// </summary>
    private static string[] Aliases(string id) {
        // Only the prepared ID of the ingredient-free coca basic whose base ID is cocaseed gets
        // this alias.
        if (GeneticsItems.Basics.Any(b => b.Kind == StrainKind.Coca && b.BaseId == "cocaseed" && b.Ingredients.Length == 0 && id == ReGeneItems.PreparedId(b))) return new[] { "preparedcocaseed" };
        // For ingredient-free meth basics, the input ID maps to Basepseudo and the vial ID to
        // BasePseudoVial, and the first matching basic wins.
        foreach (var b in GeneticsItems.Basics.Where(b => b.Kind == StrainKind.Meth && b.Ingredients.Length == 0))
            if (id == b.InputId) return new[] { "Basepseudo" }; else if (id == PseudoVialItems.VialId(b)) return new[] { "BasePseudoVial" };
        return id switch {
            "strainonator.filter" => new[] { "Heisenberg-O-Nator", "Heisenberg" },
            "strainonator.sporechamber" => new[] { "Spore-O-Nator" },
            "strainonator.regeneonator" => new[] { "MarryJane-O-Nator" },
            "strainonator.cokeonator" => new[] { "Coke-O-Nator", "CokeONator" },
            "strainonator.methmixer" => new[] { "Crank-O-Nator" },
            "strainonator.emptyseedvial" => new[] { "EmptyVial", "empty vial", "empty custom vial" },
            _ => Array.Empty<string>() };
    }

    internal static SonConsoleItem[] Catalog() => GeneticsItems.All().Where(i => i != null
        && i.ID.StartsWith("strainonator.", StringComparison.Ordinal)
        && !SonConsoleRules.Retired(i.ID) && i.TryCast<StorableItemDefinition>() != null)
        .Select(i => new SonConsoleItem(i.ID, StationNames.ForItem(i.ID, i.Name), Aliases(i.ID))).DistinctBy(i => i.Id)
        .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Id, StringComparer.Ordinal).ToArray();

    internal static string MaterialsText() {
        // Throws until meth, weed and coca basics all exist; when run lazily from the Console
        // queue, the contact's catch retries it later.
        if (!GeneticsItems.Basics.Any(b => b.Kind == StrainKind.Meth) || !GeneticsItems.Basics.Any(b => b.Kind == StrainKind.Weed)
                || !GeneticsItems.Basics.Any(b => b.Kind == StrainKind.Coca))
            throw new InvalidOperationException(ModText.T("Custom-strain base materials are still loading."));
        // One set is shared by every Render call, so an ID listed in an earlier group is skipped
        // in later ones and the call order decides each ID's group.
        var listed = new HashSet<string>(StringComparer.Ordinal);
        var catalog = Catalog().ToDictionary(i => i.Id, StringComparer.Ordinal);
        // Catalog items use the catalog's help line, and any other ID gets a plain "give" line
        // built from its registered name.
        string Render(IEnumerable<string> ids) => string.Join("\n", ids.Where(id => !SonConsoleRules.Retired(id) && listed.Add(id))
            .Select(GeneticsItems.Get).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.ID, StringComparer.Ordinal)
            .Select(i => catalog.TryGetValue(i.ID, out var item) ? SonConsoleRules.GiveHelp(item) : "give " + i.ID + ModText.T(" - Adds ") + i.Name + ModText.T(" to your inventory.")).ToArray());
        string equipment = Render(SonOnatorDeliveryCommand.Stations);
        string dedicated = Render(new[] { "strainonator.maryjane", "strainonator.snowcap", "strainonator.emptyseedvial", "strainonator.glucos", "strainonator.refiningagent", "strainonator.emptybeaker" });
        // Inputs combine every basic's input ID, prepared IDs for weed and coca, and vial IDs for
        // meth.
        string inputs = Render(GeneticsItems.Basics.Select(b => b.InputId).Concat(GeneticsItems.Basics
            .Where(b => b.Kind is StrainKind.Weed or StrainKind.Coca).Select(ReGeneItems.PreparedId))
            .Concat(GeneticsItems.Basics.Where(b => b.Kind == StrainKind.Meth).Select(PseudoVialItems.VialId)));
        // Base IDs of all non-meth basics, plus banana and sporesyringe.
        string infinite = Render(GeneticsItems.Basics.Where(b => b.Kind != StrainKind.Meth).Select(b => b.BaseId).Concat(new[] { "banana", "sporesyringe" }));
        return ModText.T("Clicking a title will execute the command and copy it to your clipboard.") + "\n\n"
            + string.Join("\n", new[] { equipment, dedicated, inputs, infinite });
    }

    internal static bool PrepareGive(Il2CppSystem.Collections.Generic.List<string> args) {
        // An empty argument list is left to the game's own handling.
        if (args is null || args.Count == 0) return true;
        try {
            // Surrounding whitespace and quote characters are removed before matching.
            string requested = args[0].Trim().Trim('"', '\'');
            if (SonConsoleRules.Retired(requested)) throw new InvalidOperationException(ModText.T("That obsolete item is retained only for old saves and is no longer granted. Use help son for current items."));
            // Names without the prefix that the registry knows as given or lowercased pass through
            // unchanged.
            if (!requested.StartsWith("strainonator.", StringComparison.OrdinalIgnoreCase)
                && (global::Il2CppScheduleOne.Registry.ItemExists(requested)
                    || global::Il2CppScheduleOne.Registry.ItemExists(requested.ToLowerInvariant())))
                return true;
            // Without an active save, only prefixed names are rejected; other names go to the
            // game.
            if (!SonProgression.Active) {
                if (requested.StartsWith("strainonator.", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(ModText.T("Load a single-player save before granting mod items."));
                return true;
            }
            SonGiveSelection selection = SonConsoleRules.ResolveGive(args.ToArray(), Catalog());
            // An unresolved name is an error only when it carries the mod prefix.
            if (selection is null) {
                if (requested.StartsWith("strainonator.", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(ModText.T("Mod item not loaded. Use help son for this save's available item names."));
                return true;
            }
            // This check applies only to names that resolved to a mod item.
            if (!ModConfig.Settings.EnableDeveloperConsole)
                throw new InvalidOperationException(ModText.T("EnableDeveloperConsole is false. Enable it in UserData/Strain-o-nator.cfg and restart."));
            InventoryExchange.RequireReady();
            // The arguments become the resolved ID and the quantity in invariant format, for
            // example a quantity of 5 becomes "5".
            args.Clear(); args.Add(selection.Id); args.Add(selection.Quantity.ToString(CultureInfo.InvariantCulture));
            return true;
        } catch (Exception exception) { Il2CppScheduleOne.Console.LogCommandError(exception.Message); return false; }
    }

    internal static void Help(int mode) {
        try {
            // Only mode 1 is accepted.
            if (mode != 1) throw new InvalidOperationException(ModText.T("Usage: help son"));
            string help = SonConsoleRules.HelpText();
            if (SonProgression.Active)
                SonConsoleContact.Send(() => SonConsoleRules.HelpText(), MaterialsText);
            Il2CppScheduleOne.Console.Log(help + (SonProgression.Active
                ? ModText.T("\n\nTwo texts sent or queued from Console: commands and custom-strain equipment/materials.")
                : ModText.T("\n\nLoad a save to receive the command and materials lists on your phone from Console.")));
        } catch (Exception exception) { Il2CppScheduleOne.Console.LogCommandError(exception.Message); }
    }
}
