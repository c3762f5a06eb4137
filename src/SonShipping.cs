/*
 * Runs the shipping lifecycle for delivery orders and sample pickups kept in the shared save.
 * Checkout and pickup booking validate input, then commit through SonTransactions.Execute with a
 * journal receipt, an apply action and an undo action, and finally post a contact message. Update
 * runs every frame: it adds up unscaled time for arrival delays and ticks van travel. Once per
 * changed game minute it settles departures, rebookings and warnings, parks vans and confirms
 * arrivals. The static clock fields are reset by Loaded, which must validate the save before
 * Update does any work, and by Clear; TravelChanged forces the per-minute pass to run again.
 */
using System.Runtime.CompilerServices;

using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;

namespace BrateVo;

public static class SonShipping {
	/// <summary>
	/// Unscaled seconds gathered toward the next arrival-delay step; it is cleared whenever Update
	/// idles and after each step.
	/// </summary>
	static double _delayElapsed;
	/// <summary>
	/// Set only by Loaded after validation passes and transactions are not faulted; until then
	/// Update returns before touching shipping state.
	/// </summary>
	static bool _loaded;
	/// <summary>
	/// Game minute of the last per-minute pass; -1 makes the next Update run that pass even if the
	/// minute has not changed.
	/// </summary>
	static long _lastMinute = -1;
	/// <summary>
	/// Time.unscaledTime of the previous Update; -1 means no earlier frame, so the first frame
	/// counts as a zero-length tick.
	/// </summary>
	static float _lastDelayTick = -1f;

	public static bool Busy => SonTransactions.Busy || SonVanRuntime.Spawning;
	public static bool Faulted => SonTransactions.Faulted;
	internal static SonSave Save => SonService.Save;
	/// <summary>
	/// A delivery counts as active until it is Complete or recorded as declined in the save;
	/// declining does not depend on its status, so a declined order drops out here whatever status
	/// it still holds.
	/// </summary>
	internal static bool Active(SonDelivery order) => order.Status != SonDeliveryStatus.Complete && !SonShippingStateRules.Declined(Save, order.Id);
	/// <summary>
	/// Cancelled pickups, and any status besides these three, are treated as finished.
	/// </summary>
	internal static bool Active(SonPickup pickup) => pickup.Status is SonPickupStatus.Scheduled or SonPickupStatus.Arrived or SonPickupStatus.Missed;

	/// <summary>
	/// In instant mode, pulls every active Scheduled record into a window that starts now and
	/// clears its delay. A record qualifies if its delay is still counting, its window has not
	/// opened yet, or its window has already closed. ToArray snapshots the matches because Replace
	/// writes into the same list, and changing a List during foreach throws.
	/// </summary>
	static void PrepareInstantDeliveries(long now) {
		foreach (SonDelivery order in Save.Deliveries.Where(d => Active(d) && d.Status == SonDeliveryStatus.Scheduled
			&& (d.ArrivalDelaySecondsRemaining > 0 || now < d.Visit.ArrivalMinute || now >= d.Visit.DepartureMinute)).ToArray())
			Replace(order with { Visit = SonShippingRules.InstantVisit(now, SonService.Settings), ArrivalDelaySecondsRemaining = 0 });
		foreach (SonPickup pickup in Save.Pickups.Where(p => p.Status == SonPickupStatus.Scheduled
			&& (p.ArrivalDelaySecondsRemaining > 0 || now < p.Visit.ArrivalMinute || now >= p.Visit.DepartureMinute)).ToArray())
			Replace(pickup with { Visit = SonShippingRules.InstantVisit(now, SonService.Settings), ArrivalDelaySecondsRemaining = 0 });
	}

	/// <summary>
	/// The full catalog acts as the approved snapshot, so any listed item at its current price
	/// passes the line checks.
	/// </summary>
	public static void Checkout(IReadOnlyList<SonCartLine> cart, string property, SonPaymentMode payment) {
		Checkout(cart, property, payment, SonService.CatalogAll());
	}

	/// <summary>
	/// Every unit price is zeroed in both the approved catalog and the cart built from it, so the
	/// exact price match in Checkout holds. The order is bank-paid and immediate.
	/// </summary>
	internal static void CheckoutOnators(string property) {
		SonService.RequireUnlocked();
		SonCatalogItem[] catalog = SonOnatorDeliveryCommand.Catalog().Select(i => i with { UnitPriceCents = 0 }).ToArray();
		Checkout(SonOnatorDeliveryCommand.Cart(catalog), property, SonPaymentMode.BankAtPurchase,
			catalog, true);
	}

