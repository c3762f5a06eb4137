/*
 * Keeps a save's shipping ledger consistent: each delivery and pickup must be backed by committed
 * journal receipts that record money deltas and inventory slot snapshots. Validate checks every
 * journal entry on its own, then matches each delivery and pickup to receipts of the expected
 * kind, using a consumed set so no receipt backs two things, and finally rejects any receipt left
 * unmatched. PruneCompleted drops finished work together with all of its journal entries, keeping
 * only the most recently journaled ones. JournalHash and ValidateCheckpoint tie a checkpoint to
 * one save identity and to the exact journal plus rounding credits.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Il2CppScheduleOne.Economy;

namespace BrateVo;

public static class SonShippingStateRules {
  /// <summary>
  /// Terminal work is a delivery that is complete or declined, or a pickup that is complete or
  /// cancelled and holds no retained sample receipt. Each item is ranked by the game minute of its
  /// latest journal entry, with ties broken by journal position. The newest `retain` items survive,
  /// and the rest are removed along with their receipts. For example, 130 terminal items with the
  /// default 128 removes the two oldest.
  /// </summary>
  public static void PruneCompleted(SonSave save, int retain = 128) {
    // Zero is allowed and removes every terminal item.
    if (retain < 0) throw new ArgumentOutOfRangeException(nameof(retain));
    SonLeftoverBoxRules.Prune(save);
    // Maximum minute and maximum index are taken independently per work id, so they need not come
    // from the same entry. Work with no entries ranks as (0, 0) and is pruned first.
    var last = save.Journal.Select((entry, index) => (entry, index)).GroupBy(p => p.entry.WorkId)
      .ToDictionary(g => g.Key, g => (minute: g.Max(p => p.entry.GameMinute), index: g.Max(p => p.index)));
    // The terminal set is materialized before any removal, so deleting the refund receipts that
    // make a delivery count as declined cannot change which ids are dropped.
    var terminal = save.Deliveries.Where(d => d.Status == SonDeliveryStatus.Complete || Declined(save, d.Id)).Select(d => d.Id)
      .Concat(save.Pickups.Where(p => p.Status is SonPickupStatus.Complete or SonPickupStatus.Cancelled && !SonSubmittedSampleRules.HasRetainedReceipt(save, p)).Select(p => p.Id))
      .OrderByDescending(id => last.GetValueOrDefault(id).minute).ThenByDescending(id => last.GetValueOrDefault(id).index)
      .Skip(retain).ToHashSet();
    save.Deliveries.RemoveAll(d => terminal.Contains(d.Id));
    save.Pickups.RemoveAll(p => terminal.Contains(p.Id));
    save.Journal.RemoveAll(j => terminal.Contains(j.WorkId));
  }
  /// <summary>
  /// The hex SHA-256 of the JSON-serialized journal. With both credits at zero, only the bare array
  /// is hashed; otherwise an object wrapping the array and both credits is hashed, so changing
  /// either credit changes the hash.
  /// </summary>
  public static string JournalHash(IEnumerable<SonJournalEntry> journal, long bankCredit = 0, long cashCredit = 0) =>
    Convert.ToHexString(SHA256.HashData(bankCredit == 0 && cashCredit == 0
      ? JsonSerializer.SerializeToUtf8Bytes(journal.ToArray())
      : JsonSerializer.SerializeToUtf8Bytes(new { journal = journal.ToArray(), bankCredit, cashCredit })));
  /// <summary>
  /// Callers must pass the same journal and credits that produced the stored hash, or an otherwise
  /// valid checkpoint is rejected.
  /// </summary>
  public static void ValidateCheckpoint(SonShippingCheckpoint? checkpoint, string identity, IEnumerable<SonJournalEntry> journal,
    long bankCredit = 0, long cashCredit = 0) {
    if (checkpoint is null || checkpoint.Token == Guid.Empty || checkpoint.SaveIdentity != identity || !checkpoint.Complete ||
        checkpoint.JournalHash != JournalHash(journal, bankCredit, cashCredit))
      throw new InvalidDataException("Native/SON save checkpoint is incomplete or mismatched. Restore the whole matching save and shipping sidecar backup.");
  }
  /// <summary>
  /// A delivery counts as declined once a committed DeliveryRefund receipt exists for it, whatever
  /// its Status says.
  /// </summary>
  public static bool Declined(SonSave save, Guid id) =>
    save.Journal.Any(j => j.WorkId == id && j.Kind == SonJournalKind.DeliveryRefund && j.Phase == SonJournalPhase.Committed);
  public static bool CanDecline(SonDelivery order) => order.Status is SonDeliveryStatus.Scheduled or SonDeliveryStatus.Missed;
  /// <summary>
  /// A checked sum of Remaining × UnitPriceCents, so overflow throws OverflowException. For
  /// example, lines of 3 × 250 and 1 × 1000 give 1750.
  /// </summary>
  public static long RemainingValue(SonDelivery order) => order.Cargo.Aggregate(0L, (sum, line) => checked(sum + line.Remaining * line.UnitPriceCents));
  public static long UnfulfilledFees(SonPickup pickup) => pickup.Samples.Where(s => !s.Collected).Aggregate(0L, (sum, line) => checked(sum + line.FeeCents));
  public static bool HasArrivedWork(SonSave save, string property, long now) =>
    save.Deliveries.Any(d => d.PropertyId == property && d.Status == SonDeliveryStatus.Arrived && !Declined(save, d.Id) && SonShippingRules.CanCollect(d.Visit, now)) ||
    save.Pickups.Any(p => p.PropertyId == property && p.Status == SonPickupStatus.Arrived && SonShippingRules.CanCollect(p.Visit, now));
  /// <summary>
  /// Returns a copy and leaves the input record unchanged. The revision bump is checked, and
  /// WarningSent is cleared so the new window can warn again.
  /// </summary>
  public static SonDelivery RescheduleUnavailable(SonDelivery order, long now, SonSettings settings) {
    SonDeliveryRules.Validate(order);
    if (order.Status != SonDeliveryStatus.Scheduled || now < order.Visit.DepartureMinute) throw new InvalidOperationException("Only an unavailable, expired delivery window can be rescheduled.");
    return order with { Visit = SonShippingRules.NextVisit(now, settings), Revision = checked(order.Revision + 1), WarningSent = false };
  }
  /// <summary>
  /// Unlike the delivery overload, this does not run a structural validation first.
  /// </summary>
  public static SonPickup RescheduleUnavailable(SonPickup pickup, long now, SonSettings settings) {
    if (pickup.Status != SonPickupStatus.Scheduled || now < pickup.Visit.DepartureMinute) throw new InvalidOperationException("Only an unavailable, expired pickup window can be rescheduled.");
    return pickup with { Visit = SonShippingRules.NextVisit(now, settings), Revision = checked(pickup.Revision + 1), WarningSent = false };
  }
  /// <summary>
  /// Order matters: receipts are indexed and checked first, then deliveries and pickups consume
  /// them, then the final sweep rejects leftovers. Overflow in checked sums surfaces as
  /// OverflowException rather than InvalidDataException.
  /// </summary>
  public static void Validate(SonSave save, IEnumerable<StrainRecord> strains) {
    ArgumentNullException.ThrowIfNull(save);
    if (save.BankRoundingCreditCents is < 0 or > 1_000_000_000_000 || save.CashRoundingCreditCents is < 0 or > 1_000_000_000_000)
      throw new InvalidDataException("Invalid shipping money rounding credit.");
    if (save.Deliveries == null || save.Pickups == null || save.Journal == null ||
        save.Deliveries.Count > 4096 || save.Pickups.Count > 4096 || save.Journal.Count > 100_000) throw new InvalidDataException("Invalid shipping ledger size.");
    SonLeftoverBoxRules.Validate(save);
    // ToDictionary throws if two strains share a key. `work` gathers every delivery and pickup id
    // so that duplicates across both lists are caught.
    var recipes = strains.ToDictionary(s => s.Key, StringComparer.Ordinal); var work = new HashSet<Guid>();
    var receipts = new Dictionary<Guid, SonJournalEntry>(); var consumed = new HashSet<Guid>();
    foreach (var j in save.Journal) {
      // Every entry must be committed, have non-empty and unique ids, a defined kind, non-negative
      // counters and balances, Line of at least -1, and paired Before/After arrays of at most 128
      // slots.
      if (j == null || j.Id == Guid.Empty || j.WorkId == Guid.Empty || !receipts.TryAdd(j.Id, j) ||
          !Enum.IsDefined(typeof(SonJournalKind), j.Kind) || j.Phase != SonJournalPhase.Committed || j.GameMinute < 0 || j.Revision < 0 ||
          j.Line < -1 || j.Quantity < 0 || j.BankBeforeCents < 0 || j.CashBeforeCents < 0 || j.ItemId == null || j.ItemId.Length > 256 ||
          j.Before == null || j.After == null || j.Before.Length != j.After.Length || j.Before.Length > 128)
        throw new InvalidDataException("Invalid shipping transaction receipt.");
      // The checked additions throw OverflowException on overflow. A negative result means the
      // receipt would overdraw a balance.
      if (checked(j.BankBeforeCents + j.BankDeltaCents) < 0 || checked(j.CashBeforeCents + j.CashDeltaCents) < 0)
        throw new InvalidDataException("Shipping receipt overdraws a native balance.");
      // Json and DataType must be either both null or both present.
      foreach (var slot in j.Before.Concat(j.After)) if (slot == null || string.IsNullOrWhiteSpace(slot.Owner) || slot.Owner.Length > 256 || slot.Index < 0 ||
          slot.Json == null != (slot.DataType == null) || slot.Json?.Length > 262_144 || slot.DataType?.Length > 256) throw new InvalidDataException("Invalid shipping slot snapshot.");
      // Before and After are paired by position, so each pair must describe the same owner and
      // slot index.
      for (int i = 0; i < j.Before.Length; i++) if (j.Before[i].Owner != j.After[i].Owner || j.Before[i].Index != j.After[i].Index)
        throw new InvalidDataException("Mismatched shipping slot snapshots.");
    }
    // The receipt must exist, have the expected kind and work id, and not already be consumed.
    // This makes every receipt back exactly one obligation.
    SonJournalEntry Consume(Guid id, SonJournalKind kind, Guid workId) {
      if (!receipts.TryGetValue(id, out var j) || j.Kind != kind || j.WorkId != workId || !consumed.Add(id)) throw new InvalidDataException("Shipping work has no unique matching payment/transfer receipt.");
      return j;
    }
    foreach (var order in save.Deliveries) {
      SonDeliveryRules.Validate(order); if (!work.Add(order.Id)) throw new InvalidDataException("Duplicate shipping work identity.");
      // A checkout receipt shares its id with the order it pays for.
      var pay = Consume(order.Id, SonJournalKind.Checkout, order.Id);
      var debit = SonShippingRules.CheckoutDebit(order.Payment, order.Cargo.Select(l => new SonCartLine(l.ItemId, l.Ordered, l.UnitPriceCents)));
      // The bank debit must equal CheckoutDebit over the originally ordered quantities, not the
      // remaining ones.
      if (pay.BankDeltaCents != -debit || pay.CashDeltaCents != 0) throw new InvalidDataException("Order payment does not match its manifest.");
      foreach (var transfer in order.Transfers) {
        var t = Consume(transfer.Id, SonJournalKind.Collection, order.Id);
        // A collection moves cash only. Its line, quantity, revision and item must match the
        // recorded transfer.
        if (t.Line != transfer.Line || t.Quantity != transfer.Quantity || t.Revision != transfer.Revision || t.ItemId != order.Cargo[transfer.Line].ItemId ||
            t.CashDeltaCents != -transfer.CashDebitCents || t.BankDeltaCents != 0) throw new InvalidDataException("Collection receipt does not match cargo.");
      }
      var refunds = save.Journal.Where(j => j.WorkId == order.Id && j.Kind == SonJournalKind.DeliveryRefund).ToArray();
      // At most one refund per order is allowed, and only while the order is Scheduled or Missed
      // at the same revision. It credits the remaining value for bank-at-purchase orders, and zero
      // otherwise.
      if (refunds.Length > 1 || refunds.Any(j => !CanDecline(order) || j.Revision != order.Revision ||
          j.BankDeltaCents != (order.Payment == SonPaymentMode.BankAtPurchase ? RemainingValue(order) : 0) || j.CashDeltaCents != 0))
        throw new InvalidDataException("Invalid or duplicate delivery refund.");
      foreach (var refund in refunds) Consume(refund.Id, SonJournalKind.DeliveryRefund, order.Id);
    }
    // Recipe keys with an uncollected sample in some non-cancelled pickup.
    var used = new HashSet<string>(StringComparer.Ordinal);
    foreach (var pickup in save.Pickups) {
      // The visit needs arrival ≤ warning ≤ departure with arrival strictly before departure. The
      // delay must be 0–3600 and zero once arrived. There must be 1–512 samples with distinct
      // recipe keys.
      if (pickup == null || pickup.Id == Guid.Empty || !work.Add(pickup.Id) || string.IsNullOrWhiteSpace(pickup.PropertyId) || pickup.PropertyId.Length > 256 || pickup.Revision < 0 ||
          !Enum.IsDefined(typeof(SonPickupStatus), pickup.Status) || pickup.Visit == null || pickup.Visit.ArrivalMinute < 0 || pickup.Visit.WarningMinute < pickup.Visit.ArrivalMinute ||
          pickup.Visit.DepartureMinute <= pickup.Visit.ArrivalMinute || pickup.Visit.WarningMinute > pickup.Visit.DepartureMinute ||
          !double.IsFinite(pickup.ArrivalDelaySecondsRemaining) || pickup.ArrivalDelaySecondsRemaining is < 0 or > 3_600 ||
          (pickup.Status == SonPickupStatus.Arrived && pickup.ArrivalDelaySecondsRemaining > 0) ||
          pickup.Samples == null || pickup.Samples.Length is < 1 or > 512 || pickup.Samples.Any(s => s == null) ||
          pickup.Samples.Select(s => s.RecipeKey).Distinct().Count() != pickup.Samples.Length)
        throw new InvalidDataException("Invalid sample pickup.");
      foreach (var sample in pickup.Samples) {
        // Cocaine and LSD expect key + ".prototypevial", other kinds expect the recipe's InputId,
        // and meth also accepts key + ".methprototype".
        if (!recipes.TryGetValue(sample.RecipeKey, out var recipe) || recipe.Ingredients.Length == 0 ||
            sample.ItemId != (recipe.Kind is StrainKind.Cocaine or StrainKind.Lsd ? recipe.Key + ".prototypevial" : recipe.InputId) &&
            !(recipe.Kind == StrainKind.Meth && sample.ItemId == recipe.Key + ".methprototype")) throw new InvalidDataException("Invalid booked prototype.");
        if (sample.Name == null || sample.Name != StrainRules.CleanName(sample.Name)) throw new InvalidDataException("Invalid booked prototype.");
        if (sample.FeeCents is < 0 or > 100_000_000) throw new InvalidDataException("Invalid booked prototype.");
        // Collected holds exactly when a receipt id is set, and a departed sample must be
        // collected.
        if (sample.Collected != (sample.ReceiptId != Guid.Empty) || (sample.Departed && !sample.Collected))
          throw new InvalidDataException("Invalid booked prototype.");
        // Across all non-cancelled pickups, a strain may have only one open booking.
        if (!sample.Collected && pickup.Status != SonPickupStatus.Cancelled && !used.Add(sample.RecipeKey)) throw new InvalidDataException("A strain has multiple unfulfilled bookings.");
        if (sample.Collected) {
          var t = Consume(sample.ReceiptId, SonJournalKind.Sample, pickup.Id);
          // The receipt's Line must equal the sample's position, its revision must predate the
          // pickup's current revision, and it must move no money.
          if (t.Line != Array.IndexOf(pickup.Samples, sample) || !SonSampleRules.ValidReceipt(recipe.Kind, t.Quantity) || t.ItemId != sample.ItemId ||
              t.Revision >= pickup.Revision || t.BankDeltaCents != 0 || t.CashDeltaCents != 0)
            throw new InvalidDataException("Invalid physical sample receipt.");
        }
      }
      // The order number is checked against the total required sample count over all recipes in
      // the pickup.
      if (pickup.OrderNumber != null && !SonOrderNumberRules.Valid(pickup.OrderNumber, pickup.Samples.Sum(s => SonSampleRules.Required(recipes[s.RecipeKey].Kind))))
        throw new InvalidDataException("Invalid pickup order number.");
      if ((pickup.Status == SonPickupStatus.Complete) != pickup.Samples.All(s => s.Collected))
        throw new InvalidDataException("Pickup completion disagrees with its receipts.");
      // The booking receipt shares the pickup's id and debits the bank for the sum of all sample
      // fees.
      var fee = Consume(pickup.Id, SonJournalKind.PickupBooking, pickup.Id);
      if (fee.BankDeltaCents != -pickup.Samples.Sum(s => s.FeeCents) || fee.CashDeltaCents != 0) throw new InvalidDataException("Pickup fees do not match the booking.");
      var refunds = save.Journal.Where(j => j.WorkId == pickup.Id && j.Kind == SonJournalKind.PickupRefund).ToArray();
      // Exactly one refund exists when the pickup is cancelled, otherwise none. It credits only
      // the fees of uncollected samples.
      if (refunds.Length != (pickup.Status == SonPickupStatus.Cancelled ? 1 : 0) || refunds.Any(j => j.BankDeltaCents != UnfulfilledFees(pickup) || j.CashDeltaCents != 0))
        throw new InvalidDataException("Invalid pickup refund.");
      foreach (var refund in refunds) Consume(refund.Id, SonJournalKind.PickupRefund, pickup.Id);
    }
    // Any receipt whose work is absent, or that no check consumed, fails here.
    if (save.Journal.Any(j => !work.Contains(j.WorkId) || !consumed.Contains(j.Id))) throw new InvalidDataException("Orphan shipping receipt.");
  }
}
