using System;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;

namespace BrateVo
{
    // A SON station kept in storage shows the packed box of the mixing station it was cloned from.
    internal static class StationStorageVisuals
    {
        /// <summary>
        /// Fills StoredItem only where it is still null, so repeated calls change nothing. It does
        /// nothing when the mixing station item is absent.
        /// </summary>
        internal static void Ensure()
        {
            if (!Registry.ItemExists("mixingstation")) return;
            var donor = GeneticsItems.Get("mixingstation").TryCast<StorableItemDefinition>()?.StoredItem;
            if (donor == null) return;
            foreach (var id in SonOnatorDeliveryCommand.Stations.Where(s => s.StartsWith("strainonator.", StringComparison.Ordinal)))
            {
                if (!Registry.ItemExists(id)) continue;
                var station = GeneticsItems.Get(id).TryCast<StorableItemDefinition>();
                if (station != null && station.StoredItem == null) station.StoredItem = donor;
            }
        }
    }
}
