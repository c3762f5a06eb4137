using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 9: the Crank-O-Nator's mixed pseudo flasks: prototypes before SON registration, cookable flasks after.
public class CrankONatorTests
{
    private static readonly StrainRecord BasePseudo = new() { Kind = StrainKind.Meth, BaseId = "pseudo", Name = "Pseudo" };
    private static readonly StrainRecord Mixed = BasePseudo with { Ingredients = new[] { "banana" }, Name = "Blue" };

    [Fact]
    public void BothFlasksOfAMixedStrainGoBackIntoTheMixer()
    {
        var strains = new[] { BasePseudo, Mixed, Mixed with { Kind = StrainKind.Weed, BaseId = "ogkushseed" } };
        Assert.True(MethMixerItemRules.TryInput(strains, MethMixerItemRules.PrototypeId(Mixed), out var fromPrototype));
        Assert.Same(Mixed, fromPrototype);
        Assert.True(MethMixerItemRules.TryInput(strains, MethMixerItemRules.RegisteredId(Mixed), out _));
        Assert.False(MethMixerItemRules.TryInput(strains, MethMixerItemRules.PrototypeId(BasePseudo), out _));
        Assert.False(MethMixerItemRules.TryInput(strains, MethMixerItemRules.PrototypeId(strains[2]), out _));
    }

    [Fact]
    public void OnlyTheRegisteredFlaskOfARegisteredStrainCooks()
    {
        Assert.True(MethMixerItemRules.CanCook(MethMixerItemRules.RegisteredId(Mixed), Mixed, registered: true));
        Assert.False(MethMixerItemRules.CanCook(MethMixerItemRules.RegisteredId(Mixed), Mixed, registered: false));
        Assert.False(MethMixerItemRules.CanCook(MethMixerItemRules.PrototypeId(Mixed), Mixed, registered: true));
        Assert.False(MethMixerItemRules.CanCook(MethMixerItemRules.RegisteredId(BasePseudo), BasePseudo, registered: true));
    }

    [Fact]
    public void PrototypesAreRecognisedWithOrWithoutTheirStrain()
    {
        Assert.True(MethMixerItemRules.IsPrototype(MethMixerItemRules.PrototypeId(Mixed)));
        Assert.False(MethMixerItemRules.IsPrototype(MethMixerItemRules.RegisteredId(Mixed)));
        Assert.False(MethMixerItemRules.IsPrototype(MethMixerItemRules.PrototypeId(Mixed), BasePseudo));
    }
}
