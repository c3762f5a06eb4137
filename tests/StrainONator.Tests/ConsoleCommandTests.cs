/*
 * Checks the console rules in SonConsoleRules directly, without starting a world. Help and
 * instant-delivery commands map to integer modes. Give arguments resolve against a small catalog
 * of SonConsoleItem records to an ID and a quantity. Help or message text converted to phone text
 * must strip back to the same plain text while exposing clickable links whose offsets and commands
 * point at runnable console lines.
 */
using System.Linq;
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 4: console command parsing and the clickable command links in SON's phone texts.
[Collection("ModConfig")]
public class ConsoleCommandTests
{
    /// <summary>
    /// Each catalog entry holds an ID, a display name and aliases, and the give tests below match
    /// typed words against all three.
    /// </summary>
    private static readonly SonConsoleItem Refinery = new("strainonator.filter", "Heisenberg-O-Nator", new[] { "Heisenberg-O-Nator", "Heisenberg" });
    private static readonly SonConsoleItem Vial = new("strainonator.emptyseedvial", "Empty Custom Vial", new[] { "EmptyVial", "empty vial" });
    private static readonly SonConsoleItem[] Catalog = { Refinery, Vial };

    [Fact]
    public void HelpAndInstantDeliveryCommandsAreRecognisedAndMisuseReported()
    {
        // HelpMode gives 1 for help son in any letter case, -1 when extra words follow, and 0 for
        // a bare help.
        Assert.Equal(1, SonConsoleRules.HelpMode(new[] { "HELP", "son" }));
        Assert.Equal(-1, SonConsoleRules.HelpMode(new[] { "help", "son", "now" }));
        Assert.Equal(0, SonConsoleRules.HelpMode(new[] { "help" }));

        // The leading set is optional: the mode is 1 for true and 2 for false in any case, -1 for
        // a missing or non-boolean value, and 0 for any other setting name.
        Assert.Equal(1, SonConsoleRules.InstantDeliveryMode(new[] { "set", "sondeliveriesinstant", "true" }));
        Assert.Equal(2, SonConsoleRules.InstantDeliveryMode(new[] { "sondeliveriesinstant", "FALSE" }));
        Assert.Equal(-1, SonConsoleRules.InstantDeliveryMode(new[] { "set", "sondeliveriesinstant", "yes" }));
        Assert.Equal(-1, SonConsoleRules.InstantDeliveryMode(new[] { "set", "sondeliveriesinstant" }));
        Assert.Equal(0, SonConsoleRules.InstantDeliveryMode(new[] { "set", "otherthing", "true" }));
    }

    [Fact]
    public void GiveResolvesIdsAliasesAndMultiWordNamesWithAQuantity()
    {
        // Matching ignores case, and a trailing number becomes the quantity, defaulting to 1. The
        // remaining words are joined with spaces, so empty vial reaches the alias and Empty Custom
        // Vial 3 reaches the name. An unknown item gives null rather than an exception.
        Assert.Equal(new SonGiveSelection("strainonator.filter", 1), SonConsoleRules.ResolveGive(new[] { "STRAINONATOR.FILTER" }, Catalog));
        Assert.Equal(new SonGiveSelection("strainonator.filter", 12), SonConsoleRules.ResolveGive(new[] { "heisenberg-o-nator", "12" }, Catalog));
        Assert.Equal(new SonGiveSelection("strainonator.emptyseedvial", 1), SonConsoleRules.ResolveGive(new[] { "empty", "vial" }, Catalog));
        Assert.Equal(new SonGiveSelection("strainonator.emptyseedvial", 3), SonConsoleRules.ResolveGive(new[] { "Empty", "Custom", "Vial", "3" }, Catalog));
        Assert.Null(SonConsoleRules.ResolveGive(new[] { "cash", "5" }, Catalog));
    }

