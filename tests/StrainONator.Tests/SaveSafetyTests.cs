/*
 * Exercises SaveUpdateBackup and SonShippingStateRules against a throwaway save tree. Each test
 * instance makes its own temporary root holding a save folder with a game file and a modded file,
 * and deletes the whole root on dispose. The backup facts call Ensure with a build Guid. They
 * check that it copies the save under files, marks the copies read-only and reuses the backup for
 * the same build. They also check that it refuses tampered copies and a save that changes
 * mid-capture, and returns null for a missing save. The journal fact builds one scheduled pickup
 * with a committed fee entry and checks validation of receipts and checkpoints.
 */
using System.IO;
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 18: a verified backup of the save before an update, and the SON transaction journal that must reconcile.
public class SaveSafetyTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per fact, so every fact gets a fresh root and no fact sees
    /// another's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("son-backup-").FullName;
    private string SaveDir => Path.Combine(_root, "saves", "SaveGame_1");
    private string Backups => Path.Combine(_root, "backups");

    public SaveSafetyTests()
    {
        // Creating Modded also creates SaveDir and its parent folders.
        Directory.CreateDirectory(Path.Combine(SaveDir, "Modded"));
        File.WriteAllText(Path.Combine(SaveDir, "Game.json"), "v1");
        File.WriteAllText(Path.Combine(SaveDir, "Modded", "Strain-o-nator.json"), "{}");
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void OneReadOnlyBackupIsKeptPerBuildAndANewBuildBacksUpAgain()
    {
        Guid build = Guid.NewGuid();
        // Ensure returns null only for a missing save, as the last backup fact shows, so the
        // result is taken as non-null here.
        string backup = SaveUpdateBackup.Ensure(SaveDir, Backups, build)!;
        string copy = Path.Combine(backup, "files", "Game.json");
        Assert.Equal("v1", File.ReadAllText(copy));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(backup, "files", "Modded", "Strain-o-nator.json")));
        Assert.True(File.GetAttributes(copy).HasFlag(FileAttributes.ReadOnly));

        File.WriteAllText(Path.Combine(SaveDir, "Game.json"), "v2");
        // The same build returns the same folder and leaves the copy at v1 even though the save
        // now says v2. A new Guid makes a second backup holding v2.
        Assert.Equal(backup, SaveUpdateBackup.Ensure(SaveDir, Backups, build));
        Assert.Equal("v1", File.ReadAllText(copy));

        string next = SaveUpdateBackup.Ensure(SaveDir, Backups, Guid.NewGuid())!;
        Assert.NotEqual(backup, next);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(next, "files", "Game.json")));
    }

    [Fact]
    public void ATamperedBackupStopsLoadingInsteadOfBeingTrusted()
    {
        Guid build = Guid.NewGuid();
        string copy = Path.Combine(SaveUpdateBackup.Ensure(SaveDir, Backups, build)!, "files", "Game.json");
        // Read-only is cleared to overwrite the copy and then restored, so only the content
        // differs; Ensure must detect that and throw.
        File.SetAttributes(copy, FileAttributes.Normal);
        File.WriteAllText(copy, "v0");
        File.SetAttributes(copy, FileAttributes.ReadOnly);

        Assert.Throws<IOException>(() => SaveUpdateBackup.Ensure(SaveDir, Backups, build));
    }

    [Fact]
    public void ASaveThatChangesDuringCaptureIsNotPublished()
    {
        Guid build = Guid.NewGuid();
        // The hook adds a file to the save during Ensure, and the call throws. The next call for
        // the same build then backs up the new file too, so the failed attempt left no backup to
        // reuse.
        var hooks = new SaveUpdateBackup.Hooks(BeforePublish: () => File.WriteAllText(Path.Combine(SaveDir, "Late.json"), "x"));
        Assert.Throws<IOException>(() => SaveUpdateBackup.Ensure(SaveDir, Backups, build, hooks: hooks));

        string backup = SaveUpdateBackup.Ensure(SaveDir, Backups, build)!;
        Assert.Equal("x", File.ReadAllText(Path.Combine(backup, "files", "Late.json")));
    }

    [Fact]
    public void BackupsInsideTheSaveOrOfMissingSavesAreRefusedOrSkipped()
    {
        // A backup folder inside the save and an empty build Guid are both refused with an
        // exception, while a missing save yields null.
        Assert.Throws<IOException>(() => SaveUpdateBackup.Ensure(SaveDir, Path.Combine(SaveDir, "Backups"), Guid.NewGuid()));
        Assert.Throws<IOException>(() => SaveUpdateBackup.Ensure(SaveDir, Backups, Guid.Empty));
        Assert.Null(SaveUpdateBackup.Ensure(Path.Combine(_root, "missing"), Backups, Guid.NewGuid()));
    }

    [Fact]
    public void TheJournalMustHoldOneCommittedMatchingReceiptPerPaymentAndMatchItsCheckpoint()
    {
        var strain = new StrainRecord { Kind = StrainKind.Weed, BaseId = "ogkushseed", Ingredients = new[] { "banana" }, Name = "Banana Kush" };
        // One pickup line priced at 1200_00 cents, which the fee's -1200_00 bank delta must match.
        var pickup = new SonPickup(Guid.NewGuid(), "barn", new SonVisit(1320, 1560, 1680), SonPickupStatus.Scheduled,
            new[] { new SonPickupLine(strain.Key, strain.Key + ".prototypevial", strain.Name, 1200_00) });
        var fee = new SonJournalEntry
        {
            Id = pickup.Id, WorkId = pickup.Id, Kind = SonJournalKind.PickupBooking, Phase = SonJournalPhase.Committed,
            BankBeforeCents = 5000_00, BankDeltaCents = -1200_00,
        };
        // Builds a save holding the one pickup plus the given entries, so each check varies only
        // the journal.
        SonSave Save(params SonJournalEntry[] journal)
        {
            var save = new SonSave { Pickups = { pickup } };
            save.Journal.AddRange(journal);
            return save;
        }

        // Only the single committed fee matching the price passes. A prepared entry, a wrong
        // amount, a second entry or an empty journal is refused.
        SonShippingStateRules.Validate(Save(fee), new[] { strain });
        Assert.Throws<InvalidDataException>(() => SonShippingStateRules.Validate(Save(fee with { Phase = SonJournalPhase.Prepared }), new[] { strain }));
        Assert.Throws<InvalidDataException>(() => SonShippingStateRules.Validate(Save(fee with { BankDeltaCents = -1000_00 }), new[] { strain }));
        Assert.Throws<InvalidDataException>(() => SonShippingStateRules.Validate(Save(fee, fee with { Id = Guid.NewGuid(), WorkId = Guid.NewGuid() }), new[] { strain }));
        Assert.Throws<InvalidDataException>(() => SonShippingStateRules.Validate(Save(), new[] { strain }));

        var journal = new[] { fee };
        // The checkpoint carries the journal's hash. It validates only for the same slot and an
        // unchanged journal, and one marked incomplete is refused.
        var checkpoint = new SonShippingCheckpoint("slot1", Guid.NewGuid(), true, SonShippingStateRules.JournalHash(journal));
        SonShippingStateRules.ValidateCheckpoint(checkpoint, "slot1", journal);
        Assert.Throws<InvalidDataException>(() => SonShippingStateRules.ValidateCheckpoint(checkpoint, "slot1", new[] { fee with { BankDeltaCents = -1 } }));
        Assert.Throws<InvalidDataException>(() => SonShippingStateRules.ValidateCheckpoint(checkpoint with { Complete = false }, "slot1", journal));
    }
}
