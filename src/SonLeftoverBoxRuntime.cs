/*
 * Keeps prepaid deliveries that were still undelivered when a visit departed as saved leftover
 * boxes, and shows each box in the world. SonLeftoverBoxRules works only on SonSave. Leave moves
 * an eligible Arrived order to Boxed and adds it to the single box keyed by property and departure
 * minute. Prune drops orders that are no longer Boxed, and Validate rejects saves whose boxes and
 * deliveries disagree. SonLeftoverBoxRuntime builds the scene object for one saved box, with a
 * readable note whose text comes from NoteFor, and tears it down through Dispose. The large-load
 * flag is stored on the box once computed, so later changes to the deliveries do not alter it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using S1Interaction = Il2CppScheduleOne.Interaction.InteractableObject;
using Il2CppScheduleOne.Interaction;
using Il2CppTMPro;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrateVo;

public static class SonLeftoverBoxRules
{
    public const string Note = "Sorry, had to run! Can't risk getting spotted during the day. We're not exactly a welcome operation here in Hyland Point.";
    public const string LargeLoadNote = "Don't ask how we crammed all that into the box without ruining its perfectly square shape.";
    /// <summary>
    /// True when more than two fifths of the delivered quantity is still left, tested as
    /// remaining*5 &gt; delivered*2. With delivered 10, remaining 5 gives 25 &gt; 20 and is true,
    /// while remaining 4 gives 20 &gt; 20 and is false. Zero delivered, negative remaining or
    /// remaining above delivered all give false. The products are computed in decimal, so large
    /// long values cannot overflow.
    /// </summary>
    public static bool IsLargeLoad(long remaining, long delivered)
        => delivered > 0 && remaining >= 0 && remaining <= delivered
            && (decimal)remaining * 5 > delivered * 2m;
    /// <summary>
    /// Delivered sums the ordered quantity of every delivery at this property and departure that
    /// reached Complete, Missed, Arrived or Boxed. Remaining sums only prepaid deliveries still
    /// Arrived or Boxed. Both statuses count, so the result is the same before and after Leave
    /// flips an order to Boxed.
    /// </summary>
    static bool LargeLoadAtDeparture(SonSave save, string property, long departure)
    {
        var boxed = save.Deliveries
            .Where(d => d.PropertyId == property
                && d.Visit.DepartureMinute == departure
                && d.Status is SonDeliveryStatus.Complete or SonDeliveryStatus.Missed
                    or SonDeliveryStatus.Arrived or SonDeliveryStatus.Boxed)
            .ToArray();
        long delivered = boxed.Sum(d => d.Cargo.Sum(c => c.Ordered));
        return IsLargeLoad(boxed
            .Where(d => d.Payment == SonPaymentMode.BankAtPurchase
                && d.Status is SonDeliveryStatus.Arrived or SonDeliveryStatus.Boxed)
            .Sum(d => d.Cargo.Sum(c => c.Remaining)), delivered);
    }
    public static string NoteFor(SonSave save, Guid boxId)
    {
        // Single throws when the box id is missing or duplicated.
        var box = save.LeftoverBoxes.Single(b => b.Id == boxId);
        // A stored LargeLoad is used as is; a null one is computed here but not written back.
        return ModText.T(Note) + ((box.LargeLoad ?? LargeLoadAtDeparture(save,
            box.PropertyId, box.DepartureMinute)) ? "\n\n" + ModText.T(LargeLoadNote) : "");
    }
    public static void MarkNoteRead(SonSave save, Guid boxId)
    {
        // Does nothing when the box is gone or already marked read; the box record is replaced
        // through a with-expression.
        int index = save.LeftoverBoxes.FindIndex(b => b.Id == boxId);
        if (index >= 0 && !save.LeftoverBoxes[index].NoteRead)
            save.LeftoverBoxes[index] = save.LeftoverBoxes[index] with { NoteRead = true };
    }
    /// <summary>
    /// A boxed order is no longer Arrived, so it cannot be boxed a second time.
    /// </summary>
    public static bool Eligible(SonDelivery order, long now)
        => order.Status == SonDeliveryStatus.Arrived
            && order.Payment == SonPaymentMode.BankAtPurchase
            && now >= order.Visit.DepartureMinute;
    public static bool Leave(SonSave save, Guid orderId, long now)
    {
        int index = save.Deliveries.FindIndex(d => d.Id == orderId);
        if (index < 0) throw new InvalidOperationException(ModText.T("Delivery not found."));
        var order = save.Deliveries[index];
        // Validation comes before the eligibility check, so a malformed order throws instead of
        // returning false.
        SonDeliveryRules.Validate(order);
        if (!Eligible(order, now)) return false;
        // All prepaid leftovers from one property and departure share one box; SingleOrDefault
        // throws if the save already holds two such boxes.
        var box = save.LeftoverBoxes.SingleOrDefault(b =>
            b.PropertyId == order.PropertyId &&
            b.DepartureMinute == order.Visit.DepartureMinute);
        // A new box gets a fresh id, this order as its only entry, false and zeros for the
        // remaining fields, and the large-load flag computed now.
        if (box == null)
            save.LeftoverBoxes.Add(new SonLeftoverBoxSave(Guid.NewGuid(),
                order.PropertyId, order.Visit.DepartureMinute, [order.Id],
                false, 0, 0, 0, 0, LargeLoadAtDeparture(
                    save, order.PropertyId, order.Visit.DepartureMinute)));
        else
        {
            int boxIndex = save.LeftoverBoxes.IndexOf(box);
            // An existing box gets the order appended and fills LargeLoad only if it was still
            // null.
            save.LeftoverBoxes[boxIndex] = box with
            {
                Orders = [.. box.Orders, order.Id],
                LargeLoad = box.LargeLoad ?? LargeLoadAtDeparture(
                    save, box.PropertyId, box.DepartureMinute)
            };
        }
        // The revision is incremented in a checked context, so an overflow throws instead of
        // wrapping.
        save.Deliveries[index] = order with { Status = SonDeliveryStatus.Boxed,
            Revision = checked(order.Revision + 1) };
        return true;
    }
    public static void Prune(SonSave save)
    {
        // Walks backward so that RemoveAt does not shift boxes that have not been visited yet.
        for (int b = save.LeftoverBoxes.Count - 1; b >= 0; b--)
        {
            var box = save.LeftoverBoxes[b];
            // A box without a large-load flag has it computed and stored before its orders are
            // filtered.
            if (box.LargeLoad == null)
            {
                box = box with { LargeLoad = LargeLoadAtDeparture(
                    save, box.PropertyId, box.DepartureMinute) };
                save.LeftoverBoxes[b] = box;
            }
            // Only ids whose delivery still exists and is Boxed are kept; an emptied box is
            // removed, and a partly emptied one is rewritten.
            var orders = box.Orders.Where(id => save.Deliveries.Any(d =>
                d.Id == id && d.Status == SonDeliveryStatus.Boxed)).ToArray();
            if (orders.Length == 0) save.LeftoverBoxes.RemoveAt(b);
            else if (orders.Length != box.Orders.Length)
                save.LeftoverBoxes[b] = box with { Orders = orders };
        }
    }
    public static void Validate(SonSave save)
    {
        // Limits are at most 4096 boxes, property ids up to 256 characters, 1 to 4096 orders per
        // box, finite coordinates within 100000 and a yaw within 360 in either direction.
        if (save.LeftoverBoxes == null || save.LeftoverBoxes.Count > 4096)
            throw new System.IO.InvalidDataException(ModText.T("Invalid leftover delivery boxes."));
        var boxIds = new HashSet<Guid>();
        // Shared across all boxes, so an order id listed in two boxes fails.
        var orders = new HashSet<Guid>();
        foreach (var box in save.LeftoverBoxes)
        {
            if (box == null || box.Id == Guid.Empty || !boxIds.Add(box.Id) ||
                string.IsNullOrWhiteSpace(box.PropertyId) || box.PropertyId.Length > 256 ||
                box.DepartureMinute < 0 ||
                box.Orders == null || box.Orders.Length is < 1 or > 4096 ||
                !float.IsFinite(box.X) || !float.IsFinite(box.Y) ||
                !float.IsFinite(box.Z) || !float.IsFinite(box.Yaw) ||
                Math.Abs(box.X) > 100000 || Math.Abs(box.Y) > 100000 ||
                Math.Abs(box.Z) > 100000 || Math.Abs(box.Yaw) > 360)
                throw new System.IO.InvalidDataException(ModText.T("Invalid leftover box identity or position."));
            foreach (var id in box.Orders)
            {
                // Each listed order must exist once and match the box's property, departure and
                // prepaid payment; Complete is accepted alongside Arrived and Boxed.
                var order = save.Deliveries.SingleOrDefault(d => d.Id == id);
                if (!orders.Add(id) || order == null || order.PropertyId != box.PropertyId ||
                    order.Visit.DepartureMinute != box.DepartureMinute ||
                    order.Payment != SonPaymentMode.BankAtPurchase ||
                    order.Status is not (SonDeliveryStatus.Arrived or SonDeliveryStatus.Boxed or SonDeliveryStatus.Complete))
                    throw new System.IO.InvalidDataException(ModText.T("Leftover box does not match its prepaid delivery."));
            }
        }
        // The reverse check requires every Boxed delivery to be listed in some box.
        if (save.Deliveries.Any(d => d.Status == SonDeliveryStatus.Boxed && !orders.Contains(d.Id)))
            throw new System.IO.InvalidDataException(ModText.T("Boxed delivery has no saved box."));
    }
}
sealed class SonLeftoverBoxRuntime : IDisposable
{
    internal readonly GameObject Root;
    ReGeneAsset _model;
    readonly Guid _id;
    /// <summary>
    /// Root is created before the try, so a failure in any later step can still be cleaned up by
    /// Dispose before the exception is rethrown.
    /// </summary>
    internal SonLeftoverBoxRuntime(SonLeftoverBoxSave box)
    {
        _id = box.Id;
        Root = new GameObject("SON_LeftoverCargo_" + box.Id.ToString("N"));
        try
        {
            Root.transform.position = new Vector3(box.X, box.Y, box.Z);
            // Only the saved yaw is applied, so the box always stands upright.
            Root.transform.rotation = Quaternion.Euler(0, box.Yaw, 0);
            _model = new ReGeneAsset("SonsShipping/Leftover-Cargo-Box.glb", Root.transform);
            AttachNote();
            // A trigger collider sized to the box gives the interaction a hit area without
            // physical collision.
            var collider = Root.AddComponent<BoxCollider>();
            collider.center = new Vector3(0, .29f, 0);
            collider.size = new Vector3(.66f, .58f, .49f);
            collider.isTrigger = true;
            var interaction = Root.AddComponent<S1Interaction>();
            interaction.message = ModText.T("Open delivery box");
            interaction.RequiresUniqueClick = true;
            interaction.MaxInteractionRange = 2.5f;
            interaction.LimitInteractionAngle = false;
            interaction.displayLocationCollider = collider;
            interaction.displayLocationPoint = Root.transform;
            interaction.onInteractStart = new();
            // The listener captures the box id rather than this runtime object.
            interaction.onInteractStart.AddListener(new System.Action(() => SonLeftoverBoxMenu.Open(box.Id)));
            interaction.SetInteractionType(S1Interaction.EInteractionType.Key_Press);
            interaction.SetInteractableState(S1Interaction.EInteractableState.Default);
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Borrows the mesh of a loaded object whose parent is named CartelNote, plus the shared note
    /// paper material. It throws while either is missing, which makes the constructor dispose and
    /// rethrow.
    /// </summary>
    void AttachNote()
    {
        var template = Resources.FindObjectsOfTypeAll<MeshFilter>()
            .FirstOrDefault(m => m.transform.parent?.name == "CartelNote");
        var paper = SonDeliveryNotePaper.Material;
        if (template == null || paper == null)
            throw new InvalidOperationException(ModText.T("The native Benzies note paper is not loaded yet."));
        var holder = new GameObject("ShippingNote_Interaction");
        holder.transform.SetParent(Root.transform, false);
        var paperObject = new GameObject("ShippingNote");
        paperObject.transform.SetParent(holder.transform, false);
        // Paper, text and collider share the x offset -.16, and the text sits slightly in front of
        // the paper in z. The text copies the paper's rotation, so both tilt by -5 degrees.
        paperObject.transform.localPosition = new(-.16f, .385f, -.253f);
        paperObject.transform.localRotation = Quaternion.Euler(0, 0, -5);
        paperObject.transform.localScale = new(.145f, .205f, 1);
        paperObject.AddComponent<MeshFilter>().sharedMesh = template.sharedMesh;
        paperObject.AddComponent<MeshRenderer>().sharedMaterial = paper;
        var text = new GameObject("NoteText");
        text.transform.SetParent(holder.transform, false);
        text.transform.localPosition = new(-.16f, .39525f, -.256f);
        text.transform.localRotation = paperObject.transform.localRotation;
        var label = text.AddComponent<TextMeshPro>();
        label.font = TMP_Settings.defaultFontAsset;
        // The text is read from the save once, when the box is built, and is not refreshed
        // afterwards.
        label.text = SonLeftoverBoxRules.NoteFor(SonService.Save, _id);
        label.rectTransform.sizeDelta = new(.11745f, .1353f);
        label.fontSize = .13f;
        label.fontSizeMin = .08f;
        label.fontSizeMax = .13f;
        // Autosizing shrinks the font between .13 and .08 to fit the note, and anything still too
        // long is truncated. Rich text is off, so tags in the translated text show literally.
        label.enableAutoSizing = true;
        label.color = new(.09f, .075f, .055f);
        label.enableWordWrapping = true;
        label.overflowMode = TextOverflowModes.Truncate;
        label.margin = Vector4.zero;
        label.alignment = TextAlignmentOptions.TopLeft;
        label.richText = false;
        // The note has its own thin trigger and an interaction with Priority 2, separate from the
        // box's collider and interaction.
        var collider = holder.AddComponent<BoxCollider>();
        collider.center = new(-.16f, .385f, -.258f);
        collider.size = new(.15f, .21f, .008f);
        collider.isTrigger = true;
        var interaction = holder.AddComponent<S1Interaction>();
        interaction.message = ModText.T("Read delivery note");
        interaction.RequiresUniqueClick = true;
        interaction.Priority = 2;
        interaction.MaxInteractionRange = 2.5f;
        interaction.LimitInteractionAngle = false;
        interaction.displayLocationCollider = collider;
        interaction.displayLocationPoint = paperObject.transform;
        interaction.onInteractStart = new();
        interaction.onInteractStart.AddListener(new System.Action(() => SonLeftoverBoxNote.Read(_id)));
        interaction.SetInteractionType(S1Interaction.EInteractionType.Key_Press);
        interaction.SetInteractableState(S1Interaction.EInteractableState.Default);
    }
    /// <summary>
    /// Also runs from the constructor's catch, where _model may still be null.
    /// </summary>
    public void Dispose()
    {
        SonLeftoverBoxNote.Forget(_id);
        // Deactivating first hides the box at once, since Unity's Destroy only takes effect at the
        // end of the frame.
        if (Root != null) Root.SetActive(false);
        _model?.Dispose();
        _model = null;
        if (Root != null) UnityEngine.Object.Destroy(Root);
    }
}
