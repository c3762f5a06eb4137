/*
 * Defines the SON state persisted through System.Text.Json, the fixed item ids, and validation of
 * a loaded save. Validate runs several checks in order: structural nulls and size limits first,
 * then the unlock state, then tutorial and purchased ids. After that it checks each delivery
 * followed by delivery id uniqueness, then shipping state, and finally each station and mixer. Any
 * failure throws InvalidDataException or whatever the delegated rule validators throw.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace BrateVo;

public sealed class SonSave
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// A new save starts with an unlock index of -1 and every flag false.
    /// </summary>
    public SonUnlockProgress Unlock { get; set; } = new(-1, null, false, false, false);
    public bool MigrationComplete { get; set; }
    /// <summary>
    /// WhenWritingDefault drops false or zero values from the JSON; an absent property reads back
    /// as that default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool WelcomeMessageSent { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool DeliveriesInstant { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public long BankRoundingCreditCents { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public long CashRoundingCreditCents { get; set; }
    public Dictionary<string, int> Tutorials { get; set; } = new();
    public HashSet<string> PurchasedItems { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> LegacyDepositNotices { get; set; } = new(StringComparer.Ordinal);
    public List<SonDelivery> Deliveries { get; set; } = new();
    public List<SonLeftoverBoxSave> LeftoverBoxes { get; set; } = new();
    public List<SonPickup> Pickups { get; set; } = new();
    public List<SonJournalEntry> Journal { get; set; } = new();
    public Dictionary<string, ReGeneSave> ReGeneStations { get; set; } = new();
    public Dictionary<string, MethMixerSave> MethMixers { get; set; } = new();
}

public static class SonIds
{
    public const string ReGeneStation = "strainonator.regeneonator";
    public const string CokeStation = "strainonator.cokeonator";
    public const string MaryJane = "strainonator.maryjane";
    public const string Snowcap = "strainonator.snowcap";
    public const string EmptySeedVial = "strainonator.emptyseedvial";
    public const string MethMixer = "strainonator.methmixer";
    public const string Glucos = "strainonator.glucos";

    public static bool IsSeedStation(string id) => id == ReGeneStation || id == CokeStation;
    public static bool IsSeedReagent(string id) => id == MaryJane || id == Snowcap;
    /// <summary>
    /// Any id other than Snowcap, including unknown ones, yields "Mary Jane".
    /// </summary>
    public static string ReagentName(string id) => id == Snowcap ? "Snowcap" : "Mary Jane";
}

public static class SonSaveRules
{
    public static void Validate(SonSave save, IEnumerable<StrainRecord> strains)
    {
        // Only version 1 is accepted; collections must be non-null and within fixed caps, e.g. at
        // most 128 tutorial keys and 64 legacy notices.
        if (save == null || save.Version != 1 || save.Tutorials == null || save.Tutorials.Count > 128 || save.PurchasedItems == null || save.PurchasedItems.Count > 4096 ||
            save.Deliveries == null || save.Pickups == null || save.Journal == null || save.ReGeneStations == null || save.ReGeneStations.Count > 4096 ||
            save.MethMixers == null || save.MethMixers.Count > 4096 || save.LegacyDepositNotices == null || save.LegacyDepositNotices.Count > 64 ||
            save.LegacyDepositNotices.Any(id => !ValidId(id)))
            throw new InvalidDataException("Unsupported SON save.");
        SonUnlockRules.Validate(save.Unlock);
        // Tutorial counters must lie in 0..1000, and all keys and purchased ids must pass ValidId.
        if (save.Tutorials.Any(p => !ValidId(p.Key) || p.Value < 0 || p.Value > 1000) || save.PurchasedItems.Any(id => !ValidId(id)))
            throw new InvalidDataException("Invalid SON tutorial progress.");
        foreach (var delivery in save.Deliveries) SonDeliveryRules.Validate(delivery);
        // Each delivery is validated before the count cap and duplicate check. Three deliveries
        // where two share an id give 2 distinct, which is not 3, so it throws.
        if (save.Deliveries.Count > 4096 || save.Deliveries.Select(d => d.Id).Distinct().Count() != save.Deliveries.Count)
            throw new InvalidDataException("Invalid SON delivery list.");
        SonShippingStateRules.Validate(save, strains);
        foreach (var station in save.ReGeneStations)
        {
            // Station keys must parse as a GUID other than Guid.Empty before their state is
            // validated.
            if (!Guid.TryParse(station.Key, out var id) || id == Guid.Empty) throw new InvalidDataException("Invalid MarryJane-O-Nator identity.");
            ReGeneStateRules.Validate(station.Value, strains);
        }
        foreach (var mixer in save.MethMixers)
        {
            if (!Guid.TryParse(mixer.Key, out var id) || id == Guid.Empty) throw new InvalidDataException("Invalid Crank-O-Nator identity.");
            MethMixerRules.Validate(mixer.Value, strains);
        }
    }

    /// <summary>
    /// Rejects null, blank, over-256-character, or control-character ids.
    /// </summary>
    static bool ValidId(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 256 && !id.Any(char.IsControl);
}
