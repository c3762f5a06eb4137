using HarmonyLib;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System.Reflection;

namespace BrateVo;
using Il2CppSystem.Collections.Generic;

internal static class NativeItemLifetime
{
    internal static void Preserve(ItemDefinition definition)
    {
        // Unity's null check is also true for a destroyed object, so a definition lost to scene
        // cleanup fails loudly here.
        if (definition == null)
            throw new System.InvalidOperationException("A retained custom item was destroyed during scene cleanup.");
        // Marking it DontUnloadUnusedAsset keeps the definition through asset unloads.
        definition.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        var runtime = Singleton<Il2CppScheduleOne.Registry>.Instance.ItemsAddedAtRuntime;
        // Walking backwards lets RemoveAt run without skipping the entry that shifts into the
        // freed index, and it removes every entry for this definition.
        for (var index = runtime.Count - 1; index >= 0; index--)
            if (runtime[index].Definition == definition)
                runtime.RemoveAt(index);
    }
}

/// <summary>Owns the temporary game naming prompt until its result is applied.</summary>
internal static class NativeMixNaming
{
    private sealed record Request(MixingStationInterface Panel, NewMixScreen Screen,
        string Station, ItemInstance Input, ItemInstance Ingredient, ItemInstance Right,
        bool ContainerActive, Il2CppSystem.Action<string> Callback);

    private static Request _pending;
    private static string _confirmed;

    internal static bool Owns(MixingStationInterface panel) => _pending?.Panel == panel;

    private static ItemSlot IngredientSlot(MixingStationInterface panel) =>
        NativeGeneticsMixing.Chamber(panel.Station)
            ? SporeChamberRuntime.Get(panel.Station).Ingredient.Slot
            : panel.Station.MixerSlot;

    /// <summary>Returns the name of a known game product with the same resulting effects.</summary>
    internal static string KnownName(MixingStationInterface panel)
    {
        var product = NativeGeneticsMixing.InputProduct(panel.Station);
        var ingredient = IngredientSlot(panel).ItemInstance?.Definition.TryCast<PropertyItemDefinition>();
        var syringeId = panel.Station.ProductSlot.ItemInstance?.Definition.ID;
        // This counts as a syringe-only input when the chamber has no property ingredient and both
        // slots hold the same stock syringe.
        var syringeInput = ingredient == null && NativeGeneticsMixing.Chamber(panel.Station) &&
                                 NativeGeneticsMixing.StockSyringe(syringeId) &&
                                 syringeId == panel.Station.MixerSlot.ItemInstance?.Definition.ID;
        if (product == null || !NativeMixRules.CanReuseKnownName(syringeInput, ingredient != null)) return null;
        var result = panel.GetOutputProperties(product, ingredient);
        return NetworkSingleton<ProductManager>.Instance.GetKnownProduct(product.DrugType,
            EffectRecipes.Normalize(result))?.Name;
    }

    /// <summary>Opens the game's naming screen only for a genuinely new mix.</summary>
    internal static bool Prepare(MixingStationInterface panel, StrainRecord next, out StrainRecord named)
    {
        named = next;
        // Only one prompt may be pending. A second request is declined and keeps the unnamed
        // record.
        if (_pending != null) return false;
        var previous = StrainPersistence.Data.Strains.FirstOrDefault(strain =>
            strain.Key == next.Key);
        // An existing strain with the same key keeps its stored record, and no prompt opens.
        if (!NativeMixRules.NeedsNaming(next, previous))
        {
            named = previous;
            return true;
        }
        var input = NativeGeneticsMixing.InputProduct(panel.Station)
                    ?? throw new System.InvalidOperationException(ModText.T("Input product is not ready."));
        var ingredient = IngredientSlot(panel).ItemInstance.Definition.TryCast<PropertyItemDefinition>();
        // With no ingredients, the output keeps the input product's effects unchanged.
        var effects = next.Ingredients.Length == 0
            ? input.Properties
            : panel.GetOutputProperties(input, ingredient
                ?? throw new System.InvalidOperationException(ModText.T("Mixing ingredient is not ready.")));
        effects = EffectRecipes.Normalize(effects);
        var known = KnownName(panel);
        // A result matching a known game product reuses that product's name instead of prompting.
        if (known != null)
        {
            named = next with { Name = StrainRules.CleanName(known) };
            return true;
        }
        var screen = Singleton<NewMixScreen>.Instance;
        // The game's single naming screen cannot serve two requests at once.
        if (screen == null || screen.IsOpen)
            throw new System.InvalidOperationException(ModText.T("Finish the open naming screen first."));
        Il2CppSystem.Action<string> callback = (System.Action<string>)(name =>
        {
            // Only the first confirmed name is kept. Names arriving after Clear or after a
            // confirmation are ignored.
            if (_pending != null && _confirmed == null) _confirmed = StrainRules.CleanName(name);
        });
        // The slot snapshots let Update detect whether the inputs were swapped or altered while
        // the prompt was open.
        _pending = new Request(panel, screen,
            panel.Station.GUID.ToString(), panel.Station.ProductSlot.ItemInstance.GetCopy(),
            IngredientSlot(panel).ItemInstance.GetCopy(),
            NativeGeneticsMixing.Chamber(panel.Station) ? panel.Station.MixerSlot.ItemInstance.GetCopy() : null,
            panel._container.gameObject.activeSelf, callback);
        try
        {
            screen.onMixNamed += callback;
            // The station panel is hidden while the prompt shows. Clear puts back the visibility
            // saved in ContainerActive.
            panel._container.gameObject.SetActive(false);
            screen.Open(effects, input.DrugType,
                ProductManager.CalculateProductValue(input.BasePrice, effects));
            if (NativeGeneticsMixing.Chamber(panel.Station))
                SonProgressionHooks.Safe(() => SonProgression.NotifyStep("machine.inputs", StrainKind.Spores));
        }
        catch
        {
            // A failed open unsubscribes the callback and restores the panel before rethrowing.
            Clear();
            throw;
        }
        // False tells the caller the mix is waiting on the prompt. Update starts it once a name is
        // confirmed.
        return false;
    }

