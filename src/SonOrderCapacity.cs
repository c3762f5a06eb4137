/*
 * Computes the largest orderable quantity of an item from its stack limit and the slot count of
 * the "veeper" vehicle prefab's storage, passing both to SonShippingRules.MaximumOrderQuantity.
 */
namespace BrateVo;

using System.Linq;
using Il2CppScheduleOne.Vehicles;

internal static class SonOrderCapacity
{
    internal static int ForItem(string id)
    {
        var item = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(id)
            ?? throw new System.InvalidOperationException(ModText.T("Shipping item is unavailable: ") + id);
        var prefab = Il2CppScheduleOne.DevUtilities.NetworkSingleton<VehicleManager>
            .Instance?.VehiclePrefabs.ToArray()
            .FirstOrDefault(v => string.Equals(v.VehicleCode, "veeper", System.StringComparison.OrdinalIgnoreCase));
        // With no manager, prefab or storage the slot count becomes 0; only a missing item throws.
        var storage = prefab?.Storage ?? prefab?.GetComponentInChildren<Il2CppScheduleOne.Storage.StorageEntity>(true);
        return SonShippingRules.MaximumOrderQuantity(storage?.SlotCount ?? 0, item.StackLimit);
    }
}
