/*
 * Lazily yields every buildable item of type T placed on any property or business. Each item
 * appears at most once, and inactive items are left out unless asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Property;

namespace BrateVo;

internal static class StationRegistry
{
    internal static IEnumerable<T> Items<T>(bool includeInactive = false) where T : BuildableItem
    {
        var propertyArray = Property.Properties?.ToArray();
        var businessArray = Business.Businesses?.ToArray();
        // A null property or business list counts as empty, and businesses are cast to Property so
        // that one loop covers both.
        var properties = (propertyArray != null ? (Property[])propertyArray : Array.Empty<Property>())
            .Concat((businessArray != null ? (Business[])businessArray : Array.Empty<Business>()).Cast<Property>());
        HashSet<int> visited = [];
        foreach (var property in properties)
        {
            if (property == null || property.BuildableItems == null) continue;
            foreach (var item in property.BuildableItems.ToArray())
            {
                if (item == null || item.isGhost || !item.Initialized || item.IsDestroyed) continue;
                // The instance-id set stops an item listed under more than one property from being
                // yielded twice.
                if (!visited.Add(item.GetInstanceID()) || (!includeInactive && !item.gameObject.activeInHierarchy)) continue;
                // TryCast filters out items that are not of type T.
                var candidate = item.TryCast<T>();
                if (candidate != null) yield return candidate;
            }
        }
    }
}