    /// <summary>
    /// An emptied slot counts as changed. Items with no quality compare equal, because both sides
    /// are null.
    /// </summary>
    private static bool Unchanged(ItemInstance current, ItemInstance saved) =>
        current != null && current.Definition.ID == saved.Definition.ID &&
        current.Quantity == saved.Quantity &&
        current.TryCast<QualityItemInstance>()?.Quality == saved.TryCast<QualityItemInstance>()?.Quality;

    /// <summary>Finishes the mix only after the prompt closes with a validated result.</summary>
    internal static void Update()
    {
        var request = _pending;
        if (request == null) return;
        // A closed panel or a missing station abandons the prompt.
        if (request.Panel == null || !request.Panel.IsOpen || request.Panel.Station == null)
        {
            Clear();
            return;
        }
        // Wait until the player closes the naming screen.
        if (request.Screen != null && request.Screen.IsOpen) return;
        var name = _confirmed;
        // The mix only proceeds if the same station still holds the same items, quantities and
        // qualities as when the prompt opened.
        var inputsMatch = request.Panel.Station.GUID.ToString() == request.Station
                          && Unchanged(request.Panel.Station.ProductSlot.ItemInstance, request.Input)
                          && Unchanged(IngredientSlot(request.Panel).ItemInstance, request.Ingredient)
                          && (request.Right == null || Unchanged(
                              request.Panel.Station.MixerSlot.ItemInstance, request.Right));
        // State is reset and the panel restored before Start, so Start runs with nothing pending.
        Clear();
        if (name != null && inputsMatch)
        {
            NativeGeneticsMixing.Start(request.Panel, name);
            return;
        }
        request.Panel.StationContentsChanged();
        if (!inputsMatch)
            request.Panel.InstructionLabel.text =
                ModText.T("Inputs changed. Begin again to name this mix.");
    }

    /// <summary>Closes the game prompt and restores the station panel's editable state.</summary>
    internal static void Clear()
    {
        // The fields are cleared first, so a callback or a nested Clear fired during Close finds
        // nothing pending.
        var request = _pending;
        _pending = null;
        _confirmed = null;
        if (request == null) return;
        if (request.Screen != null)
        {
            // The callback is unsubscribed before closing, so a later mix named on the shared
            // screen cannot reach this request.
            request.Screen.onMixNamed -= request.Callback;
            if (request.Screen.IsOpen) request.Screen.Close();
        }
        // The container is only restored while the panel is open.
        if (request.Panel != null && request.Panel.IsOpen)
            request.Panel._container.gameObject.SetActive(request.ContainerActive);
    }
}

[HarmonyPatch]
internal static class NativeGeneticsBeginPatch
{
    [HarmonyTargetMethods]
    private static System.Collections.Generic.IEnumerable<MethodBase> Targets()
    {
        yield return AccessTools.Method(typeof(MixingStationInterface), nameof(MixingStationInterface.BeginButtonPressed));
        // These are named by string because nameof cannot reach them. All three begin routes go
        // through Start without a name.
        yield return AccessTools.Method(typeof(MixingStationInterface), "BeginTask");
        yield return AccessTools.Method(typeof(MixingStationInterface), "BeginMix");
    }

    [HarmonyPrefix]
    private static bool Prefix(MixingStationInterface __instance)
    {
        if (!NativeGeneticsMixing.Handles(__instance.Station)) return true;
        NativeGeneticsMixing.Start(__instance, null);
        return false;
    }
}

