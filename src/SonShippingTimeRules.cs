/*
 * Builds the player-facing van ETA text from a visit window, the current game minute and the
 * remaining real-time wait, then appends the shipping hours from settings. Game minutes count from
 * zero at 1440 per day, which the clock and day helpers rely on.
 */
namespace BrateVo;

public static class SonShippingTimeRules {
  public static string Arrival(SonVisit visit, long now, double remainingSeconds, SonSettings settings) {
    ArgumentNullException.ThrowIfNull(visit); ArgumentNullException.ThrowIfNull(settings);
    if (now < 0 || !double.IsFinite(remainingSeconds) || remainingSeconds is < 0 or > 3600) throw new ArgumentOutOfRangeException(nameof(remainingSeconds));
    if (now >= visit.DepartureMinute) return ModText.T("This shipping window has ended. A new booking is needed.");
    var wait = Wait(remainingSeconds);
    // Before arrival, the text shows the clock arrival with an optional real-time wait prefix.
    // Once arrival has passed, it shows the remaining wait or "dispatching now".
    var eta = now < visit.ArrivalMinute ? ModText.T("Van ETA: ") + (remainingSeconds > 0 ? ModText.T("about ") + wait + ModText.T(" after ") : "") +
      Clock(visit.ArrivalMinute) + " " + Day(visit.ArrivalMinute, now) + "." :
      remainingSeconds > 0 ? ModText.T("Van ETA: about ") + wait + ModText.T(" of open shipping time remaining.") : ModText.T("Van ETA: dispatching now.");
    // With no real-time wait left and arrival still ahead, the earlier text is replaced by a
    // version labeled as in-game dispatch time.
    if (remainingSeconds == 0 && now < visit.ArrivalMinute) eta = ModText.T("Van ETA: ") + Clock(visit.ArrivalMinute) + " " + Day(visit.ArrivalMinute, now) + ModText.T(" (in-game dispatch time).");
    return eta + ModText.F($" Shipping hours {settings.DeliveryHour:00}:00-{settings.DepartureHour:00}:00; waits pause outside this window.") +
      (settings.AnimateDeliveryVans ? ModText.T(" Driving or a blocked dock can add time.") : ModText.T(" A blocked dock can add time."));
  }
  /// <summary>
  /// For example, minute 1530 gives 1530 % 1440 = 90, shown as 01:30.
  /// </summary>
  static string Clock(long minute) => $"{minute % 1440 / 60:00}:{minute % 60:00}";
  /// <summary>
  /// This compares whole day indices, not elapsed time. Arrival 1500 against now 1400 gives 1 − 0 =
  /// 1, "tomorrow", even though only 100 minutes separate them.
  /// </summary>
  static string Day(long arrival, long now) { var d = arrival / 1440 - now / 1440;
    return d == 0 ? ModText.T("today") : d == 1 ? ModText.T("tomorrow") : ModText.F($"in {d} days"); }
  static string Wait(double seconds) {
    // Seconds are rounded up, so 0.4 shows as "1 real second" and 61.2 becomes 62, shown as "1
    // real minute 2 seconds".
    var t = (int)Math.Ceiling(seconds); var min = t / 60; var sec = t % 60;
    if (min == 0) return ModText.F($"{sec} real second{(sec == 1 ? "" : "s")}");
    var m = ModText.F($"{min} real minute{(min == 1 ? "" : "s")}");
    return sec == 0 ? m : m + ModText.F($" {sec} second{(sec == 1 ? "" : "s")}");
  }
}
