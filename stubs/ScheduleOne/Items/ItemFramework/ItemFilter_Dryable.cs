// Stand-in for Il2CppScheduleOne.ItemFramework.ItemFilter_Dryable: accepts quality items below Heavenly whose ID is registered as dryable.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemFilter_Dryable : ItemFilter
    {
        public static System.Collections.Generic.HashSet<string> DryableItemIDs { get; } = new(StringComparer.Ordinal);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoesItemMatchFilter(ItemInstance instance) => IsItemDryable(instance);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsItemDryable(ItemInstance instance) =>
            instance?.Definition != null && DryableItemIDs.Contains(instance.Definition.ID) &&
            instance.TryCast<QualityItemInstance>() is { Quality: < EQuality.Heavenly };
    }
}