    [Fact]
    public void GiveRefusesQuantitiesThatAreNotPositiveWholeNumbers()
    {
        // Zero and negative counts throw InvalidOperationException instead of resolving or
        // returning null.
        Assert.Throws<InvalidOperationException>(() => SonConsoleRules.ResolveGive(new[] { "Heisenberg", "0" }, Catalog));
        Assert.Throws<InvalidOperationException>(() => SonConsoleRules.ResolveGive(new[] { "Heisenberg", "-2" }, Catalog));
    }

    [Fact]
    public void AnAliasBeatsAnotherItemsNameButTwoSameNamedItemsAreAmbiguous()
    {
        var named = new SonConsoleItem("strainonator.other", "Heisenberg", new string[0]);
        // Heisenberg is one item's exact name but also the refinery's alias, and the alias wins
        // even though the named item comes first in the catalog.
        Assert.Equal("strainonator.filter", SonConsoleRules.ResolveGive(new[] { "Heisenberg" }, new[] { named, Refinery })!.Id);

        var twin = new SonConsoleItem("strainonator.twin", "Empty Custom Vial", new string[0]);
        // With the vial's aliases removed, two items share the name Empty Custom Vial, so the
        // lookup throws rather than picking one.
        Assert.Throws<InvalidOperationException>(() => SonConsoleRules.ResolveGive(new[] { "empty custom vial" }, new[] { Vial with { Aliases = new string[0] }, twin }));
    }

    [Fact]
    public void RetiredItemsAreNeverGiven()
    {
        var syringe = new SonConsoleItem("strainonator.emptysyringe", "Empty Syringe", new string[0]);
        // This ID resolves to null even when the catalog holds an item with exactly that ID.
        Assert.Null(SonConsoleRules.ResolveGive(new[] { "strainonator.emptysyringe" }, new[] { syringe }));
    }

    [Fact]
    public void EveryHelpLineBecomesALinkThatRunsItsCommand()
    {
        string phone = SonConsoleRules.PhoneText(SonConsoleRules.HelpText());
        string plain = SonConsoleRules.PlainPhoneText(phone);
        SonConsoleLink[] links = SonConsoleRules.PhoneLinks(phone);

        // PhoneText followed by PlainPhoneText must give back the help text unchanged, and there
        // must be exactly one link per entry in Commands.
        Assert.Equal(SonConsoleRules.HelpText(), plain);
        Assert.Equal(SonConsoleRules.Commands.Length, links.Length);
        foreach (SonConsoleLink link in links)
            Assert.StartsWith(plain.Substring(link.Start, link.Length) + " - ", plain.Substring(link.Start));
        Assert.Contains(links, l => l.Command == "give Basepseudo 1");
        Assert.Contains(links, l => l.Command == "set sondeliveriesinstant true");
    }

    [Fact]
    public void MessageLinksCoverTheWholeBypassWordAndRunnableGiveLines()
    {
        // Only the lowercase bypasssonrequirements standing alone becomes a link; the capitalised
        // form and the form joined to a leading x must not.
        string text = "Type bypasssonrequirements in the console, or set BypassSONRequirements or xbypasssonrequirements.";
        string phone = SonConsoleRules.PhoneText(text);
        SonConsoleLink link = Assert.Single(SonConsoleRules.PhoneLinks(phone));

        Assert.Equal(new SonConsoleLink(text.IndexOf("bypass", System.StringComparison.Ordinal), "bypasssonrequirements".Length, "bypasssonrequirements", false), link);
        // Text that has not been passed through PhoneText carries no links.
        Assert.Empty(SonConsoleRules.PhoneLinks(text));
        SonConsoleLink materials = Assert.Single(SonConsoleRules.PhoneLinks(SonConsoleRules.PhoneText(SonConsoleRules.GiveHelp(Refinery))));
        // The refinery's give-help text yields one link, and the words of its command after the
        // first resolve back to the refinery with quantity 1.
        Assert.Equal(new SonGiveSelection("strainonator.filter", 1), SonConsoleRules.ResolveGive(materials.Command.Split(' ').Skip(1).ToArray(), Catalog));
    }
}