	static void Checkout(IReadOnlyList<SonCartLine> cart, string property, SonPaymentMode payment,
		IEnumerable<SonCatalogItem> approvedCatalog, bool immediate = false) {
		// Checks run in a fixed order: transactions ready, delivery-capable property, non-null
		// cart, then the 4096 history cap. Nothing is written until every line passes.
		SonTransactions.RequireReady();
		RequireDeliveryProperty(property);
		ArgumentNullException.ThrowIfNull(cart);
		if (Save.Deliveries.Count >= 4096)
			throw new InvalidOperationException(ModText.T("Shipping order history is full."));
		// Recheck the immutable screen snapshot. A product, price or manual item
		// that disappeared while the panel was open must not be reinterpreted.
		Dictionary<string, SonCatalogItem> approved = approvedCatalog.GroupBy(i => i.ItemId,
			StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
		SonShippingRules.Quote(cart);
		// The approved dictionary keeps the first item for each ItemId, so duplicate catalog ids
		// do not make ToDictionary throw. A line is rejected if its id is missing, its unit price
		// differs by even one cent, the game registry has no definition for it, or its quantity
		// exceeds that item's van capacity.
		foreach (SonCartLine line in cart) {
			if (!approved.TryGetValue(line.ItemId, out SonCatalogItem item)
				|| item.UnitPriceCents != line.UnitPriceCents)
				throw new InvalidOperationException(ModText.T("The cart changed. Refresh the SON receipt before buying."));
			if (Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(line.ItemId) == null)
				throw new InvalidOperationException(ModText.T("This item is not available in the native registry."));
			int capacity = SonOrderCapacity.ForItem(line.ItemId);
			if (line.Quantity > capacity)
				throw new InvalidOperationException(ModText.T("The van can hold at most ")
					+ capacity + ModText.T(" of ") + item.Name + ModText.T(" per item order."));
		}
		// The order starts with the normal booking window; the branches below may replace only its
		// Visit.
		SonDelivery order = SonDeliveryRules.Create(Guid.NewGuid(), property, payment,
			cart, SonService.GameMinute, SonService.Settings);
		if (immediate) {
			// Bypass the 7-11pm booking preview only. The normal loading-dock,
			// stock, retry and decline rules below still apply unchanged.
			long now = SonService.GameMinute;
			// Minutes from the delivery hour to the departure hour, wrapped past midnight. The %
			// runs before the * 60. Example: delivery 22, departure 2 gives (2 - 22 + 24) % 24 =
			// 4, which is 240 minutes. Equal hours give 0, so the window closes the minute it
			// opens.
			int deliveryWait = (SonService.Settings.DepartureHour
				- SonService.Settings.DeliveryHour + 24) % 24 * 60;
			// checked makes an overflowing minute throw before anything is saved.
			long due = checked(now + deliveryWait);
			// Example: now 1000, wait 240, warning 30 gives Visit(1000, 1210, 1240). The middle
			// value is clamped so it is never before now.
			order = order with { Visit = new SonVisit(now,
				Math.Max(now, due - SonService.Settings.DepartureWarningMinutes), due) };
		} else if (Save.DeliveriesInstant) {
			order = order with { Visit = SonShippingRules.InstantVisit(SonService.GameMinute, SonService.Settings) };
		}
		// The order number is built only after the Visit is final.
		order = order with { OrderNumber = SonService.OrderNumber(order) };
		long debit = SonShippingRules.CheckoutDebit(payment, cart);
		// The receipt records a negative amount equal to the debit. The first lambda adds the
		// order; the second removes it by Id.
		SonTransactions.Execute(
			SonTransactions.Receipt(order.Id, order.Id, SonJournalKind.Checkout, -debit, 0,
				-1, 0, "", 0),
			[],
			() => Save.Deliveries.Add(order),
			() => Save.Deliveries.RemoveAll(d => d.Id == order.Id));
		// The new order must be seen by the per-minute pass on the very next frame, not a minute
		// later.
		TravelChanged();
		// Immediate orders skip the booking message and park at once. They are already committed
		// here, so a parking failure below throws with the order still saved.
		if (immediate) {
			ArriveOnators(order);
			return;
		}
		SonShippingContact.Say(ModText.F($"Order {Short(order.Id)} booked for {PropertyName(property)}. ")
			+ (payment == SonPaymentMode.BankAtPurchase
				? debit == 0
					? ModText.T("Complimentary delivery. No payment due.")
					: ModText.F($"Paid {SonShippingRules.Money(debit)} from your bank.")
				: ModText.T("Cash is charged only for the items you collect.")) + "\n"
			+ ArrivalText(order.Visit, order.ArrivalDelaySecondsRemaining));
	}

	// Onator supplies remain prepaid. A van that is present but not ready is
	// replaced before the order is confirmed as arrived.
	static void ArriveOnators(SonDelivery order) {
		// A van that is not ready for cargo is disposed. RequireReady is checked again before a
		// new van is spawned with the same flag Update passes in instant mode.
		SonVanRuntime existing = SonVanRuntime.Find(order.PropertyId);
		if (existing is not null && !existing.ReadyForCargo) {
			existing.Dispose();
			SonTransactions.RequireReady();
			existing = null;
		}
		SonVanRuntime? van = existing ?? SonVanRuntime.TrySpawn(order.PropertyId, true).Van;
		if (van is null)
			throw new InvalidOperationException(ModText.T("Free supplies are booked, but the van could not park. Clear the property's loading dock and try again."));
		// The record is marked arrived before the van refreshes its cargo.
		Replace(SonDeliveryRules.ConfirmArrival(order, SonService.GameMinute));
		van.Refresh();
		SonShippingContact.Say(ModText.F($"Order {Short(order.Id)}: free Onator supplies are at {PropertyName(order.PropertyId)} now. No payment due."));
	}

	internal static void RequestPickup(IReadOnlyList<SonSubmission> submissions, string property) {
		SonTransactions.RequireReady();
		RequireDeliveryProperty(property);
		ArgumentNullException.ThrowIfNull(submissions);
		// Allows 1 to 512 submissions, each with a distinct RecipeKey.
		if (submissions.Count is < 1 or > 512 || submissions.Select(s => s.RecipeKey).Distinct().Count() != submissions.Count)
			throw new InvalidOperationException(ModText.T("Book each strain once, with at least one sample selected."));
		if (Save.Pickups.Count >= 4096)
			throw new InvalidOperationException(ModText.T("Shipping pickup history is full."));
		Dictionary<string, SonPrototypeChoice> prototypes = SonService.Prototypes().ToDictionary(p => p.Key, StringComparer.Ordinal);
		// One flat registration fee per line, in cents.
		long fee = SonShippingRules.Cents(SonService.Settings.RegistrationFee);
		SonPickupLine[] lines = submissions.Select(s => {
			if (!prototypes.TryGetValue(s.RecipeKey, out SonPrototypeChoice prototype) || StrainPersistence.Data.Registered.Contains(s.RecipeKey))
				throw new InvalidOperationException(ModText.T("This strain is no longer eligible for registration."));
			// Only uncollected lines of active pickups block a booking, so a strain whose sample
			// was already collected can be booked again.
			if (Save.Pickups.Any(p => Active(p) && p.Samples.Any(l => l.RecipeKey == s.RecipeKey && !l.Collected)))
				throw new InvalidOperationException(ModText.T("A pickup for that strain is already booked."));
			// One unlocked slot must hold the whole required quantity. Two syringes split across
			// two stacks fail this check even though the total is enough.
			if (!InventoryExchange.Inventory.GetAllInventorySlots().ToArray().Any(slot =>
				!slot.IsLocked && !slot.IsRemovalLocked
				&& slot.Quantity >= SonSampleRules.Required(prototype.Kind)
				&& slot.ItemInstance?.Definition.ID == prototype.ItemId))
				throw new InvalidOperationException(prototype.Kind == StrainKind.Spores
					? ModText.T("Carry two matching prototype syringes in one stack when booking their pickup.")
					: ModText.T("Carry the selected prototype when booking its pickup."));
			// The line starts uncollected with the per-line fee.
			return new SonPickupLine(s.RecipeKey, prototype.ItemId, StrainRules.CleanName(s.Name), fee, false, default);
		}).ToArray();
		SonPickup pickup = new(Guid.NewGuid(), property, SonShippingRules.NextBooking(SonService.GameMinute, SonService.Settings),
			SonPickupStatus.Scheduled, lines, 0, false);
		// Instant mode replaces the next-booking window just as Checkout does.
		if (Save.DeliveriesInstant)
			pickup = pickup with { Visit = SonShippingRules.InstantVisit(SonService.GameMinute, SonService.Settings) };
		pickup = pickup with { OrderNumber = SonService.OrderNumber(pickup) };
		// Total debit is the fee times the line count, checked for overflow. Example: fee 2500
		// cents and 3 lines record -7500.
		SonTransactions.Execute(
			SonTransactions.Receipt(pickup.Id, pickup.Id, SonJournalKind.PickupBooking, -checked(fee * lines.Length), 0,
				-1, 0, "", 0),
			[], () => Save.Pickups.Add(pickup), () => Save.Pickups.RemoveAll(p => p.Id == pickup.Id));
		TravelChanged();
		// Progression is told once per booked line, with the strain kind looked up by key.
		foreach (SonPickupLine sample in lines)
			SonProgression.NotifyStep("pickup.requested",
				StrainPersistence.Data.Strains.Single(s => s.Key == sample.RecipeKey).Kind);
		SonShippingContact.Say(ModText.F($"Pickup {Short(pickup.Id)} booked for {PropertyName(property)}. ")
			+ ModText.F($"Registration fees: {SonShippingRules.Money(checked(fee * lines.Length))}. Deposit two matching prototypes per spore strain, or one prototype per other strain, in the van's sample slot.") + "\n"
			+ ArrivalText(pickup.Visit, pickup.ArrivalDelaySecondsRemaining));
	}

	internal static void RequireProperty(string property) {
		// Blank ids fail before the owned-property list is queried.
		if (string.IsNullOrWhiteSpace(property) || !SonService.Properties().Any(p => p.Id == property))
			throw new InvalidOperationException(ModText.T("Choose a currently owned property."));
	}

	internal static void RequireDeliveryProperty(string property) {
		RequireProperty(property);
		// Delivery properties must also pass RequireProperty, so both messages are possible.
		if (!SonService.DeliveryProperties().Any(p => p.Id == property))
			throw new InvalidOperationException(ModText.T("Choose an owned property with a vehicle slot for SON shipping."));
	}

	public static void Loaded() {
		// State is reset first, so a throw below leaves _loaded false and Update idle.
		_loaded = false; _lastMinute = -1; _lastDelayTick = -1f; _delayElapsed = 0;
		try {
			// Exceptions from validation or loading are passed to SonTransactions.Fail with the
			// message text.
			SonShippingStateRules.Validate(Save, StrainPersistence.Data.Strains);
			SonTransactions.Loaded();
			_loaded = !Faulted;
			if (_loaded)
				// Offline catch-up can pass travel, loading or departure windows
				// without a live flag transition. Settle such records once after
				// the save's minute has proven internally valid.
				SonSubmittedSampleRules.DepartExpired(Save, SonService.GameMinute,
					SonVanRuntime.All.Select(v => v.PropertyId));
			// Fills in order numbers for records that lack one; failures are retried on later
			// passes.
			if (_loaded)
				RefreshOrderNumbers();
			// Notices load whether or not shipping became active.
			SonShippingNotices.Loaded();
		} catch (Exception ex) { SonTransactions.Fail("Shipping load validation failed: " + ex.Message); }
	}

	public static void Update() {
		SonLeftoverBoxNote.Update();
		float now = UnityEngine.Time.unscaledTime;
		// Seconds since the previous frame, never negative; the first frame after a reset counts
		// as zero.
		float tick = _lastDelayTick < 0 ? 0 : Math.Max(0, now - _lastDelayTick);
		// The timestamp moves forward even on idle frames, so idle time is never counted later.
		_lastDelayTick = now;
		// Stay idle while transactions, van spawning or saving are busy, or the
		// game is paused.
		if (!_loaded || !SonService.Ready || Busy || SonTransactions.Saving
			|| UnityEngine.Time.timeScale <= 0) {
			// Partial progress toward a delay step is dropped whenever Update idles.
			_delayElapsed = 0;
			return;
		}
		// The contact keeps updating even when transactions are faulted.
		SonShippingContact.Update();
		if (Faulted) return;
		// Without the unlock, the phone app or persistence, keep the contact
		// alive but leave shipping state untouched.
		if (!SonService.Unlocked || !SonService.PhoneInstalled
			|| !SonTransactions.PersistenceConfigured) return;
		// Unscaled time only. Paused time is excluded and the delay advances in
		// whole-second steps.
		_delayElapsed += tick;
		// The whole accumulated amount is passed in, for example 1.02 seconds at roughly 60 frames
		// per second, and then cleared. Any fraction above one second is included in that step and
		// not carried over.
		if (_delayElapsed >= 1) {
			if (SonArrivalDelayRules.Advance(Save, SonService.GameMinute, _delayElapsed))
				TravelChanged();
			_delayElapsed = 0;
		}
		long currentMinute = SonService.GameMinute;
		// Instant preparation runs on a minute change or after TravelChanged reset _lastMinute.
		if (currentMinute != _lastMinute && Save.DeliveriesInstant)
			PrepareInstantDeliveries(currentMinute);
		// Vans advance their travel every frame, before the per-minute work below.
		foreach (SonVanRuntime van in SonVanRuntime.All.ToArray())
			van.TickTravel();
		SonLeftoverBoxes.Update();
		// Everything below runs at most once per game minute.
		if (currentMinute == _lastMinute) return;
		_lastMinute = currentMinute;
		try {
			// A throw anywhere in this pass is logged as a warning, and the rest of the pass is
			// skipped until the next minute.
			SonTransactions.RequireReady();
			SonSubmittedSampleRules.DepartExpired(Save, currentMinute,
				SonVanRuntime.All.Select(v => v.PropertyId));
			RefreshOrderNumbers();
			foreach (SonVanRuntime van in SonVanRuntime.All.ToArray()) van.Verify();
			// Iterates a snapshot, because Replace rewrites entries in the list.
			foreach (SonDelivery order in Save.Deliveries.ToArray().Where(Active)) {
				// Past departure, an arrived order becomes leftovers when Leave accepts it.
				// Otherwise it departs, and the message offers retry or decline; the wording
				// depends on whether payment was bank or cash.
				if (order.Status == SonDeliveryStatus.Arrived && currentMinute >= order.Visit.DepartureMinute) {
					// A paid, wholly collected parcel is prepaid leftovers rather
					// than an abandoned-cargo event.
					if (SonLeftoverBoxRules.Leave(Save, order.Id, currentMinute))
						SonShippingContact.Say(ModText.F($"Order {Short(order.Id)}: your prepaid leftovers are in a cardboard box beside the delivery area at {PropertyName(order.PropertyId)}."));
					else {
						Replace(SonDeliveryRules.Depart(order, currentMinute));
						SonShippingContact.Say(ModText.F($"Order {Short(order.Id)} left with uncollected cargo. Reply to retry at the next shipping window or decline ")
							+ (order.Payment == SonPaymentMode.BankAtPurchase ? ModText.T("and refund its uncollected value.") : ModText.T("without a charge.")));
					}
				} else if (order.Status == SonDeliveryStatus.Scheduled && currentMinute >= order.Visit.DepartureMinute) {
					Replace(SonShippingStateRules.RescheduleUnavailable(order, currentMinute, SonService.Settings));
					// The rebooked record is read back so the message shows its new window.
					SonDelivery rebooked = Save.Deliveries.Single(d => d.Id == order.Id);
					SonShippingContact.Say(ModText.F($"The dock for {Short(order.Id)} was unavailable. Your cargo is rebooked without another charge.\n")
						+ ArrivalText(rebooked.Visit, rebooked.ArrivalDelaySecondsRemaining));
				} else if (SonDeliveryRules.WarningDue(order, currentMinute)) {
					Replace(SonDeliveryRules.ConfirmWarning(order, currentMinute));
					SonShippingContact.Say(ModText.F($"Order {Short(order.Id)} still has cargo. We leave {PropertyName(order.PropertyId)} at {Time(order.Visit.DepartureMinute)}."));
				}
			}
			foreach (SonPickup pickup in Save.Pickups.ToArray().Where(Active)) {
				if (pickup.Status == SonPickupStatus.Arrived && currentMinute >= pickup.Visit.DepartureMinute) {
					// Each change to a pickup increments Revision with overflow checking.
					Replace(pickup with { Status = SonPickupStatus.Missed, Revision = checked(pickup.Revision + 1) });
					SonShippingContact.Say(ModText.F($"Pickup {Short(pickup.Id)} has uncollected samples. Reply to retry at the next shipping window or cancel and refund the unfulfilled fees."));
				} else if (pickup.Status == SonPickupStatus.Scheduled && currentMinute >= pickup.Visit.DepartureMinute) {
					Replace(SonShippingStateRules.RescheduleUnavailable(pickup, currentMinute, SonService.Settings));
					SonPickup rebooked = Save.Pickups.Single(p => p.Id == pickup.Id);
					SonShippingContact.Say(ModText.F($"Pickup {Short(pickup.Id)} moved to the next shipping window because the dock was unavailable. No additional fee.\n")
						+ ArrivalText(rebooked.Visit, rebooked.ArrivalDelaySecondsRemaining));
				} else if (pickup.Status == SonPickupStatus.Arrived && SonShippingRules.WarningDue(
					pickup.Visit, currentMinute, pickup.Samples.Count(s => !s.Collected), pickup.WarningSent)) {
					Replace(pickup with { WarningSent = true, Revision = checked(pickup.Revision + 1) });
					SonShippingContact.Say(ModText.F($"We still need samples for pickup {Short(pickup.Id)}. Departure is {Time(pickup.Visit.DepartureMinute)}."));
				}
			}
			// Park a van at each property with work that is due now.
			string[] arrivalProperties = Save.Deliveries.Where(d => Active(d) && d.ArrivalDelaySecondsRemaining == 0 && d.Status is SonDeliveryStatus.Scheduled or SonDeliveryStatus.Arrived && SonShippingRules.CanCollect(d.Visit, currentMinute)).Select(d => d.PropertyId)
				.Concat(Save.Pickups.Where(p => Active(p) && p.ArrivalDelaySecondsRemaining == 0 && p.Status is SonPickupStatus.Scheduled or SonPickupStatus.Arrived && SonShippingRules.CanCollect(p.Visit, currentMinute)).Select(p => p.PropertyId)).Distinct()
				.ToArray();
			// arrivalProperties lists each distinct property with an active record whose delay has
			// ended, whose status is Scheduled or Arrived, and whose window allows collection now.
			foreach (string property in arrivalProperties) {
				SonVanRuntime? existing = SonVanRuntime.Find(property);
				if (existing == null) {
				// When spawning fails, Blocked reports the reason and the loop moves on to the
				// next property.
				SonVanRuntime.Arrival result = SonVanRuntime.TrySpawn(property, Save.DeliveriesInstant);
					existing = result.Van;
					if (existing == null) { Blocked(property, result.Reason); continue; }
				}
				// Records are confirmed only once the van can take cargo; a van that is still
				// parking is checked again on a later pass.
				if (existing.ReadyForCargo) {
					// SonShippingNotices.Arrived also decides whether the ready message is sent,
					// even when no record changed status.
					bool announced = SonShippingNotices.Arrived(property);
					bool arrived = false;
					foreach (SonDelivery order in Save.Deliveries.Where(d => d.PropertyId == property && d.ArrivalDelaySecondsRemaining == 0 && d.Status == SonDeliveryStatus.Scheduled && Active(d) && SonShippingRules.CanCollect(d.Visit, currentMinute)).ToArray()) {
						Replace(SonDeliveryRules.ConfirmArrival(order, currentMinute));
						arrived = true;
					}
					// Scheduled already implies an active pickup, so no Active filter is needed
					// here.
					foreach (SonPickup pickup in Save.Pickups.Where(p => p.PropertyId == property && p.ArrivalDelaySecondsRemaining == 0 && p.Status == SonPickupStatus.Scheduled && SonShippingRules.CanCollect(p.Visit, currentMinute)).ToArray()) {
						Replace(pickup with { Status = SonPickupStatus.Arrived, Revision = checked(pickup.Revision + 1) });
						arrived = true;
					}
					existing.Refresh();
					if (arrived || announced)
						SonShippingContact.Say(ModText.F($"Son's Shipping is at {PropertyName(property)}. Your van is ready at the loading dock."));
				}
			}
			// Vans with no work left are sent off only after all arrivals are settled.
			RefreshVans();
			SonLeftoverBoxes.Update();
			SonShippingContact.RefreshReplies();
		} catch (Exception ex) { BrateVoMod.Log.Warning("Shipping update: " + ex.Message); }
	}

	internal static void RefreshVans() {
		// Both checks run independently, so a van asked to depart is still refreshed while it
		// remains ready for cargo.
		foreach (SonVanRuntime van in SonVanRuntime.All.ToArray()) {
			if (!HasVisitWork(van.PropertyId))
				van.RequestDeparture();
			if (van.ReadyForCargo)
				van.Refresh();
		}
	}

	/// <summary>
	/// Forces the next Update to run its per-minute pass immediately.
	/// </summary>
	internal static void TravelChanged() => _lastMinute = -1;
	/// <summary>
	/// Uses the same filter as arrivalProperties, but for one property at the current game minute;
	/// RefreshVans relies on it to keep or dismiss a van.
	/// </summary>
	internal static bool HasVisitWork(string property)
		=> Save.Deliveries.Any(d => d.PropertyId == property && Active(d)
			&& d.ArrivalDelaySecondsRemaining == 0
			&& d.Status is SonDeliveryStatus.Scheduled or SonDeliveryStatus.Arrived && SonShippingRules.CanCollect(d.Visit, SonService.GameMinute))
		|| Save.Pickups.Any(p => p.PropertyId == property && Active(p)
			&& p.ArrivalDelaySecondsRemaining == 0
			&& p.Status is SonPickupStatus.Scheduled or SonPickupStatus.Arrived && SonShippingRules.CanCollect(p.Visit, SonService.GameMinute));

	// Inform the player only while an active window can still host arrival.
	internal static void Blocked(string property, SonArrivalBlockReason reason) {
		// The delay filter is left out here, and the earliest arrival minute is reported. Example:
		// arrivals 1140 and 1200 report 1140. With no collectable records, nothing is sent.
		long now = SonService.GameMinute;
		long[] arrivals = Save.Deliveries.Where(d => d.PropertyId == property && Active(d) && SonShippingRules.CanCollect(d.Visit, now)).Select(d => d.Visit.ArrivalMinute)
			.Concat(Save.Pickups.Where(p => p.PropertyId == property && Active(p) && SonShippingRules.CanCollect(p.Visit, now)).Select(p => p.Visit.ArrivalMinute)).ToArray();
		if (arrivals.Length > 0) SonShippingNotices.Blocked(property, reason, arrivals.Min());
	}

	// Retry rebooks an active delivery for the next shipping window without a
	// second charge.
	public static void RetryDelivery(Guid id) {
		SonTransactions.RequireReady();
		// Single throws for an unknown id; an inactive order returns silently without changes.
		SonDelivery order = Save.Deliveries.Single(d => d.Id == id);
		if (!Active(order)) return;
		SonDelivery retried = SonDeliveryRules.Retry(order, SonService.GameMinute, SonService.Settings);
		// Instant mode replaces the retried window.
		if (Save.DeliveriesInstant)
			retried = retried with { Visit = SonShippingRules.InstantVisit(
				SonService.GameMinute, SonService.Settings) };
		Replace(retried);
		TravelChanged();
		SonDelivery rebooked = Save.Deliveries.Single(d => d.Id == id);
		SonService.NotifyChanged();
		SonShippingContact.Say(ModText.F($"Order {Short(id)} rebooked for {PropertyName(rebooked.PropertyId)}. Previous payments remain credited.\n")
			+ ArrivalText(rebooked.Visit, rebooked.ArrivalDelaySecondsRemaining));
	}

	// Decline earns no forfeit. A bank-mode order refunds only the value that
	// remains uncollected, and a cash-mode order performs no currency movement.
	public static void DeclineDelivery(Guid id) {
		SonTransactions.RequireReady();
		SonDelivery order = Save.Deliveries.Single(d => d.Id == id);
		// The declined check comes before CanDecline, so a repeated decline returns quietly
		// instead of throwing.
		if (SonShippingStateRules.Declined(Save, id)) return;
		if (!SonShippingStateRules.CanDecline(order))
			throw new InvalidOperationException(ModText.T("Only scheduled or missed cargo can be cancelled."));
		// Bank orders refund the remaining uncollected value; cash orders record 0.
		long refund = order.Payment == SonPaymentMode.BankAtPurchase ? SonShippingStateRules.RemainingValue(order) : 0;
		// The apply and undo actions are empty. The receipt, which carries the order's Revision,
		// is the only change passed to the transaction.
		SonTransactions.Execute(
			SonTransactions.Receipt(Guid.NewGuid(), id, SonJournalKind.DeliveryRefund, refund, 0,
				-1, 0, "", order.Revision),
			[],
			() => { },
			() => { });
		// When the property has no active delivery or pickup left, its arrival notice is updated
		// through the same call Update uses.
		if (!Save.Deliveries.Any(d => d.PropertyId == order.PropertyId && Active(d))
			&& !Save.Pickups.Any(p => p.PropertyId == order.PropertyId && Active(p)))
			SonShippingNotices.Arrived(order.PropertyId);
		SonShippingContact.Say(ModText.F($"Order {Short(id)} cancelled. Uncollected prepaid value refunded to your bank: {SonShippingRules.Money(refund)}."));
	}

	public static void RetryPickup(Guid id) {
		SonTransactions.RequireReady();
		SonPickup pickup = Save.Pickups.Single(p => p.Id == id);
		if (!Active(pickup)) return;
		// Only a Missed pickup can be retried; Scheduled or Arrived pickups throw.
		if (pickup.Status != SonPickupStatus.Missed)
			throw new InvalidOperationException(ModText.T("This pickup has not missed its window."));
		// Rebooking resets the status, window, warning flag and delay, and increments Revision.
		Replace(pickup with { Status = SonPickupStatus.Scheduled,
			Visit = Save.DeliveriesInstant ? SonShippingRules.InstantVisit(
				SonService.GameMinute, SonService.Settings)
				: SonShippingRules.NextBooking(SonService.GameMinute, SonService.Settings),
			// Collected samples already left the van and may appear again in a new offer.
			Samples = pickup.Samples.Select(s => s.Collected ? s with { Departed = true } : s).ToArray(),
			WarningSent = false, Revision = checked(pickup.Revision + 1), ArrivalDelaySecondsRemaining = 0 });
		TravelChanged();
		SonPickup rebooked = Save.Pickups.Single(p => p.Id == id);
		SonService.NotifyChanged();
		SonShippingContact.Say(ModText.F($"Pickup {Short(id)} rebooked for {PropertyName(rebooked.PropertyId)}. No additional fee.\n")
			+ ArrivalText(rebooked.Visit, rebooked.ArrivalDelaySecondsRemaining));
	}

	public static void CancelPickup(Guid id) {
		SonTransactions.RequireReady();
		SonPickup pickup = Save.Pickups.Single(p => p.Id == id);
		// Inactive pickups return silently, so cancelling twice refunds once.
		if (!Active(pickup)) return;
		// Only the fees for unfulfilled lines are refundable. A partially
		// collected pickup must not erase the earned value of collected samples.
		long refund = SonShippingStateRules.UnfulfilledFees(pickup);
		// The apply action marks the pickup Cancelled; the undo action restores the record
		// captured before the call.
		SonTransactions.Execute(
			SonTransactions.Receipt(Guid.NewGuid(), id, SonJournalKind.PickupRefund, refund, 0,
				-1, 0, "", 0),
			[],
			() => Replace(pickup with { Status = SonPickupStatus.Cancelled, Revision = checked(pickup.Revision + 1) }),
			() => Replace(pickup));
		// A cancelled pickup is no longer active, so its van may be asked to depart.
		RefreshVans();
		SonShippingContact.Say(ModText.F($"Pickup {Short(id)} cancelled. Unfulfilled registration fees refunded: {SonShippingRules.Money(refund)}."));
	}

	/// <summary>
	/// Swaps the record with the same Id in place. An unknown Id gives FindIndex -1, and the list
	/// indexer then throws ArgumentOutOfRangeException.
	/// </summary>
	internal static void Replace(SonDelivery order)
		=> Save.Deliveries[Save.Deliveries.FindIndex(d => d.Id == order.Id)] = order;
	internal static void Replace(SonPickup pickup)
		=> Save.Pickups[Save.Pickups.FindIndex(p => p.Id == pickup.Id)] = pickup;
	/// <summary>
	/// An InvalidOperationException from OrderNumber leaves that record's number null, and it is
	/// tried again on the next pass.
	/// </summary>
	static void RefreshOrderNumbers() {
		foreach (SonDelivery order in Save.Deliveries.Where(d => d.OrderNumber is null).ToArray()) try {
			Replace(order with { OrderNumber = SonService.OrderNumber(order) });
		} catch (InvalidOperationException) { }
		foreach (SonPickup pickup in Save.Pickups.Where(p => p.OrderNumber is null).ToArray()) try {
			Replace(pickup with { OrderNumber = SonService.OrderNumber(pickup) });
		} catch (InvalidOperationException) { }
	}
	/// <summary>
	/// Deliveries are searched before pickups; a record without an order number shows "pending".
	/// </summary>
	internal static string Short(Guid id) => Save.Deliveries.FirstOrDefault(d => d.Id == id)?.OrderNumber
		?? Save.Pickups.FirstOrDefault(p => p.Id == id)?.OrderNumber ?? "pending";
	/// <summary>
	/// Wraps to one day of 1440 minutes. Example: 1510 becomes 70, shown as 01:10.
	/// </summary>
	internal static string Time(long minute) => $"{minute % 1440 / 60:00}:{minute % 60:00}";
	/// <summary>
	/// In instant mode the timing rules are skipped and a fixed sentence is returned.
	/// </summary>
	internal static string ArrivalText(SonVisit visit, double remaining) => Save.DeliveriesInstant
		? ModText.T("Instant delivery is enabled. The van will park as soon as a safe vehicle slot is available.")
		: SonShippingTimeRules.Arrival(visit, SonService.GameMinute, remaining, SonService.Settings);
	/// <summary>
	/// Looks up owned properties first, then the game's PropertyManager, and finally falls back to
	/// the raw id.
	/// </summary>
	internal static string PropertyName(string id) => SonService.Properties().FirstOrDefault(p => p.Id == id)?.Name
		?? Singleton<Il2CppScheduleOne.Property.PropertyManager>.Instance?.GetProperty(id)?.PropertyName ?? id;

	/// <summary>
	/// Resets the same clock state as Loaded and clears every runtime helper; Update stays idle
	/// until Loaded runs again.
	/// </summary>
	public static void Clear() {
		_loaded = false; _lastMinute = -1; _lastDelayTick = -1f; _delayElapsed = 0;
		SonLeftoverBoxes.Clear();
		SonShippingContact.Clear();
		SonShippingNotices.Clear();
		SonVanRuntime.Clear();
		SonTransactions.Clear();
	}
}
