/*
 * Opens a paged choice menu over a station or supplier the player aims at with F6, or over an
 * already open mixer. While it is open, looking, movement, equipping and the cursor are locked,
 * and Close restores the values saved at opening. Menu stores the visible choices' actions in
 * _actions. A selection, text submit or Escape only queues an action in _pending, and Update runs
 * it on a later call, so callbacks never rebuild the menu while it is inside them. Root chooses
 * the screen from the target's type and item ID, and Act and ShowError end each operation on a
 * result screen. A Harmony postfix reports interaction as blocked while the panel is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace BrateVo;

/// <summary>
/// Paging and sizing arithmetic for the menu; nothing here reads or changes game state.
/// </summary>
internal static class GeneticsMenuLayout
{
    internal const int PageSize = 6;
    internal const float Width = 720f;
    internal const float Header = 120f;
    internal const float Row = 52f;
    internal const float Gap = 8f;
    internal const float Footer = 80f;
    /// <summary>
    /// The naming screen being open always refuses. Otherwise the player must be free to look and
    /// move, but opening from a mixer skips that check.
    /// </summary>
    internal static bool CanOpen(bool namingOpen, bool canLook, bool canMove, bool fromOpenMixer) =>
        !namingOpen && (fromOpenMixer || (canLook && canMove));
    /// <summary>
    /// Ceiling division with a floor of one page, so an empty list still has page 0: 0 choices give
    /// 1 page, 6 give 1, 7 give 2.
    /// </summary>
    internal static int PageCount(int count) => Math.Max(1, (count + PageSize - 1) / PageSize);
    /// <summary>
    /// With 13 choices (3 pages), page 5 becomes 2 and page -1 becomes 0.
    /// </summary>
    internal static int ClampPage(int count, int page) => Math.Clamp(page, 0, PageCount(count) - 1);
    /// <summary>
    /// Each row takes its height plus one gap: 3 rows give 120 + 3 * 60 + 80 = 380.
    /// </summary>
    internal static float Height(int rows) => Header + rows * (Row + Gap) + Footer;
    /// <summary>
    /// Row 0 starts at 120 and row 2 at 240.
    /// </summary>
    internal static float RowTop(int index) => Header + index * (Row + Gap);
}

// ScheduleOne's native menu, naming dialog, controls, slots and inventory.
internal static class GeneticsPanel
{
    /// <summary>
    /// Update closes the panel once this is null or more than 4 units from the camera.
    /// </summary>
    private static Component? _target;
    /// <summary>
    /// Set only when opened over a mixer; its container is hidden while the panel shows and
    /// re-shown on Close.
    /// </summary>
    private static MixingStationInterface? _mixerUnderlay;
    private static bool _mixerContainerActive;
    /// <summary>
    /// Kept in the same order as the labels shown, so a selected index maps straight to its action.
    /// </summary>
    private static List<Action> _actions = new();
    /// <summary>
    /// _look, _move, _equip and _cursor hold pre-open states for Close. _selecting and _naming
    /// record which dialog should be visible, so Update can close when it has gone.
    /// </summary>
    private static bool _open, _look, _move, _equip, _cursor, _selecting, _naming;
    private static CursorLockMode _lock;
    /// <summary>
    /// At most one queued action; Selected and the submit callback ignore input while one is
    /// waiting, which stops a double click queuing twice.
    /// </summary>
    private static Action? _pending;
    private static GameInput.ExitDelegate? _exit;
    internal static bool IsOpen => _open;
    internal static bool IsOverMixer(MixingStationInterface mixer) => _open && _mixerUnderlay == mixer;

    internal static void OpenFromMixer(MixingStationInterface mixer)
    {
        // Errors undo any partial opening through Close and are logged rather than rethrown.
        if (mixer == null || !mixer.IsOpen || mixer.Station == null) return;
        try { OpenCore(mixer.Station, mixer); }
        catch (Exception ex) { Close(); BrateVoMod.Log.Warning("Could not open mixer genetics: " + ex); }
    }

    internal static void Open(Component target)
    {
        // A mixing station that is not a chamber, or has no culture stored under its GUID, gets
        // the game's normal mixer use instead.
        MixingStation? mixer = target.TryCast<MixingStation>();
        if (mixer != null && (!NativeGeneticsMixing.Chamber(mixer) || !StrainPersistence.Data.Cultures.ContainsKey(mixer.GUID.ToString())))
        { mixer.Use(); return; }
        try { OpenCore(target); }
        catch (Exception ex) { Close(); BrateVoMod.Log.Warning("Could not open native genetics dialogs: " + ex.Message); }
    }

    private static void OpenCore(Component target, MixingStationInterface? mixer = null)
    {
        // Also guards re-entry, since a second open would overwrite the saved control states.
        if (_open || target == null || !StrainPersistence.Ready || StrainPersistence.Failed) return;
        InventoryExchange.RequireReady();
        TextInputScreen? naming = GeneticsSelectionMenu.NamingScreen;
        PlayerCamera? cam = PlayerSingleton<PlayerCamera>.Instance;
        PlayerMovement? move = PlayerSingleton<PlayerMovement>.Instance;
        if (cam == null || move == null) throw new InvalidOperationException(ModText.F($"Player controls are not ready (camera: {cam != null}, movement: {move != null})."));
        // Declining here returns before any control state has been touched.
        if (!GeneticsMenuLayout.CanOpen(naming?.IsOpen == true, cam.CanLook, move.CanMove, mixer != null)) return;
        // Captured before being overridden below, so Close can restore them.
        _look = cam.CanLook; _move = move.CanMove;
        _equip = InventoryExchange.Inventory.EquippingEnabled;
        // _open is set before the risky steps so the Close called on failure actually runs its
        // undo.
        _cursor = Cursor.visible; _lock = Cursor.lockState; _target = target; _open = true;
        cam.SetCanLook(false);
        cam.FreeMouse(true);
        move.CanMove = false;
        InventoryExchange.Inventory.SetEquippingEnabled(false);
        try
        {
            _mixerUnderlay = mixer;
            if (mixer != null)
            {
                // Remember the container's state so Close restores it instead of forcing it on.
                _mixerContainerActive = mixer._container.gameObject.activeSelf;
                mixer._container.gameObject.SetActive(false);
            }
            // Marks the exit as used and queues Close rather than closing from inside the input
            // callback.
            _exit = (GameInput.ExitDelegate)new Action<ExitAction>((ExitAction exit) =>
            {
                if (!_open || exit.Used) return;
                exit.Used = true; _pending = Close;
            });
            GameInput.RegisterExitListener(_exit, 10);
            Root();
            BrateVoMod.Log.Msg(mixer != null ? "Genetics opened over mixer; Close returns to mixer." : "Genetics station menu opened.");
        }
        catch { Close(); throw; }
    }

    internal static void Close()
    {
        // Repeated calls do nothing, so every error path can call Close freely.
        if (!_open) return;
        _open = false; GeneticsSelectionMenu.Hide();
        if (_exit != null)
        {
            if (GameInput.exitListeners != null) GameInput.DeregisterExitListener(_exit);
            _exit = null;
        }
        // Only closes the naming screen when this panel put it up.
        if (_naming && GeneticsSelectionMenu.NamingScreen?.IsOpen == true) GeneticsSelectionMenu.NamingScreen!.Close(false);
        _selecting = false; _naming = false; _pending = null; _actions.Clear(); _target = null;
        PlayerCamera? cam = PlayerSingleton<PlayerCamera>.Instance; PlayerMovement? move = PlayerSingleton<PlayerMovement>.Instance;
        // The mouse is relocked only if it was locked before opening.
        if (cam != null) { cam.SetCanLook(_look); if (_lock == CursorLockMode.Locked) cam.LockMouse(true); }
        if (move != null) move.CanMove = _move;
        if (PlayerSingleton<PlayerInventory>.Instance != null) InventoryExchange.Inventory.SetEquippingEnabled(_equip);
        Cursor.lockState = _lock; Cursor.visible = _cursor;
        // The container comes back only if the mixer is still open underneath.
        if (_mixerUnderlay != null && _mixerUnderlay.IsOpen) _mixerUnderlay._container.gameObject.SetActive(_mixerContainerActive);
        _mixerUnderlay = null;
    }

    internal static void Update()
    {
        if (_open)
        {
            PlayerCamera? camera = PlayerSingleton<PlayerCamera>.Instance;
            // While open, F6 acts as a close key, and walking away or losing the target also
            // closes.
            if (_target == null || camera == null || Input.GetKeyDown(KeyCode.F6) ||
                Vector3.Distance(_target.transform.position, camera.transform.position) > 4f) { Close(); return; }
            if (_pending != null)
            {
                // _pending is cleared before running, so the action may queue another. Its errors
                // become an error menu instead of escaping.
                Action action = _pending; _pending = null;
                try { action(); } catch (Exception ex) { ShowError(ex.Message); }
            }
            else if (_selecting && !GeneticsSelectionMenu.IsOpen || _naming && GeneticsSelectionMenu.NamingScreen?.IsOpen != true) Close();
            // The locks are reapplied every frame, so anything that re-enabled them in between is
            // overridden.
            if (_open)
            {
                camera.SetCanLook(false);
                camera.FreeMouse(true);
                PlayerSingleton<PlayerMovement>.Instance.CanMove = false;
                InventoryExchange.Inventory.SetEquippingEnabled(false);
            }
            return;
        }
        if (!StrainPersistence.Ready || !Input.GetKeyDown(KeyCode.F6)) return;
        PlayerCamera? cam = PlayerSingleton<PlayerCamera>.Instance;
        RaycastHit hit = default;
        // The ray reaches 3 units while closing happens beyond 4, so a small step back after
        // opening does not close it.
        if (cam == null || !cam.CanLook || !cam.LookRaycast(3f, ref hit, -1, true, 0f)) return;
        BuildableItem? buildable = hit.collider.GetComponentInParent<BuildableItem>();
        // Eligible targets are placed, initialized and not destroyed, and carry one of the two mod
        // item IDs or are any mixing station.
        bool isStation = buildable != null && !buildable.isGhost && buildable.Initialized && !buildable.IsDestroyed &&
                             (buildable.ItemInstance?.Definition.ID is "strainonator.filter" or "strainonator.sporechamber" ||
                              buildable.TryCast<MixingStation>() != null);
        if (isStation) { Open(buildable!); return; }
        Supplier? supplier = hit.collider.GetComponentInParent<Supplier>();
        // Suppliers open only once their relation is unlocked.
        if (supplier != null && supplier.RelationData.Unlocked) Open(supplier);
    }
    internal static void Selected(int index)
    {
        if (!_open || !_selecting || _pending != null) return;
        // An out-of-range index, such as a cancel, queues Close.
        if (index < 0 || index >= _actions.Count) { _pending = Close; return; }
        _pending = _actions[index];
    }

    /// <summary>
    /// Example: with 14 choices on page 1 it shows choices 6 to 11, then Previous, Next and Back.
    /// Previous and Next rebuild the same list on the neighbouring page when Update runs them.
    /// </summary>
    private static void Menu(string title, List<(string Text, Action Action)> choices, int page = 0)
    {
        if (!_open) return;
        page = GeneticsMenuLayout.ClampPage(choices.Count, page);
        var visible = choices.Skip(page * GeneticsMenuLayout.PageSize).Take(GeneticsMenuLayout.PageSize).ToList();
        if (page > 0) visible.Add((ModText.T("Previous"), () => Menu(title, choices, page - 1)));
        if (page + 1 < GeneticsMenuLayout.PageCount(choices.Count)) visible.Add((ModText.T("Next"), () => Menu(title, choices, page + 1)));
        visible.Add((ModText.T("Back"), Root));
        _actions = visible.Select(e => e.Action).ToList(); _selecting = true; _naming = false;
        GeneticsSelectionMenu.Show(title, visible.Select(e => e.Text).ToArray(), Selected, Close);
    }

    private static void Name(string initial, Action<string> next)
    {
        TextInputScreen? screen = GeneticsSelectionMenu.NamingScreen;
        // Without a naming screen, falls back to a one-choice menu offering the cleaned initial
        // name.
        if (screen == null) { Menu("Strain name", new() { ($"Use {StrainRules.CleanName(initial)}", () => next(StrainRules.CleanName(initial))) }); return; }
        GeneticsSelectionMenu.Hide();
        _selecting = false;
        _naming = true;
        screen.Open("Strain name", initial, (TextInputScreen.OnSubmit)new Action<string>((value) =>
        {
            // Submit is queued, not run, and ignored if the panel closed, left naming mode, or
            // already has work pending.
            if (_open && _naming && _pending == null) _pending = () => next(StrainRules.CleanName(value));
        }), 40);
    }

    private static void SelectSlot(string title, Func<ItemSlot, bool> eligible, Action<ItemSlot> next)
    {
        // Only occupied slots that pass the filter are listed.
        List<(string, Action)> choices = InventoryExchange.Slots().Where(s => s.ItemInstance != null && eligible(s))
            .Select(slot => {
                string id = slot.ItemInstance!.Definition.ID;
                return (ModText.F($"{slot.ItemInstance.Name} x{slot.Quantity}"), (Action)(() => {
                    // The action may run well after listing, so it throws if the slot now holds a
                    // different item; Update's catch shows that as an error menu.
                    if (slot.ItemInstance?.Definition.ID != id) throw new InvalidOperationException(ModText.T("The selected inventory item changed."));
                    next(slot);
                }));
            }).ToList();
        // An empty list still opens, with a suffix, so Back stays reachable.
        Menu(choices.Count == 0 ? title + ModText.T(" - none in inventory") : title, choices);
    }

    private static void Root()
    {
        // Also reached from Back and Continue, so a vanished target closes instead of drawing a
        // menu.
        if (!_open || _target == null) { Close(); return; }
        Supplier? supplier = _target.TryCast<Supplier>();
        if (supplier != null)
        {
            Menu(supplier.FullName + ModText.T(" - Drop-box registration only"), new() {
                (ModText.T("Send drop-box instructions to my phone"), () => Act(() => SupplierMessages.Notify(supplier,
                    ModText.T("Put your mixed prototype in my drop box and close it. Then use my registration message to reserve the fee, deposit $500 cash in the same box, and close it. Carried items and wallet cash are never submitted.")))) }); return;
        }
        BuildableItem? item = _target.TryCast<BuildableItem>(); if (item == null || item.IsDestroyed) { Close(); return; }
        switch (item.ItemInstance.Definition.ID)
        {
            // These screens have no choices; their only entry is the Back that Menu appends.
            case "strainonator.filter": Menu(ModText.T("Use the Heisenberg-O-Nator slots: Meth Base + Cellurator"), new()); break;
            case "strainonator.sporechamber": Chamber(item); break;
            default: Menu(ModText.T("Use the mixing station slots"), new()); break;
        }
    }

    private static void Chamber(BuildableItem chamber)
    {
        var culture = GeneticsActions.Culture(chamber);
        // Without a culture, the menu only points the player to the chamber's panel.
        if (culture == null) { Menu(ModText.T("Use the chamber's mixing panel"), new()); return; }
        Menu(culture.Name, new() {
            (ModText.T("Add ingredient"), () => SelectSlot(ModText.T("Culture ingredient"), s => GeneticsItems.IsIngredient(s.ItemInstance!.Definition),
                slot => Act(() => GeneticsActions.AddToCulture(chamber, slot, culture.Name)))),
            (ModText.T("Collect culture"), () => Act(() => GeneticsActions.CollectCulture(chamber))),
            (ModText.T("Recipe and effects"), () => Recipe(culture)) });
    }

    internal static void Recipe(StrainRecord record)
    {
        // Ingredients are numbered from 1, and every row just returns to Root.
        var rows = record.Ingredients.Select((id, index) => ($"{index + 1}. {GeneticsItems.Get(id).Name}", (Action)Root)).ToList();
        // Effects are read from the product definition's properties and listed only when the
        // record has ingredients.
        if (record.Ingredients.Length > 0)
            foreach (Effect effect in GeneticsItems.Get(record.ProductId).Cast<ProductDefinition>().Properties) rows.Add((ModText.T("Effect: ") + effect.Name, Root));
        Menu(record.Name, rows);
    }

    /// <summary>
    /// Runs immediately. Success shows a Complete screen whose Continue returns to Root, and any
    /// exception's message becomes the error menu title.
    /// </summary>
    internal static void Act(Action action) { try { action(); Menu("Complete", new() { (ModText.T("Continue"), Root) }); } catch (Exception ex) { ShowError(ex.Message); } }
    private static void ShowError(string error) { BrateVoMod.Log.Warning("Operation not completed: " + error); Menu(error, new()); }
    /// <summary>
    /// Shown only after strain data failed to load. The GUI matrix is reset for the box and
    /// restored in finally. Width is capped at 850 or the screen width less 40.
    /// </summary>
    internal static void Draw() { if (!StrainPersistence.Failed) return; Matrix4x4 saved = GUI.matrix; try { GUI.matrix = Matrix4x4.identity; GUI.Box(new Rect(20, 20, Mathf.Min(850, Screen.width - 40), 52), ModText.T("Strain-o-nator: save blocked because strain data could not load.\nQuit without saving. See MelonLoader/Latest.log.")); } finally { GUI.matrix = saved; } }
}

[HarmonyPatch(typeof(InteractionManager), nameof(InteractionManager.IsAnythingBlockingInteraction))]
internal static class GeneticsPanelInteractionPatch
{
    /// <summary>
    /// Forcing true makes the game treat interaction as blocked while the panel is open.
    /// </summary>
    [HarmonyPostfix] private static void Postfix(ref bool __result) { if (GeneticsPanel.IsOpen) __result = true; }
}
