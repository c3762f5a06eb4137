/*
 * Runs one shipping van per property. TrySpawn spawns a native land vehicle at a loading dock,
 * either driving it in from a hidden access point or placing it directly. It takes over the dock,
 * repaints the van and registers it in static maps keyed by property ID and native slot pointer.
 * TickTravel, called repeatedly, moves the van through its states: drive queued, navigating,
 * parking check, parked, departing, disposed. Once parked, Refresh lays cargo and retained samples
 * into the storage slots, and Verify checks those slots against the tracked expectations.
 * BeginDeparture empties the van, releases the dock and drives back out, or disposes the van when
 * there is no access point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using UnityEngine;

namespace BrateVo;

internal sealed partial class SonVanRuntime : IDisposable
{
    /// <summary>
    /// Compared case-insensitively with each prefab's VehicleCode in TrySpawn to pick the vehicle
    /// to spawn.
    /// </summary>
    internal const string VehicleCode = "veeper";

    /// <summary>
    /// True only while TrySpawn runs; the finally block resets it on every early return and on
    /// every exception.
    /// </summary>
    internal static bool Spawning { get; private set; }

    /// <summary>
    /// Slot pointer mapped to the delivery order, cargo line index and quantity that Refresh wrote
    /// into that slot; Verify rebuilds the expected item from this entry.
    /// </summary>
    private readonly Dictionary<nint, CargoSlot> _cargo = new();
    /// <summary>
    /// Slot pointer mapped to the submitted item expected in that slot, filled by TrackSubmitted or
    /// from restored snapshots in Refresh.
    /// </summary>
    private readonly Dictionary<nint, ItemInstance> _samples = new();
    /// <summary>
    /// Material copies made by ApplyLivery; Dispose destroys them only when every cleanup step
    /// succeeded.
    /// </summary>
    private readonly List<Material> _materials = [];
    private bool _disposed;
    /// <summary>
    /// Key of the manifest last laid out by Refresh; setting it to null forces the next Refresh to
    /// rebuild every slot.
    /// </summary>
    private string? _manifestKey;
    private readonly LoadingDock _dock;
    /// <summary>
    /// The dock's original input and output lists and accepting flag, captured before
    /// BlockEmployeeTransfers replaces them, so that RestoreDock can put them back.
    /// </summary>
    private readonly Il2CppSystem.Collections.Generic.List<ItemSlot> _dockInputs;
    private readonly Il2CppSystem.Collections.Generic.List<ItemSlot> _dockOutputs;
    private readonly bool _dockAccepting;
    /// <summary>
    /// True between BlockEmployeeTransfers and RestoreDock, which makes the restore run at most
    /// once per block.
    /// </summary>
    private bool _dockConfigured;
    internal readonly LandVehicle Vehicle;
    internal readonly string PropertyId;
    private SonVanParking.Choice? _parking;
    /// <summary>
    /// Set only when the van drives in; departure drives back to this point, and without it
    /// BeginDeparture disposes the van in place.
    /// </summary>
    private Vector3? _access;
    private Vector3 _destination;
    /// <summary>
    /// _parked and _departing together decide ReadyForCargo; _driving is set only after Navigate
    /// was called, so StopDrive stops the agent only in that case.
    /// </summary>
    private bool _parked;
    private bool _departing;
    private bool _pendingDrive;
    private bool _driving;
    private bool _leaveWhenClosed;
    /// <summary>
    /// Latest visit departure minute among the deliveries and pickups in the last Refresh, used to
    /// decide whether to wait for an open storage menu.
    /// </summary>
    private long _visitDepartureMinute;
    /// <summary>
    /// _startAfter, _deadline and _nextParkingCheck are Unity Time.time values in seconds.
    /// </summary>
    private float _startAfter;
    private float _deadline;
    private float _nextParkingCheck;
    /// <summary>
    /// Raised by each new drive and by StopDrive; a navigation callback that captured an older
    /// value is ignored.
    /// </summary>
    private int _driveGeneration;
    /// <summary>
    /// Keeps a reference to the delegate passed to Navigate until StopDrive clears it.
    /// </summary>
    private VehicleAgent.NavigationCallback? _navigationCallback;
    private VehicleAgent.ENavigationResult? _navigationResult;

    /// <summary>
    /// Copies the storage's slot list into a new array on every access.
    /// </summary>
    internal ItemSlot[] NativeSlots => Vehicle.Storage.ItemSlots.ToArray();
    /// <summary>
    /// Picks the last free slot, so samples fill from the end while Refresh writes cargo from the
    /// front; it throws when every slot is cargo, a tracked sample or occupied.
    /// </summary>
    internal ItemSlot SampleSlot =>
        NativeSlots.LastOrDefault(IsSampleInput) ??
        throw new InvalidOperationException(ModText.T("The van has no empty prototype slot. Collect cargo before submitting another sample."));

    internal bool IsSampleInput(ItemSlot slot) =>
        !_cargo.ContainsKey(slot.Pointer) && !_samples.ContainsKey(slot.Pointer) && slot.ItemInstance is null;

    /// <summary>
    /// Add throws if the slot is already tracked; clearing the key makes the next Refresh rebuild
    /// the layout.
    /// </summary>
    internal void TrackSubmitted(ItemSlot slot, ItemInstance item)
    {
        _samples.Add(slot.Pointer, item);
        _manifestKey = null;
    }

    internal static IEnumerable<SonVanRuntime> All => Vans.Values;
    internal static SonVanRuntime? Find(string property) => Vans.GetValueOrDefault(property);
    internal static bool Owns(ItemSlot? slot) => slot is not null && Slots.ContainsKey(slot.Pointer);
    /// <summary>
    /// Matches by native pointer, so a different managed wrapper of the same vehicle still counts.
    /// </summary>
    internal static bool Owns(LandVehicle vehicle) =>
        vehicle != null && Vans.Values.Any(v => v.Vehicle.Pointer == vehicle.Pointer);
    internal static SonVanRuntime? For(ItemSlot? slot) =>
        slot is null ? null : Slots.GetValueOrDefault(slot.Pointer);
    /// <summary>
    /// Returns the first registered van whose storage is open, or null.
    /// </summary>
    internal static SonVanRuntime? OpenVan => Vans.Values.FirstOrDefault(v =>
        v.Vehicle != null && (v.Vehicle.Storage?.IsOpened ?? false));
    internal CargoSlot? Cargo(ItemSlot slot) => _cargo.GetValueOrDefault(slot.Pointer);

    /// <summary>
    /// Throws when the storage has fewer than two slots or holds anything; TrySpawn catches this
    /// and destroys the spawned vehicle directly, because the runtime was never assigned.
    /// </summary>
    private SonVanRuntime(string property, LoadingDock dock, LandVehicle vehicle)
    {
        PropertyId = property;
        _dock = dock;
        Vehicle = vehicle;
        // The dock state is captured before any change, so RestoreDock later writes back the
        // values the dock had at spawn time.
        _dockInputs = dock.InputSlots;
        _dockOutputs = dock.OutputSlots;
        _dockAccepting = dock.IsAcceptingItems;
        if (vehicle.Storage == null || vehicle.Storage.ItemSlots.Count < 2)
        {
            throw new InvalidOperationException(ModText.T("Native van storage is unavailable."));
        }

        if (NativeSlots.Any(s => s.Quantity != 0))
        {
            throw new InvalidOperationException(ModText.T("The new shipping van was not empty."));
        }
    }

    /// <summary>
    /// Line is an index into the delivery's Cargo array; Quantity is the amount placed in this one
    /// slot.
    /// </summary>
    internal sealed record CargoSlot(SonVanRuntime Van, ItemSlot Slot, Guid OrderId, int Line, int Quantity);
    /// <summary>
    /// Van is non-null only when Reason is None.
    /// </summary>
    internal sealed record Arrival(SonVanRuntime? Van, SonArrivalBlockReason Reason);

    /// <summary>
    /// Checks ownership, dock, vehicle manager, prefab and parking in order, and returns the first
    /// failure as a reason. Only after that does it spawn, register, configure and hand the van to
    /// driving or parking. With immediate set, it skips the retry wait and the drive from the
    /// access point.
    /// </summary>
    internal static Arrival TrySpawn(string propertyId, bool immediate = false)
    {
        // RetryAfter is set by TravelFailed; until that time passes, the property reports
        // RouteBlocked without attempting a spawn.
        if (!immediate && RetryAfter.TryGetValue(propertyId, out float retryAfter) && Time.time < retryAfter)
        {
            return new(null, SonArrivalBlockReason.RouteBlocked);
        }

        LandVehicle? spawned = null;
        SonVanRuntime? runtime = null;
        // If an exception occurs after a check returned None, the catch maps None back to this
        // default; for example, a failure in ApplyLivery is reported as NativeSetupFailure.
        SonArrivalBlockReason reason = SonArrivalBlockReason.NativeSetupFailure;
        Spawning = true;
        try
        {
            if (!SonService.Properties().Any(p => p.Id == propertyId))
            {
                return new(null, SonArrivalBlockReason.PropertyNotOwned);
            }

            Property? property = Singleton<PropertyManager>.Instance?.GetProperty(propertyId);
            if (property?.LoadingDocks is null)
            {
                return new(null, SonArrivalBlockReason.NoLoadingDock);
            }

            if (!NetworkSingleton<VehicleManager>.InstanceExists)
            {
                return new(null, reason);
            }

            VehicleManager manager = NetworkSingleton<VehicleManager>.Instance;
            LandVehicle? prefab = manager.VehiclePrefabs.ToArray().FirstOrDefault(v =>
                string.Equals(v.VehicleCode, VehicleCode, StringComparison.OrdinalIgnoreCase));
            if (prefab == null)
            {
                return new(null, reason);
            }

            // Choose writes its own failure reason through the out parameter.
            SonVanParking.Choice? parking = SonVanParking.Choose(property, prefab, out reason);
            if (parking is null)
            {
                return new(null, reason);
            }

            LoadingDock dock = parking.Dock;
            // Checks the chosen spot with no vehicle yet, before anything is spawned.
            reason = SonVanParking.BlockReason(parking, null);
            if (reason != SonArrivalBlockReason.None)
            {
                return new(null, reason);
            }

            // Null when immediate, when van animation is off, or when the access point is missing
            // or unusable; the van then spawns directly on the parking spot.
            Transform? access = immediate ? null : TravelAccess(parking);
            if (access != null && !SonVanParking.VehicleClear(prefab, access.position, access.rotation))
            {
                return new(null, SonArrivalBlockReason.RouteBlocked);
            }

            spawned = manager.SpawnAndReturnVehicle(
                prefab.VehicleCode,
                access != null ? access.position : parking.Position,
                access != null ? access.rotation : parking.Rotation,
                false);
            if (spawned == null)
            {
                throw new InvalidOperationException(ModText.T("Native van spawn returned no vehicle."));
            }

            // Excluded from saving right after spawning; Dispose reverses this with false.
            SonVanPersistence.Exclude(spawned, true);

            runtime = new SonVanRuntime(propertyId, dock, spawned);
            runtime._parking = parking;
            if (access != null)
            {
                runtime._access = access.position;
            }

            // Registered before configuration so that Dispose, if a later step throws, finds and
            // removes these entries; Add throws if the property already has a van.
            Vans.Add(propertyId, runtime);
            foreach (ItemSlot slot in runtime.NativeSlots)
            {
                Slots.Add(slot.Pointer, runtime);
            }

            spawned.name = "SON_Shipping_" + propertyId;
            spawned.Storage.AccessSettings = StorageEntity.EAccessSettings.Closed;
            spawned.Storage.StorageEntityName = "Son's Shipping";
            spawned.Storage.StorageEntitySubtitle = ModText.T("Cargo / prototype pickup");
            // Rechecks the spot, now passing the spawned vehicle, because the dock or spot can
            // change between the first check and the spawn.
            reason = SonVanParking.BlockReason(parking, spawned);
            if (reason != SonArrivalBlockReason.None)
            {
                throw new InvalidOperationException(ModText.T("The loading dock or parking spot became occupied or reserved during arrival."));
            }

            // Only after the recheck passes does the van take the dock and hide the dock's slots
            // from employees.
            dock.SetStaticOccupant(spawned);
            runtime.BlockEmployeeTransfers();
            spawned.SetVisible(true);
            spawned.GetComponentInChildren<StorageDoorAnimation>()?.OverrideState(false);
            runtime.ApplyLivery();
            // With an access point, the van drives to the parking spot; otherwise it is parked at
            // once.
            if (access != null)
            {
                runtime.QueueDrive(parking.Position, false);
            }
            else
            {
                BrateVoMod.Log.Msg("Son's Shipping: driving disabled or no usable road access at " + propertyId + "; using dock arrival.");
                runtime.FinishParking();
            }

            return new(runtime, SonArrivalBlockReason.None);
        }
        catch (Exception ex)
        {
            // If the runtime was built, Dispose undoes everything including destroying the
            // vehicle; otherwise only the spawned vehicle is destroyed. Cleanup errors go to
            // SonTransactions.Fail.
            BrateVoMod.Log.Warning("Son's Shipping could not use this dock: " + ex.Message);
            try
            {
                if (runtime is not null)
                {
                    runtime.Dispose();
                }
                else if (spawned != null)
                {
                    spawned.DestroyVehicle();
                }
            }
            catch (Exception cleanup)
            {
                SonTransactions.Fail("Failed arrival cleanup: " + cleanup.Message);
            }

            return new(null, reason == SonArrivalBlockReason.None ? SonArrivalBlockReason.NativeSetupFailure : reason);
        }
        finally
        {
            Spawning = false;
        }
    }

    /// <summary>
    /// Compares each native slot with exactly one expectation: tracked cargo, a tracked sample, or
    /// empty. It reports through SonTransactions.Fail and throws on the first mismatch. Single
    /// throws if the order is missing or duplicated in the save.
    /// </summary>
    internal void Verify()
    {
        if (_disposed)
        {
            return;
        }

        if (Vehicle == null || Vehicle.Storage == null)
        {
            Dispose();
            return;
        }

        foreach (ItemSlot slot in NativeSlots)
        {
            if (_cargo.TryGetValue(slot.Pointer, out CargoSlot? expected))
            {
                // The expected cargo item is rebuilt from the delivery line's definition with the
                // quantity recorded for this slot.
                ItemDefinition? definition = Registry.GetItem<ItemDefinition>(SonService.Save.Deliveries
                    .Single(d => d.Id == expected.OrderId).Cargo[expected.Line].ItemId);
                ItemInstance? instance = definition?.GetDefaultInstance(expected.Quantity);
                if (!SonTransactions.Same(slot.ItemInstance, instance))
                {
                    SonTransactions.Fail("Native van cargo changed outside a validated transfer. Saving is blocked.");
                    throw new InvalidDataException(ModText.T("Unaccounted shipping cargo mutation."));
                }
            }
            else if (_samples.TryGetValue(slot.Pointer, out ItemInstance? submitted))
            {
                if (!SonTransactions.Same(slot.ItemInstance, submitted))
                {
                    SonTransactions.Fail("A submitted prototype changed outside its shipping transaction. Saving is blocked.");
                    throw new InvalidDataException(ModText.T("Unaccounted submitted sample mutation."));
                }
            }
            else if (slot.ItemInstance is not null)
            {
                SonTransactions.Fail("Unrecognized items appeared in the shipping van. Saving is blocked.");
                throw new InvalidDataException(ModText.T("Unaccounted sample deposit."));
            }
        }
    }

    /// <summary>
    /// Does nothing unless the van is parked and not leaving, and no transaction is running. It
    /// rebuilds the slots only when the set of collectible deliveries, pickups or retained samples
    /// has changed, as detected by the key.
    /// </summary>
    internal void Refresh()
    {
        if (!ReadyForCargo || SonTransactions.Busy)
        {
            return;
        }

        SonDelivery[] manifest = SonService.Save.Deliveries.Where(d =>
            SonShipping.Active(d) &&
            d.PropertyId == PropertyId &&
            d.Status == SonDeliveryStatus.Arrived &&
            SonShippingRules.CanCollect(d.Visit, SonService.GameMinute)).ToArray();
        SonPickup[] pickups = SonService.Save.Pickups
            .Where(p => p.PropertyId == PropertyId && p.Status == SonPickupStatus.Arrived
                && SonShippingRules.CanCollect(p.Visit, SonService.GameMinute)).ToArray();
        SonRetainedSample[] samples = SonSubmittedSampleRules.Retained(SonService.Save, PropertyId, SonService.GameMinute);
        long[] departures = manifest.Select(d => d.Visit.DepartureMinute)
            .Concat(pickups.Select(p => p.Visit.DepartureMinute)).ToArray();
        // The departure minute is left unchanged when nothing is collectible.
        if (departures.Length != 0)
        {
            _visitDepartureMinute = departures.Max();
        }

        // Key format is delivery ids with revisions, then pickup ids with revisions, then sample
        // receipt ids, for example "d1:2|d2:1/p1:4/r1". A revision bump on any entry changes the
        // key and forces a rebuild.
        string key =
            string.Join("|", manifest.Select(d => $"{d.Id:N}:{d.Revision}")) + "/" +
            string.Join("|", pickups.Select(p => $"{p.Id:N}:{p.Revision}")) + "/" +
            string.Join("|", samples.Select(s => s.ReceiptId));
        if (_manifestKey == key)
        {
            return;
        }

        // Pending transfers for this van are cancelled before its slots are rewritten.
        SonVanTransfers.CancelFor(this);
        ItemSlot[] slots = NativeSlots;
        if (samples.Length > slots.Length)
        {
            throw new InvalidDataException(ModText.T("Submitted prototypes exceed van storage capacity."));
        }

        // Every snapshot is restored and checked against its receipt before any slot is touched,
        // so a bad snapshot throws while the old layout is still in place.
        ItemInstance[] restoredSamples = [.. samples.Select(sample =>
        {
            if (Singleton<LoadManager>.Instance.GetItemLoader(sample.Snapshot.DataType)?.LoadItem(sample.Snapshot.Json) is not ItemInstance item)
            {
                throw new InvalidDataException(ModText.T("A submitted prototype could not be restored."));
            }

            if (item.Definition.ID != sample.ItemId || item.Quantity != sample.Quantity)
            {
                throw new InvalidDataException(ModText.T("Submitted prototype snapshot differs from its receipt."));
            }

            return item;
        })];
        SonTransactions.WriteSlots(() =>
        {
            // Tracking is cleared and every slot is unlocked and emptied first; the layout is then
            // written from scratch.
            _cargo.Clear();
            _samples.Clear();
            foreach (ItemSlot slot in slots)
            {
                slot.SetIsAddLocked(false);
                slot.SetIsRemovalLocked(false);
                SonTransactions.Put(slot, null);
            }

            for (int i = 0; i < restoredSamples.Length; i++)
            {
                // Restored samples go in reverse from the last slot: sample 0 goes into the last
                // slot, and each one is locked against adding and removal.
                ItemSlot slot = slots[slots.Length - 1 - i];
                SonTransactions.Put(slot, restoredSamples[i]);
                _samples.Add(slot.Pointer, restoredSamples[i]);
                slot.SetIsAddLocked(true);
                slot.SetIsRemovalLocked(true);
            }

            // One empty slot is kept free for a sample while a pickup is pending. For example, 8
            // slots, 2 samples and a pickup leave 5 slots for cargo.
            int capacity = slots.Length - restoredSamples.Length - (HasPickup ? 1 : 0);
            int written = 0;
            foreach (SonDelivery delivery in manifest)
            {
                // Each line is split into stacks of at most StackLimit. For example, 45 remaining
                // with a limit of 20 gives 20, 20 and 5 in three slots. Writing stops at capacity,
                // and leftover quantity is not placed.
                for (int line = 0; line < delivery.Cargo.Length && written < capacity; line++)
                {
                    int remaining = delivery.Cargo[line].Remaining;
                    ItemDefinition definition = Registry.GetItem<ItemDefinition>(delivery.Cargo[line].ItemId)
                        ?? throw new InvalidOperationException(ModText.T("A shipping item definition is missing. Wait for the item registry to finish loading."));
                    if (definition.StackLimit < 1)
                    {
                        throw new InvalidOperationException(ModText.T("Shipping item has no valid stack size."));
                    }
                    while (remaining > 0 && written < capacity)
                    {
                        int quantity = Math.Min(remaining, definition.StackLimit);
                        ItemSlot slot = slots[written++];
                        SonTransactions.Put(slot, definition.GetDefaultInstance(quantity));
                        _cargo.Add(slot.Pointer, new(this, slot, delivery.Id, line, quantity));
                        remaining -= quantity;
                    }
                }
            }

            foreach (ItemSlot slot in slots)
            {
                // Adding is allowed only in free slots while a pickup is pending; removal is
                // locked everywhere except cargo slots, so only cargo can be taken out.
                slot.SetIsAddLocked(!HasPickup || !IsSampleInput(slot));
                if (!_cargo.ContainsKey(slot.Pointer))
                {
                    slot.SetIsRemovalLocked(true);
                }
            }
        });
        // The subtitle mentions prototypes when a pickup is pending or samples are held.
        Vehicle.Storage.StorageEntitySubtitle = HasPickup || samples.Length != 0
            ? ModText.T("Cargo | prototypes")
            : "Cargo";
        _manifestKey = key;
    }

    /// <summary>
    /// Needs a parked van and an arrived, collectible pickup at this property that still has an
    /// uncollected sample.
    /// </summary>
    internal bool HasPickup => ReadyForCargo && SonService.Save.Pickups.Any(p =>
        p.PropertyId == PropertyId && p.Status == SonPickupStatus.Arrived && p.Samples.Any(s => !s.Collected) &&
        SonShippingRules.CanCollect(p.Visit, SonService.GameMinute));

    /// <summary>
    /// Also requires that the item's definition ID matches an uncollected sample of such a pickup,
    /// and that the quantity is positive.
    /// </summary>
    internal bool AcceptsSample(ItemInstance? item) =>
        item is not null && item.Quantity > 0 && HasPickup && SonService.Save.Pickups.Any(p =>
            p.PropertyId == PropertyId && p.Status == SonPickupStatus.Arrived && SonShippingRules.CanCollect(p.Visit, SonService.GameMinute) &&
            p.Samples.Any(s => !s.Collected && s.ItemId == item.Definition.ID));

    // While the SON van holds the dock, employees see no dock slots and the dock takes no items.
    internal void BlockEmployeeTransfers()
    {
        // Skipped after disposal. New empty lists are assigned instead of clearing the existing
        // ones, so the original lists captured in the constructor stay intact for RestoreDock.
        if (_disposed || _dock == null)
        {
            return;
        }

        _dock.InputSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        _dock.OutputSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        _dock.IsAcceptingItems = false;
        _dockConfigured = true;
    }

    private void RestoreDock()
    {
        // Runs only after a block and only once; the flag is reset so that a later block can be
        // undone again.
        if (!_dockConfigured || _dock == null)
        {
            return;
        }

        _dock.InputSlots = _dockInputs;
        _dock.OutputSlots = _dockOutputs;
        _dock.IsAcceptingItems = _dockAccepting;
        _dockConfigured = false;
    }

    // The van stands in its chosen spot and holds the dock; cargo is laid out on the next refresh.
    private void FinishParking()
    {
        // Throws when no parking choice was recorded.
        SonVanParking.Choice parking = _parking ??
            throw new InvalidOperationException(ModText.T("The van has no parking spot."));
        // StopDrive invalidates any pending navigation callback, and the van is then snapped to
        // the exact spot regardless of where navigation ended.
        StopDrive();
        Vehicle.transform.SetPositionAndRotation(parking.Position, parking.Rotation);
        parking.Spot.SetOccupant(Vehicle);
        _dock.SetStaticOccupant(Vehicle);
        BlockEmployeeTransfers();
        _parked = true;
        _departing = false;
        // Clearing the key makes the next Refresh lay out cargo now that ReadyForCargo is true.
        _manifestKey = null;
    }

    /// <summary>
    /// Re-applies the block when the dock refreshes its own slots, for the van whose dock matches
    /// by pointer.
    /// </summary>
    internal static void DockRefreshed(LoadingDock dock) =>
        Vans.Values.FirstOrDefault(v => v._dock.Pointer == dock.Pointer)?.BlockEmployeeTransfers();

    /// <summary>
    /// For each body mesh, copies the material at its index and sets whichever color, smoothness,
    /// glossiness and metallic properties the shader has. It writes the copy back through a new
    /// sharedMaterials assignment, since Unity's getter returns a copy of the array. It throws when
    /// there are no body meshes and skips null renderers and out-of-range indexes.
    /// </summary>
    private void ApplyLivery()
    {
        VehicleColor paint = Vehicle.Color;
        if (paint?.BodyMeshes is null || paint.BodyMeshes.Length == 0)
        {
            throw new InvalidOperationException(ModText.T("The van has no native paint surfaces."));
        }

        paint.initialColorApplied = true;
        foreach (var body in paint.BodyMeshes)
        {
            if (body?.Renderer == null)
            {
                continue;
            }

            var materials = body.Renderer.sharedMaterials;
            if (body.MaterialIndex < 0 || body.MaterialIndex >= materials.Length)
            {
                continue;
            }

            Material material = new(materials[body.MaterialIndex]);
            _materials.Add(material);
            var black = new Color(0.018f, 0.021f, 0.024f, 1f);
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", black);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", black);
            }

            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.06f);
            }

            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.06f);
            }

            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }

            materials[body.MaterialIndex] = material;
            body.Renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Runs each cleanup step through Run so that one failure does not stop the rest, and reports
    /// all failures together. The van stays registered in Vans and Slots, and its materials are
    /// kept, unless every step succeeded.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        List<Exception> errors = [];
        void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }

        try
        {
            Run(StopDrive);
            Run(() => SonVanTransfers.CancelFor(this));
            if (Vehicle != null)
            {
                Run(() => SonVanPersistence.Exclude(Vehicle, false));
                Run(() =>
                {
                    if (Vehicle.Storage != null)
                    {
                        Vehicle.Storage.AccessSettings = StorageEntity.EAccessSettings.Closed;
                        if (Vehicle.Storage.IsOpened &&
                            Singleton<StorageMenu>.Instance?.OpenedStorageEntity?.Pointer == Vehicle.Storage.Pointer)
                        {
                            Singleton<StorageMenu>.Instance.Close();
                        }
                    }
                });
                Run(() =>
                {
                    foreach (ItemSlot slot in NativeSlots)
                    {
                        // Each slot is cleared in its own Run, so a failing slot does not skip the
                        // others.
                        Run(() => SonTransactions.WriteSlots(() => SonTransactions.Put(slot, null)));
                    }
                });

                Run(() => Vehicle.GetComponentInChildren<StorageDoorAnimation>()?.OverrideState(false));
                Run(() => SonVanParking.ExitOwnedSpot(Vehicle));
                Run(() => Vehicle.SetVisible(false));
            }

            // The dock is restored even when the vehicle reference is already gone.
            Run(RestoreDock);

            if (Vehicle != null)
            {
                Run(() => Vehicle.DestroyVehicle());
            }

            if (errors.Count > 0)
            {
                SonTransactions.Fail("Van cleanup failed: " + new AggregateException(errors).Message);
            }
        }
        finally
        {
            if (errors.Count == 0)
            {
                foreach (nint key in Slots.Where(p => p.Value == this).Select(p => p.Key).ToArray())
                {
                    Slots.Remove(key);
                }
                Vans.Remove(PropertyId);
                foreach (Material material in _materials)
                {
                    if (material != null)
                    {
                        UnityEngine.Object.Destroy(material);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Disposes every van from a copied list, then empties the maps regardless, which also drops
    /// entries of vans whose cleanup failed.
    /// </summary>
    internal static void Clear()
    {
        foreach (SonVanRuntime van in Vans.Values.ToArray())
        {
            van.Dispose();
        }
        Vans.Clear();
        Slots.Clear();
        RetryAfter.Clear();
    }

    /// <summary>
    /// Cargo is laid out and samples are accepted only in this state.
    /// </summary>
    internal bool ReadyForCargo => !_disposed && _parked && !_departing;

    private static readonly Dictionary<string, SonVanRuntime> Vans = new(StringComparer.Ordinal);
    private static readonly Dictionary<nint, SonVanRuntime> Slots = [];
    private static readonly Dictionary<string, float> RetryAfter = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns null when animation is off, the dock has no hidden access point, or UsableAccess
    /// rejects the offset's distance and height from the parking spot.
    /// </summary>
    private static Transform? TravelAccess(SonVanParking.Choice parking)
    {
        if (!SonService.Settings.AnimateDeliveryVans)
        {
            return null;
        }

        Transform? access = parking.Dock.Parking.HiddenVehicleAccessPoint;
        if (access == null)
        {
            return null;
        }

        Vector3 delta = access.position - parking.Position;
        return SonVanTravelRules.UsableAccess(delta.magnitude, delta.y) ? access : null;
    }

    /// <summary>
    /// Starts the drive half a second later and sets the deadline from that start. For example, at
    /// time 100 with a 60 second timeout, the drive starts at 100.5 and fails at 160.5.
    /// </summary>
    private void QueueDrive(Vector3 destination, bool departing)
    {
        _parked = false;
        _departing = departing;
        _destination = destination;
        _navigationResult = null;
        _pendingDrive = true;
        _startAfter = Time.time + 0.5f;
        _deadline = _startAfter + SonService.Settings.VanTravelTimeoutSeconds;
    }

    /// <summary>
    /// Each call runs the first check that applies: pending leave, parked, no work left, instant
    /// deliveries, timeout, start of a queued drive, then navigation result and parking. Any
    /// exception ends in TravelFailed, which disposes the van.
    /// </summary>
    internal void TickTravel()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            if (Vehicle == null || Vehicle.Storage == null)
            {
                Dispose();
                return;
            }

            // New visit work cancels a pending leave; otherwise the van departs as soon as
            // WaitForInventoryClose returns false.
            if (_leaveWhenClosed)
            {
                if (SonShipping.HasVisitWork(PropertyId))
                {
                    _leaveWhenClosed = false;
                }
                else if (!SonVanTravelRules.WaitForInventoryClose(
                    Vehicle.Storage.IsOpened, SonService.GameMinute, _visitDepartureMinute))
                {
                    BeginDeparture();
                    return;
                }
            }

            if (_parked)
            {
                return;
            }

            // An arriving van with no remaining visit work turns around instead of parking.
            if (!_departing && !SonShipping.HasVisitWork(PropertyId))
            {
                BeginDeparture();
                return;
            }

            // Instant deliveries skip navigation: a departing van is disposed, and an arriving one
            // parks as soon as the spot is clear.
            if (SonService.Save.DeliveriesInstant)
            {
                if (_departing)
                {
                    Dispose();
                    SonShipping.TravelChanged();
                    return;
                }

                SonArrivalBlockReason immediateReason = SonVanParking.BlockReason(_parking!, Vehicle);
                if (immediateReason != SonArrivalBlockReason.None)
                {
                    SonShipping.Blocked(PropertyId, immediateReason);
                    return;
                }

                FinishParking();
                SonShipping.TravelChanged();
                return;
            }

            if (Time.time >= _deadline)
            {
                TravelFailed();
                return;
            }

            // A queued drive waits for _startAfter, then captures a new generation so that
            // callbacks from older drives cannot set the result.
            if (_pendingDrive)
            {
                if (Time.time < _startAfter)
                {
                    return;
                }

                VehicleAgent vehicleAgent = Vehicle.Agent;
                if (vehicleAgent == null || !vehicleAgent.isActiveAndEnabled)
                {
                    throw new InvalidOperationException("The native van navigation agent is unavailable.");
                }

                int generation = ++_driveGeneration;
                _navigationCallback = new Action<VehicleAgent.ENavigationResult>(navigationResult =>
                {
                    if (!_disposed && generation == _driveGeneration)
                    {
                        _navigationResult = navigationResult;
                    }
                });
                _pendingDrive = false;
                _driving = true;
                vehicleAgent.Navigate(_destination, new NavigationSettings
                {
                    endAtRoad = false,
                    ensureProximityToGraph = true,
                    teleportToGraphIfCalculationFails = false
                }, _navigationCallback);
            }

            // Nothing further happens until the navigation callback has delivered a result.
            if (_navigationResult is not { } result)
            {
                return;
            }

            // Completion is judged by Reached from both the agent's result and the remaining
            // distance to the destination; failure ends the trip.
            if (!SonVanTravelRules.Reached(
                result == VehicleAgent.ENavigationResult.Complete,
                Vector3.Distance(Vehicle.transform.position, _destination)))
            {
                TravelFailed();
                return;
            }

            if (_departing)
            {
                Dispose();
                return;
            }

            // While the spot is blocked, the check repeats at most every half second until the
            // deadline triggers TravelFailed.
            if (Time.time < _nextParkingCheck)
            {
                return;
            }

            _nextParkingCheck = Time.time + 0.5f;
            SonArrivalBlockReason reason = SonVanParking.BlockReason(_parking!, Vehicle);
            if (reason != SonArrivalBlockReason.None)
            {
                SonShipping.Blocked(PropertyId, reason);
                return;
            }

            FinishParking();
            SonShipping.TravelChanged();
        }
        catch (Exception exception)
        {
            BrateVoMod.Log.Warning("Son's Shipping navigation: " + exception.Message);
            TravelFailed();
        }
    }

    /// <summary>
    /// Defers departure while the storage is open and WaitForInventoryClose asks to wait;
    /// TickTravel then leaves once that stops being true.
    /// </summary>
    internal void RequestDeparture()
    {
        if (_disposed || _departing)
        {
            return;
        }

        if (Vehicle != null && Vehicle.Storage != null && SonVanTravelRules.WaitForInventoryClose(
            Vehicle.Storage.IsOpened, SonService.GameMinute, _visitDepartureMinute))
        {
            _leaveWhenClosed = true;
            return;
        }

        BeginDeparture();
    }

    /// <summary>
    /// Cancels transfers, closes storage and any open menu on it, and empties the slots. It then
    /// records the samples as departed, clears tracking and releases spot and dock. Finally it
    /// drives back to the access point, or disposes the van when there is none.
    /// </summary>
    internal void BeginDeparture()
    {
        if (_disposed || _departing)
        {
            return;
        }

        _leaveWhenClosed = false;
        SonVanTransfers.CancelFor(this);
        Vehicle.Storage.AccessSettings = StorageEntity.EAccessSettings.Closed;
        if (Vehicle.Storage.IsOpened &&
            Singleton<StorageMenu>.Instance?.OpenedStorageEntity?.Pointer == Vehicle.Storage.Pointer)
        {
            Singleton<StorageMenu>.Instance.Close();
        }

        SonTransactions.WriteSlots(() =>
        {
            foreach (ItemSlot slot in NativeSlots)
            {
                SonTransactions.Put(slot, null);
            }
        });
        SonSubmittedSampleRules.Depart(SonService.Save, PropertyId);
        _cargo.Clear();
        _samples.Clear();
        _manifestKey = null;
        Vehicle.GetComponentInChildren<StorageDoorAnimation>()?.OverrideState(false);
        StopDrive();
        SonVanParking.ExitOwnedSpot(Vehicle);
        RestoreDock();
        if (_access is not null)
        {
            QueueDrive(_access.Value, true);
        }
        else
        {
            Dispose();
        }
    }

    /// <summary>
    /// Only a failed arrival sets the retry delay and reports RouteBlocked; a failed departure is
    /// just disposed.
    /// </summary>
    private void TravelFailed()
    {
        if (_disposed)
        {
            return;
        }

        if (!_departing)
        {
            RetryAfter[PropertyId] = Time.time + SonService.Settings.BlockedRouteRetrySeconds;
            SonShipping.Blocked(PropertyId, SonArrivalBlockReason.RouteBlocked);
        }

        Dispose();
        SonShipping.TravelChanged();
    }

    private void StopDrive()
    {
        // Raising the generation makes any callback from the stopped drive a no-op; the agent is
        // told to stop only if Navigate was actually called.
        _driveGeneration++;
        _pendingDrive = false;
        if (_driving && Vehicle != null && Vehicle.Agent != null)
        {
            Vehicle.Agent.StopNavigating();
            Vehicle.Agent.EndDriving();
        }
        _driving = false;
        _navigationCallback = null;
        _navigationResult = null;
    }
}
