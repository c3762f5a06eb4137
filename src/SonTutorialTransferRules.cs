namespace BrateVo;

/// <summary>
/// Pure decision logic for tutorial item transfers. A move counts only when the total of
/// the matching item is unchanged; a received slot must gain, while a source slot must
/// lose and, when required, end up empty.
/// </summary>
internal static class SonTutorialTransferRules
{
    internal readonly record struct Item(long Slot, string Id, int Quality, int Quantity);

    internal static bool Moved(
        IReadOnlyList<Item> before,
        IReadOnlyList<Item> after,
        long slot,
        bool received,
        bool emptyRequired = true)
    {
        var target = (received ? after : before).FirstOrDefault(s => s.Slot == slot);
        // FirstOrDefault yields a default Item when the slot is absent, so slot 0 doubles as "not
        // found".
        if (target.Slot == 0
            || target.Quantity <= 0
            || string.IsNullOrEmpty(target.Id))
            return false;

        // Duplicate entries for one slot count once, using the first.
        long Total(IEnumerable<Item> items, long? at = null)
            => items.Where(s => s.Id == target.Id && s.Quality == target.Quality
                                && (!at.HasValue || s.Slot == at.Value))
                    .DistinctBy(s => s.Slot).Sum(s => (long)s.Quantity);
        // Any change in the overall total means items appeared or vanished rather than moved.
        if (Total(before) != Total(after)) return false;

        var delta = Total(after, slot) - Total(before, slot);
        return received
            ? delta > 0
            : delta < 0 && (!emptyRequired || Total(after, slot) == 0);
    }
}