[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.GetMixTimeForCurrentOperation))]
internal static class NativeGeneticsDurationPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixingStation __instance, ref int __result)
    {
        if (!NativeGeneticsMixing.Handles(__instance.CurrentMixOperation)) return true;
        // Multiplying as long keeps a large per-item time times quantity from overflowing int, and
        // the clamp keeps the result at least 1. For example, 5 × 20 gives 100. Instant mode
        // always returns 1.
        __result = ModConfig.Settings.InstantGeneticsMixing
            ? 1
            : (int)System.Math.Clamp(
                (long)__instance.MixTimePerItem * __instance.CurrentMixOperation.Quantity,
                1, int.MaxValue);
        return false;
    }
}

[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.MixingDone))]
internal static class NativeGeneticsDonePatch
{
    [HarmonyPostfix]
    private static void Postfix(MixingStation __instance)
    {
        if (NativeGeneticsMixing.Handles(__instance.CurrentMixOperation))
            NativeGeneticsMixing.Finish(__instance);
    }
}

[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.UpdatePreview))]
internal static class NativeGeneticsPreviewPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixingStationInterface __instance)
    {
        if (!NativeGeneticsMixing.Handles(__instance.Station)) return true;
        NativeGeneticsMixing.Preview(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.UpdateBeginButton))]
internal static class NativeGeneticsButtonPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixingStationInterface __instance)
    {
        // Panels owned by the other station UIs keep the game's own button logic.
        if (MethMixerPanel.Owns(__instance) || ReGenePanel.Owns(__instance)) return true;
        if (!NativeGeneticsMixing.Handles(__instance.Station)) return true;
        // Begin is only offered when no operation is running and the output slot is empty.
        var ready = __instance.Station.CurrentMixOperation == null
                    && __instance.Station.OutputSlot.Quantity == 0;
        __instance.BeginButton.gameObject.SetActive(ready);
        string _;
        __instance.BeginButton.interactable = ready
                                              && NativeGeneticsMixing.CanStart(
                                                  __instance.Station, out _);
        return false;
    }
}

[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.UpdateInstruction))]
internal static class NativeGeneticsInstructionPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixingStationInterface __instance)
    {
        // While an operation runs, the game's own instruction text is kept.
        if (!NativeGeneticsMixing.Handles(__instance.Station) || __instance.Station.CurrentMixOperation != null) return true;
        string message;
        NativeGeneticsMixing.CanStart(__instance.Station, out message);
        __instance.InstructionLabel.text = message;
        return false;
    }
}

[HarmonyPatch(typeof(MixingStationInterface), "CheckForUnknownMix")]
internal static class NativeGeneticsDiscoveryPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixingStationInterface __instance) => !NativeGeneticsMixing.Handles(__instance.Station);
}

[HarmonyPatch(typeof(MixOperation), nameof(MixOperation.GetOutput))]
internal static class NativeGeneticsOperationEffectsPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixOperation __instance,
        ref List<Effect> properties, ref EDrugType __result)
    {
        if (!NativeGeneticsMixing.Handles(__instance)) return true;
        var product = NativeGeneticsMixing.Product(NativeGeneticsMixing.Result(__instance));
        properties = product.Properties;
        __result = product.DrugType;
        return false;
    }
}

[HarmonyPatch(typeof(MixOperation), nameof(MixOperation.IsOutputKnown))]
internal static class NativeGeneticsOperationKnownPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixOperation __instance,
        ref ProductDefinition knownProduct, ref bool __result)
    {
        if (!NativeGeneticsMixing.Handles(__instance)) return true;
        // Reporting the output as known keeps the game from starting its own discovery or naming.
        knownProduct = NativeGeneticsMixing.Product(NativeGeneticsMixing.Result(__instance));
        __result = true;
        return false;
    }
}

/// <summary>
/// Output creation for handled operations is replaced by Finish.
/// </summary>
[HarmonyPatch(typeof(MixingStation), "RpcLogic___TryCreateOutputItems_2166136261")]
internal static class NativeGeneticsFinishPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixingStation __instance)
    {
        if (!NativeGeneticsMixing.Handles(__instance.CurrentMixOperation)) return true;
        NativeGeneticsMixing.Finish(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.MixNamed))]
internal static class NativeGeneticsNamingGuardPatch
{
    /// <summary>
    /// While this prompt is pending, the game's own naming handler must not act on the panel.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(MixingStationInterface __instance) => !NativeMixNaming.Owns(__instance);
}

[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.UpdateInput))]
internal static class NativeGeneticsNamingInputPatch
{
    [HarmonyPrefix]
    private static bool Prefix(MixingStationInterface __instance) => !NativeMixNaming.Owns(__instance);
}

[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.Close))]
internal static class NativeGeneticsNamingClosePatch
{
    [HarmonyPrefix]
    private static void Prefix(MixingStationInterface __instance)
    {
        // Closing the panel cancels a pending prompt and restores its state.
        if (NativeMixNaming.Owns(__instance)) NativeMixNaming.Clear();
    }
}
