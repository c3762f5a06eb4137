// Stand-in for Il2CppScheduleOne.Economy.Supplier and Dealer: contacts who sell through a shop, take dead-drop orders into their stash and carry debt.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Economy
{
    public class SupplierStash : UnityEngine.MonoBehaviour
    {
        public string locationDescription = string.Empty;

        public Il2CppScheduleOne.Storage.StorageEntity Storage;

        public float CashAmount { get; protected set; }

        public void RecalculateCash()
        {
            CashAmount = 0f;
            if (Storage == null)
            {
                return;
            }
            foreach (var slot in Storage.ItemSlots)
            {
                var cash = slot?.ItemInstance?.TryCast<Il2CppScheduleOne.ItemFramework.CashInstance>();
                if (cash != null)
                {
                    CashAmount += cash.Balance;
                }
            }
        }
    }

    public class SupplierData : Il2CppSystem.Object
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.UI.Shop.ShopListing> DeliveryShopListings = new(0);
    }

    public class Supplier : Il2CppScheduleOne.NPCs.NPC
    {
        public SupplierStash Stash;

        public SupplierData SupplierData = new();

        public Il2CppScheduleOne.UI.Shop.ShopInterface Shop;

        public float Debt { get; protected set; }

        public bool _deadDropPreparing;

        public Il2CppSystem.Collections.Generic.List<StringIntPair> _deaddropItems = new();

        public void SendUnlocked() => RelationData.Unlock(Il2CppScheduleOne.NPCs.Relation.NPCRelationData.EUnlockType.DirectApproach, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnMessageConversationAssigned()
        {
            base.OnMessageConversationAssigned();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeaddropConfirmed(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.UI.Phone.PhoneShopInterface.CartEntry> cart, float totalPrice)
        {
            _deaddropItems = new Il2CppSystem.Collections.Generic.List<StringIntPair>();
            foreach (var entry in cart)
            {
                if (entry?.Listing?.Item != null && entry.Quantity > 0)
                {
                    _deaddropItems.Add(new StringIntPair(entry.Listing.Item.ID, entry.Quantity));
                }
            }
            _deadDropPreparing = _deaddropItems.Count > 0;
            Debt += totalPrice;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryRecoverDebt()
        {
            if (Debt <= 0f || Stash?.Storage == null)
            {
                return;
            }
            foreach (var slot in Stash.Storage.ItemSlots)
            {
                var cash = slot?.ItemInstance?.TryCast<Il2CppScheduleOne.ItemFramework.CashInstance>();
                if (cash == null || Debt <= 0f)
                {
                    continue;
                }
                var taken = Math.Min(cash.Balance, Debt);
                cash.SetBalance(cash.Balance - taken);
                Debt -= taken;
                slot.ItemDataChanged();
            }
        }
    }

    public class Dealer : Il2CppScheduleOne.NPCs.NPC
    {
    }
}
