/*
 * Patches the open/close method of a menu type, found by name in any loaded assembly, with a
 * prefix and a postfix that act only when the menu is being opened. A Binding, built once,
 * resolves by reflection every menu and row member the patches touch. It throws if any member is
 * missing or has an unexpected type; the patch is then removed and a warning logged. The prefix
 * syncs rows and passes the filtered properties through Harmony's state argument to the postfix,
 * which loads employees, refreshes rows and sorts. The binding and the Harmony instance are shared
 * static state that Remove clears before unpatching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace BrateVo
{
    // Before HireMe's property menu opens, keep its owned list in step with every owned property and business that has employee
    // capacity, create missing rows and hide cached rows for properties no longer owned. After it has opened, load the employees
    // of properties the game does not list as owned, refresh every row, then sort and refresh the menu.
    internal static class HireMeCompatibility
    {
        /// <summary>
        /// Holds each distinct exception type and message already logged, so a failure that repeats
        /// on every menu open is logged once.
        /// </summary>
        private static readonly HashSet<string> Warnings = new();
        /// <summary>
        /// Resolved once so Ensure attaches, and Remove detaches, exactly these two patch methods.
        /// </summary>
        private static readonly MethodInfo Before = typeof(
            HireMeCompatibility
        ).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)!;
        private static readonly MethodInfo After = typeof(
            HireMeCompatibility
        ).GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic)!;
        /// <summary>
        /// Lookup flags shared by both Required helpers, covering public and non-public instance
        /// members.
        /// </summary>
        private const BindingFlags Fields =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Both are set on setup and cleared together in Remove; the patches do nothing while the
        /// binding is null.
        /// </summary>
        private static Binding? _binding;
        private static Harmony? _harmony;

        internal static void Ensure(Harmony harmony)
        {
            // Repeated calls after a successful setup do nothing; after a failure the binding is
            // null again, so a later call retries.
            if (_binding != null)
                return;
            // Takes the first loaded assembly that defines the menu type; if none does, nothing is
            // patched and no warning is logged.
            Type? type = AppDomain
                .CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("HireMe.UI.HireEmployeeInterface", false))
                .FirstOrDefault(t => t != null);
            if (type == null)
                return;
            try
            {
                // The constructor throws on any missing or mismatched member, so a partly matching
                // menu type is never patched.
                _binding = new Binding(type);
                _harmony = harmony;
                harmony.Patch(
                    _binding.Open,
                    prefix: new HarmonyMethod(Before),
                    postfix: new HarmonyMethod(After)
                );
            }
            catch (Exception error)
            {
                // Clears any half-set state and, if patching itself failed after the binding was
                // built, tries to unpatch.
                Remove();
                Warn(error);
            }
        }

        internal static void Remove()
        {
            // The statics are cleared before unpatching, so the patches stop acting even if an
            // unpatch call throws.
            Harmony? harmony = _harmony;
            Binding? binding = _binding;
            _harmony = null;
            _binding = null;
            if (harmony != null && binding != null)
                foreach (MethodInfo patch in new[] { Before, After })
                    try
                    {
                        // Each patch is removed in its own try, so a failure on one still lets the
                        // other be removed.
                        harmony.Unpatch(binding.Open, patch);
                    }
                    catch (Exception error)
                    {
                        Warn(error);
                    }
        }

        private static void Warn(Exception error)
        {
            // Errors from reflected calls arrive wrapped in TargetInvocationException; the inner
            // exception carries the useful type and message.
            Exception actual =
                error is TargetInvocationException target ? target.InnerException ?? target : error;
            if (Warnings.Add(actual.GetType().Name + ": " + actual.Message))
                BrateVoMod.Log.Warning(
                    "HireMe property menu refresh unavailable: " + actual.Message
                );
        }

        /// <summary>
        /// Harmony binds __0 to the patched method's bool argument, the requested open state.
        /// __state stays null when closing or on failure, which makes Postfix skip.
        /// </summary>
        private static void Prefix(
            object __instance,
            bool __0,
            out Property[]? __state
        )
        {
            __state = null;
            if (!__0 || _binding == null)
                return;
            try
            {
                __state = _binding.Prepare(__instance);
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        private static void Postfix(object __instance, Property[]? __state)
        {
            if (__state == null || _binding == null)
                return;
            try
            {
                _binding.Finish(__instance, __state);
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        /// <summary>
        /// Reflection handles for one menu type, validated at construction so Prepare, Finish and
        /// RefreshRow can cast field values without checking member types again.
        /// </summary>
        private sealed class Binding
        {
            private readonly FieldInfo _containers;
            private readonly FieldInfo _assignments;
            private readonly FieldInfo _owned;
            private readonly FieldInfo _prefab;
            private readonly FieldInfo _scroll;
            private readonly FieldInfo _payment;
            private readonly PropertyInfo _total;
            private readonly PropertyInfo _employees;
            private readonly MethodInfo _create;
            private readonly MethodInfo _load;
            private readonly MethodInfo _sort;
            private readonly MethodInfo _refresh;
            private readonly MethodInfo _label;
            private readonly MethodInfo _count;
            internal readonly MethodInfo Open;

            internal Binding(Type type)
            {
                Open = Required(type, "SetIsOpen", new[] { typeof(bool) });
                _create = Required(
                    type,
                    "CreatePropertyContainer",
                    new[] { typeof(Property) }
                );
                _load = Required(type, "LoadCurrentEmployees", new[] { typeof(Property) });
                _sort = Required(type, "SortProperties", Type.EmptyTypes);
                _refresh = Required(type, "RefreshUI", Type.EmptyTypes);
                _containers = Required(type, "propertyContainers");
                _assignments = Required(type, $"newPropertyAssignments");
                _owned = Required(type, "ownedProperties");
                _prefab = Required(type, "propertyContainerPrefab");
                _scroll = Required(type, "scrollablePropertyContainer");
                _payment = Required(type, "isHandlingPayment");
                // The row type is the second generic argument of the container dictionary, whose
                // key must be Property.
                Type[] items = _containers.FieldType.GetGenericArguments();
                if (
                    Open.ReturnType != typeof(void)
                    || !typeof(IDictionary).IsAssignableFrom(_containers.FieldType)
                    || !typeof(IDictionary).IsAssignableFrom(_assignments.FieldType)
                    || items.Length != 2
                    || items[0] != typeof(Property)
                    || _owned.FieldType != typeof(HashSet<Property>)
                    || _payment.FieldType != typeof(bool)
                )
                    throw new NotSupportedException(
                        "This HireMe menu uses an unsupported property layout."
                    );
                Type row = items[1];
                if (!typeof(Component).IsAssignableFrom(row))
                    throw new NotSupportedException(
                        $"HireMe property row is not a Unity component."
                    );
                const BindingFlags flags =
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                // The row counters must be writable int properties because RefreshRow sets them
                // directly from capacity and assignment counts.
                _total =
                    row.GetProperty("total", flags)
                    ?? throw new MissingMemberException(row.FullName!, "total");
                _employees =
                    row.GetProperty("employees", flags)
                    ?? throw new MissingMemberException(row.FullName!, "employees");
                if (
                    _total.PropertyType != typeof(int)
                    || !_total.CanWrite
                    || _employees.PropertyType != typeof(int)
                    || !_employees.CanWrite
                )
                    throw new NotSupportedException(
                        $"This HireMe menu uses unsupported property counters."
                    );
                _label =
                    row.GetMethod(
                        "SetPropertyText",
                        flags,
                        null,
                        new[] { typeof(string) },
                        null
                    )
                    ?? throw new MissingMethodException(
                        row.FullName!,
                        "SetPropertyText"
                    );
                _count =
                    row.GetMethod("UpdateCountText", flags, null, Type.EmptyTypes, null)
                    ?? throw new MissingMethodException(row.FullName!, "UpdateCountText");
            }

            internal Property[]? Prepare(object menu)
            {
                // Returns null, so Postfix does nothing, while a payment is being handled or any
                // needed menu field is unset or holds a destroyed Unity object. The extra null
                // checks after the type patterns catch destroyed objects, which Unity compares
                // equal to null.
                if (
                    _payment.GetValue(menu) is true
                    || Property.OwnedProperties == null
                    || _prefab.GetValue(menu) is not GameObject prefab
                    || prefab == null
                    || _scroll.GetValue(menu) is not Transform scroll
                    || scroll == null
                    || _containers.GetValue(menu) is not IDictionary containers
                    || _owned.GetValue(menu) is not HashSet<Property> owned
                )
                    return null;
                // Candidates come from three game lists; the property and business lists may be
                // null and then contribute nothing.
                Property[] current = Property.OwnedProperties.ToArray();
                Property[] gameplay = Property.Properties?.ToArray() ?? Array.Empty<Property>();
                Business[] businesses =
                    Business.Businesses?.ToArray() ?? Array.Empty<Business>();
                // Keeps owned entries with at least one employee slot and merges duplicates by
                // native pointer. For example, an owned business with capacity 4 found in both the
                // owned list and the business list yields one entry.
                Property[] modded = current
                    .Concat(gameplay)
                    .Concat(businesses.Cast<Property>())
                    .Where(p =>
                        p != null && p.IsOwned && p.EmployeeCapacity > 0
                    )
                    .DistinctBy(p => p.Pointer)
                    .ToArray();
                // Pointers are compared instead of the wrappers, since one game object can be
                // reached through different managed references.
                HashSet<nint> live = modded.Select(p => p.Pointer).ToHashSet();
                // Drops null entries and entries whose pointer is not in the filtered list, then
                // adds every filtered entry.
                _ = owned.RemoveWhere(p => p == null || !live.Contains(p.Pointer));
                foreach (Property property in modded)
                    _ = owned.Add(property);
                // Hide cached rows for properties that are no longer owned.
                foreach (DictionaryEntry entry in containers)
                    if (
                        entry.Key is Property property
                        && entry.Value is Component component
                        && component != null
                        && !live.Contains(property.Pointer)
                    )
                        component.gameObject.SetActive(false);
                foreach (Property property in modded)
                {
                    // A row is created when the dictionary has none for the property or holds a
                    // destroyed component.
                    if (
                        !containers.Contains(property)
                        || containers[property] is not Component component
                        || component == null
                    )
                        _ = _create.Invoke(menu, new object[] { property });
                    // RefreshRow also reactivates rows that were hidden on an earlier open.
                    RefreshRow(menu, property);
                }
                // The array becomes Postfix's state; it is non-null even when empty, so Finish
                // still sorts and refreshes.
                return modded;
            }

            internal void Finish(object menu, Property[] properties)
            {
                // Pointers of the properties the game itself lists as owned; employees are loaded
                // only for the others, which came from the property and business lists.
                HashSet<nint> cached = (Property.OwnedProperties?.ToArray() ?? Array.Empty<Property>())
                    .Where(p => p != null)
                    .Select(p => p.Pointer)
                    .ToHashSet();
                foreach (Property property in properties)
                {
                    if (!cached.Contains(property.Pointer))
                        _ = _load.Invoke(menu, new object[] { property });
                    RefreshRow(menu, property);
                }
                // Sorting and the menu refresh run after every row is updated and after the
                // patched method itself has run.
                _ = _sort.Invoke(menu, null);
                _ = _refresh.Invoke(menu, null);
            }

            private void RefreshRow(object menu, Property property)
            {
                // Does nothing when the property has no row or its row component is destroyed.
                if (
                    _containers.GetValue(menu) is not IDictionary containers
                    || !containers.Contains(property)
                    || containers[property] is not { } row
                    || row is not Component component
                    || component == null
                )
                    return;
                // For any row past the guard, capacity is written, but the employee count is
                // written only when the assignment map yields a collection for the property;
                // otherwise the row keeps its previous count. For example, capacity 5 with two
                // assigned gives total 5 and employees 2.
                _total.SetValue(row, property.EmployeeCapacity);
                if (
                    _assignments.GetValue(menu) is IDictionary all
                    && all[property] is ICollection occupants
                )
                    _employees.SetValue(row, occupants.Count);
                _ = _label.Invoke(component, new object[] { property.PropertyName });
                _ = _count.Invoke(component, null);
                component.gameObject.SetActive(true);
            }

            /// <summary>
            /// Both overloads throw with the type and member name, which Warn reports when building
            /// the binding fails.
            /// </summary>
            private static FieldInfo Required(Type type, string name) =>
                type.GetField(name, Fields)
                ?? throw new MissingFieldException(type.FullName!, name);

            private static MethodInfo Required(
                Type type,
                string name,
                Type[] arguments
            ) =>
                type.GetMethod(name, Fields, null, arguments, null)
                ?? throw new MissingMethodException(type.FullName!, name);
        }
    }
}
