/*
 * Pure state rules for a van delivery order. Each transition validates the incoming order and
 * returns a new copy built with record with-expressions. Whenever something changes, it increments
 * Revision with overflow checking. The lifecycle runs Create to Scheduled, ConfirmArrival to
 * Arrived, and PlanCollection then ConfirmCollection for each pickup until Complete; otherwise
 * Depart moves the order to Missed and Retry returns it to Scheduled. A transfer planned against
 * one revision is accepted only while the order still has that revision, and Validate reconciles
 * every stored receipt against the cargo counts; SonOrderNumberRules builds and checks the public
 * order number text.
 */
namespace BrateVo;

/// <summary>Create, persist-facing transitions, validation, and cargo retry rules.</summary>
public static class SonDeliveryRules
{
    /// <summary>Creates a scheduled, unpaid order with up to 512 immutable cargo lines.</summary>
    public static SonDelivery Create(Guid id, string propertyId, SonPaymentMode payment,
        IEnumerable<SonCartLine> cart, long gameMinute, SonSettings settings)
    {
        ArgumentNullException.ThrowIfNull(cart);
        // Reading at most 513 lines bounds enumeration of the cart while leaving one line beyond
        // the documented 512 for the checks that follow to see.
        SonCartLine[] lines = cart.Take(513).ToArray();
        SonShippingRules.CheckoutDebit(payment, lines);

        var order = new SonDelivery(id, propertyId, payment, SonShippingRules.NextBooking(gameMinute, settings), SonDeliveryStatus.Scheduled,
            lines.Select(l => new SonCargoLine(l.ItemId, l.Quantity, l.Quantity, l.UnitPriceCents)).ToArray(), [], 0, false, null, 0);
        Validate(order);
        return order;
    }

    /// <summary>Transitions a scheduled van visit to arrived. Revision changes force a save immediately.</summary>
    public static SonDelivery ConfirmArrival(SonDelivery order, long now)
    {
        Validate(order);
        // Confirming an order that has already arrived returns it unchanged, so a second call does
        // not bump the revision.
        if (order.Status == SonDeliveryStatus.Arrived) return order;
        if (order.Status != SonDeliveryStatus.Scheduled || order.ArrivalDelaySecondsRemaining > 0 || !SonShippingRules.CanCollect(order.Visit, now))
            throw new InvalidOperationException(ModText.T("The van cannot arrive outside its scheduled window."));
        return order with { Status = SonDeliveryStatus.Arrived, Revision = checked(order.Revision + 1) };
    }

    /// <summary>
    /// Validates a collection against cargo, van capacity, and the save cash snapshot. Zero-capacity
    /// collection is unsupported, so capacity must include at least one item.
    /// </summary>
    public static SonTransfer PlanCollection(SonDelivery order, Guid transferId, int line, int requested,
        int capacity, long availableCashCents, long now)
    {
        Validate(order);
        // Guid.Empty is rejected along with IDs already in the receipts, because ConfirmCollection
        // treats a matching ID as a replay of that receipt.
        if (transferId == Guid.Empty || order.Transfers.Any(t => t.Id == transferId))
            throw new ArgumentException(ModText.T("Each new collection requires a unique transfer ID."), nameof(transferId));
        // A boxed order can be collected at any time, while an arrived one can be collected only
        // inside its visit window.
        if (order.Status is not (SonDeliveryStatus.Boxed or SonDeliveryStatus.Arrived)
            || order.Status == SonDeliveryStatus.Arrived && !SonShippingRules.CanCollect(order.Visit, now))
            throw new InvalidOperationException(ModText.T("This delivery is not available for collection."));
        if (line < 0 || line >= order.Cargo.Length) throw new ArgumentOutOfRangeException(nameof(line));

        SonCargoLine item = order.Cargo[line];
        SonWithdrawalPlan plan = SonShippingRules.PlanWithdrawal(order.Payment, requested, item.Remaining,
            capacity, item.UnitPriceCents, availableCashCents);
        if (plan.Quantity == 0)
            throw new InvalidOperationException(ModText.T("No items can be transferred with the available capacity and cash."));
        // The transfer records the order's current revision, so any change to the order before
        // confirmation makes the plan stale.
        return new SonTransfer(transferId, order.Id, order.Revision, line, plan.Quantity, plan.CashDebitCents);
    }

