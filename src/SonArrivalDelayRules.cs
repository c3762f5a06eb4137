/*
 * Lowers the remaining real-time delay of each scheduled delivery and pickup whose arrival minute
 * has come, never below zero. It returns true when any entry changed.
 */
namespace BrateVo;

/// <summary>Counts down the real-time arrival delay of scheduled vans whose window has opened.</summary>
public static class SonArrivalDelayRules {
	public static bool Advance(SonSave save, long gameMinute, double seconds) {
		// A NaN, infinite, zero or negative step changes nothing.
		if (!double.IsFinite(seconds) || seconds <= 0) return false;
		bool changed = false;
		for (int i = 0; i < save.Deliveries.Count; i++) {
			SonDelivery order = save.Deliveries[i];
			if (order.Status != SonDeliveryStatus.Scheduled || order.ArrivalDelaySecondsRemaining <= 0
				|| gameMinute < order.Visit.ArrivalMinute) continue;
			// The entry is written back as a copy. With 5 seconds left, a 2-second step leaves 3
			// and a 7-second step leaves 0.
			save.Deliveries[i] = order with { ArrivalDelaySecondsRemaining = Math.Max(0, order.ArrivalDelaySecondsRemaining - seconds) };
			changed = true;
		}
		for (int i = 0; i < save.Pickups.Count; i++) {
			SonPickup pickup = save.Pickups[i];
			if (pickup.Status != SonPickupStatus.Scheduled || pickup.ArrivalDelaySecondsRemaining <= 0
				|| gameMinute < pickup.Visit.ArrivalMinute) continue;
			save.Pickups[i] = pickup with { ArrivalDelaySecondsRemaining = Math.Max(0, pickup.ArrivalDelaySecondsRemaining - seconds) };
			changed = true;
		}
		return changed;
	}
}
