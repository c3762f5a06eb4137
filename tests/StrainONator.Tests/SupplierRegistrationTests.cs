using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 16: which supplier registers which family, the $500 drop-box fee, and submitted samples leaving with the van.
public class SupplierRegistrationTests
{
    [Fact]
    public void SalvadorTakesCocaPhilTakesSporesOthersTheirOnlyFamily()
    {
        var weed = new[] { StrainKind.Weed, StrainKind.Weed };
        Assert.Equal(StrainKind.Coca, SupplierDropRules.Family(true, false, weed));
        Assert.Equal(StrainKind.Spores, SupplierDropRules.Family(false, true, weed));
        Assert.Equal(StrainKind.Weed, SupplierDropRules.Family(false, false, weed));
        Assert.Null(SupplierDropRules.Family(false, false, new[] { StrainKind.Weed, StrainKind.Meth }));
    }

    [Fact]
    public void TheFeeIsTakenFromTheBoxStacksInOrderAndNeedsFullCash()
    {
        Assert.Equal(new[] { 0f, 50f, 20f }, SupplierDropRules.DeductCash(new[] { 300f, 250f, 20f }));
        Assert.Equal(new[] { 99.5f }, SupplierDropRules.DeductCash(new[] { 599.5f }));
        Assert.Throws<InvalidOperationException>(() => SupplierDropRules.DeductCash(new[] { 300f, 199.99f }));
        Assert.Throws<InvalidOperationException>(() => SupplierDropRules.DeductCash(new[] { 900f, -1f }));
        Assert.Throws<InvalidOperationException>(() => SupplierDropRules.DeductCash(new[] { float.PositiveInfinity }));
    }

    [Fact]
    public void CollectedSamplesDepartWithTheVanOnlyAfterItsWindowAndWhenItIsGone()
    {
        var receipt = new SonJournalEntry
        {
            Id = Guid.NewGuid(), Kind = SonJournalKind.Sample, GameMinute = 1400, Quantity = 1, ItemId = "kush.prototypevial",
            After = new[] { new SonSlotSnapshot("van:barn", 0, "ItemData", "{}") },
        };
        var pickup = new SonPickup(Guid.NewGuid(), "barn", new SonVisit(1320, 1560, 1680), SonPickupStatus.Complete,
            new[] { new SonPickupLine("kush", "kush.prototypevial", "Kush", 0, true, receipt.Id) });
        var save = new SonSave { Pickups = { pickup }, Journal = { receipt with { WorkId = pickup.Id } } };

        Assert.Equal(receipt.Id, Assert.Single(SonSubmittedSampleRules.Retained(save, "barn", 1500)).ReceiptId);
        SonSubmittedSampleRules.DepartExpired(save, 1679, new string[0]);
        SonSubmittedSampleRules.DepartExpired(save, 1680, new[] { "barn" });
        Assert.Same(pickup, save.Pickups[0]);

        SonSubmittedSampleRules.DepartExpired(save, 1680, new[] { "farm" });
        Assert.True(save.Pickups[0].Samples[0].Departed);
        Assert.Equal(1, save.Pickups[0].Revision);
        Assert.Empty(SonSubmittedSampleRules.Retained(save, "barn", 1700));
    }
}