    /// <summary>Applies an unsaved transfer receipt and either boxes the order or marks it picked up.</summary>
    public static SonDelivery ConfirmCollection(SonDelivery order, SonTransfer transfer)
    {
        Validate(order);
        ArgumentNullException.ThrowIfNull(transfer);
        SonTransfer? existing = order.Transfers.FirstOrDefault(t => t.Id == transfer.Id);
        // Replaying a receipt that was already applied returns the order unchanged, so a repeated
        // confirmation is harmless; the same ID with different contents throws instead.
        if (existing is not null)
        {
            if (existing != transfer) throw new InvalidOperationException(ModText.T("A transfer ID cannot be reused for different cargo."));
            return order;
        }

        bool stale = transfer.Id == Guid.Empty || transfer.OrderId != order.Id || transfer.Revision != order.Revision
            || order.Status is not (SonDeliveryStatus.Boxed or SonDeliveryStatus.Arrived);
        if (stale || transfer.Line < 0 || transfer.Line >= order.Cargo.Length)
            throw new InvalidOperationException(ModText.T("Collection plan is stale or belongs to another order."));

        SonCargoLine current = order.Cargo[transfer.Line];
        // The cash debit must be exactly quantity times unit price for cash on collection and zero
        // otherwise; for example, 3 units at 250 cents must carry 750.
        if (transfer.Quantity < 1 || transfer.Quantity > current.Remaining
            || transfer.CashDebitCents != (order.Payment == SonPaymentMode.CashOnCollection ? transfer.Quantity * current.UnitPriceCents : 0L))
            throw new InvalidOperationException(ModText.T("Collection quantity or payment does not match the manifest."));

        SonCargoLine[] cargo = order.Cargo.ToArray();
        cargo[transfer.Line] = current with { Remaining = current.Remaining - transfer.Quantity };
        // The stored receipt keeps the old revision, which is below the new one, matching
        // Validate's rule that receipt revisions rise strictly and stay below the order revision.
        SonDelivery updated = order with
        {
            Cargo = cargo,
            Transfers = [.. order.Transfers, transfer],
            Revision = checked(order.Revision + 1)
        };
        // Complete is set only when every line reaches zero remaining; otherwise the order keeps
        // its Boxed or Arrived status.
        updated = updated with { Status = cargo.All(l => l.Remaining == 0) ? SonDeliveryStatus.Complete : order.Status };
        Validate(updated);
        return updated;
    }

    /// <summary>True once the five minute narrative warning is due for an uncollected van.</summary>
    public static bool WarningDue(SonDelivery order, long now)
    {
        Validate(order);
        // Only arrived orders can be due; the total remaining item count and the sent flag are
        // passed to the shared shipping rule.
        return order.Status == SonDeliveryStatus.Arrived
            && SonShippingRules.WarningDue(order.Visit, now, order.Cargo.Sum(l => l.Remaining), order.WarningSent);
    }

    /// <summary>Marks the warning as sent exactly once. This is safe to call when not due.</summary>
    public static SonDelivery ConfirmWarning(SonDelivery order, long now)
        => WarningDue(order, now) ? order with { WarningSent = true, Revision = checked(order.Revision + 1) } : order;

    /// <summary>Transitions uncollected arrived cargo to missed at departure and is idempotent.</summary>
    public static SonDelivery Depart(SonDelivery order, long now)
    {
        Validate(order);
        // Orders already missed or complete come back unchanged, so departure handling can run
        // more than once.
        if (order.Status is SonDeliveryStatus.Missed or SonDeliveryStatus.Complete) return order;
        if (order.Status != SonDeliveryStatus.Arrived || now < order.Visit.DepartureMinute)
            throw new InvalidOperationException(ModText.T("Only an arrived van at departure time may mark cargo missed."));
        return order with { Status = SonDeliveryStatus.Missed, Revision = checked(order.Revision + 1) };
    }

    /// <summary>Creates a fresh normal schedule for missed cargo without changing payment or saved lines.</summary>
    public static SonDelivery Retry(SonDelivery order, long now, SonSettings settings)
    {
        Validate(order);
        if (order.Status != SonDeliveryStatus.Missed || now < order.Visit.DepartureMinute)
            throw new InvalidOperationException(ModText.T("Only missed cargo after departure can be retried."));
        // Payment, cargo and transfer receipts are kept, so lines already partly collected keep
        // their reduced remaining counts; only the visit, warning flag and arrival delay reset.
        return order with
        {
            Status = SonDeliveryStatus.Scheduled,
            Visit = SonShippingRules.NextBooking(now, settings),
            Revision = checked(order.Revision + 1),
            WarningSent = false,
            ArrivalDelaySecondsRemaining = 0
        };
    }

    /// <summary>Validates terminal state, immutable payment/cargo pricing, and receipt reconciliation.</summary>
    public static void Validate(SonDelivery order)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Visit minutes must satisfy arrival <= warning <= departure, with departure strictly
        // after arrival. The arrival delay must be finite, between 0 and 3600 seconds, and zero
        // once arrived or boxed. Boxed orders require BankAtPurchase.
        if (order.Id == Guid.Empty || string.IsNullOrWhiteSpace(order.PropertyId) || order.PropertyId.Length > 256
            || order.Revision < 0 || !Enum.IsDefined(order.Status) || !Enum.IsDefined(order.Payment) || order.Visit is null
            || order.Visit.ArrivalMinute < 0 || order.Visit.WarningMinute < order.Visit.ArrivalMinute
            || order.Visit.DepartureMinute <= order.Visit.ArrivalMinute || order.Visit.WarningMinute > order.Visit.DepartureMinute
            || order.Cargo is null || order.Transfers is null
            || !double.IsFinite(order.ArrivalDelaySecondsRemaining)
            || order.ArrivalDelaySecondsRemaining is < 0 or > 3600
            || order.Status is SonDeliveryStatus.Arrived or SonDeliveryStatus.Boxed
                && order.ArrivalDelaySecondsRemaining > 0
            || order.Status == SonDeliveryStatus.Boxed && order.Payment != SonPaymentMode.BankAtPurchase)
            throw new InvalidDataException(ModText.T("Invalid delivery state."));
        // Cargo lines are turned back into cart lines at their ordered quantities so the quoting
        // rules check them; null lines are passed on as null rather than dereferenced.
        SonShippingRules.Quote(order.Cargo.Select(l => l is null ? null!
            : new SonCartLine(l.ItemId, l.Ordered, l.UnitPriceCents)));
        if (order.OrderNumber is not null && !SonOrderNumberRules.Valid(
            order.OrderNumber, order.Cargo.Sum(l => l.Ordered)))
            throw new InvalidDataException(ModText.T("Invalid public order number."));
        // The second test compares two booleans, so the order must be Complete exactly when every
        // line has zero remaining.
        if (order.Cargo.Any(l => l.Remaining < 0 || l.Remaining > l.Ordered)
            || order.Status == SonDeliveryStatus.Complete != order.Cargo.All(l => l.Remaining == 0))
            throw new InvalidDataException(ModText.T("Delivery remaining quantities or completion state are invalid."));
        // Each receipt moves at least one item, so there can never be more receipts than ordered
        // items.
        if (order.Transfers.Length > order.Cargo.Sum(l => l.Ordered))
            throw new InvalidDataException(ModText.T("More transfers than ordered items."));

        var ids = new HashSet<Guid>();
        var received = new long[order.Cargo.Length];
        long previousRevision = -1;
        foreach (SonTransfer transfer in order.Transfers)
        {
            // Receipts need distinct non-empty IDs and must belong to this order. Their revisions
            // must rise strictly in list order and stay below the order's own revision. Quantity
            // and cash must also fit the line.
            if (transfer is null || transfer.Id == Guid.Empty || !ids.Add(transfer.Id)
                || transfer.OrderId != order.Id || transfer.Revision <= previousRevision || transfer.Revision >= order.Revision
                || transfer.Line < 0 || transfer.Line >= order.Cargo.Length || transfer.Quantity < 1
                || transfer.Quantity > order.Cargo[transfer.Line].Ordered
                || transfer.CashDebitCents != (order.Payment == SonPaymentMode.CashOnCollection
                    ? transfer.Quantity * order.Cargo[transfer.Line].UnitPriceCents : 0L))
                throw new InvalidDataException(ModText.T("Invalid delivery transfer receipt."));
            received[transfer.Line] += transfer.Quantity;
            previousRevision = transfer.Revision;
        }
        // Receipts on each line must add up to what was removed; a line ordered 10 with 4
        // remaining needs receipts totalling 6, such as 2 and 4.
        for (int i = 0; i < received.Length; i++)
            if (received[i] != order.Cargo[i].Ordered - order.Cargo[i].Remaining)
                throw new InvalidDataException(ModText.T("Delivery quantities do not match transfer receipts."));
    }
}

/// <summary>Public/local OrderNumber rules.</summary>
public static class SonOrderNumberRules
{
    /// <summary>Returns the uppercase token for one of the six shipping areas.</summary>
    public static string Area(string area) => area.ToUpperInvariant() switch
    {
        "NORTHTOWN" => "NRTHTWN",
        "WESTVILLE" => "WSTVL",
        "DOWNTOWN" => "DWNTWN",
        "DOCKS" => "DCKS",
        "SUBURBIA" => "SBRBIA",
        "UPTOWN" => "UPTWN",
        _ => throw new ArgumentException(ModText.T("Unknown shipping area."), nameof(area))
    };

    /// <summary>Returns the sender's vowel-stripped property token, capped at 64 characters.</summary>
    public static string Property(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException(ModText.T("A shipping property name is required."), nameof(name));
        // Trimming, uppercasing and dropping a leading "THE " happen before filtering; for "The
        // Barn" the letters are BARN and the token is BRN.
        string value = name.Trim().ToUpperInvariant();
        if (value.StartsWith("THE ", StringComparison.Ordinal)) value = value[4..];
        string letters = new(value.Where(c => c is >= 'A' and <= 'Z').ToArray());
        string consonants = new(letters.Where(c => !"AEIOU".Contains(c)).ToArray());
        // A name made only of vowels keeps all its letters, while a name with no A to Z letters at
        // all stays empty and is rejected below.
        if (consonants.Length == 0) consonants = letters;
        if (consonants.Length is < 1 or > 64) throw new ArgumentException(ModText.T("Invalid shipping property name."), nameof(name));
        return consonants;
    }

    /// <summary>
    /// Returns the shipping weekday after the same number of days as the visit minutes, wrapped
    /// onto the seven-day scale.
    /// </summary>
    public static int ShippingWeekday(long now, int currentWeekday, long arrival)
    {
        if (now < 0 || arrival < 0 || currentWeekday is < 1 or > 7)
            throw new ArgumentOutOfRangeException(nameof(now));
        // Days are counted as whole 1440-minute blocks; the C# remainder keeps its sign, so
        // elapsed lies between -6 and 6, and adding 7 below keeps the result positive.
        long elapsed = (arrival / 1440 - now / 1440) % 7;
        // For now 1500 (day 1), arrival 4400 (day 3) and weekday 6, elapsed is 2 and (5 + 2 + 7) %
        // 7 + 1 gives 1, wrapping past 7 back to 1.
        return (int)((currentWeekday - 1 + elapsed + 7) % 7) + 1;
    }

    /// <summary>Formats a local-only identifier; the caller may place it on real signage.</summary>
    public static string Create(string area, string propertyName, int quantity, int shippingWeekday)
    {
        if (quantity is < 1 or > 5120000 || shippingWeekday is < 1 or > 7)
            throw new ArgumentOutOfRangeException(nameof(quantity));

        // For area Docks, property "The Barn", quantity 12 and weekday 3 the result is
        // SONDCKSBRN123.
        return $"SON{Area(area)}{Property(propertyName)}{quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)}{shippingWeekday}";
    }

    /// <summary>Validates the length limit, quantity + weekday suffix, and a known area token.</summary>
    public static bool Valid(string number, int quantity)
    {
        if (number.Length is < 6 or > 128 || number[^1] is < '1' or > '7') return false;
        // The caller supplies the quantity, so the joined digits can be split: for SONDCKSBRN123
        // and quantity 12 the suffix is 123 and the prefix is SONDCKSBRN.
        string suffix = quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) + number[^1];
        if (!number.EndsWith(suffix, StringComparison.Ordinal)) return false;
        string prefix = number[..^suffix.Length];
        // The prefix must be uppercase letters only and must run past SON plus a known area token,
        // so at least one property letter follows the area.
        return prefix.All(c => c is >= 'A' and <= 'Z')
            && new[] { "NRTHTWN", "WSTVL", "DWNTWN", "DCKS", "SBRBIA", "UPTWN" }
                .Any(a => prefix.StartsWith("SON" + a, StringComparison.Ordinal) && prefix.Length > 3 + a.Length);
    }
}
