// Stand-in for Il2CppScheduleOne.EntityFramework.BuildableItem: a placed object with its item, GUID and owning property, set when it
// is initialized; can be picked up or destroyed.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : Il2CppFishNet.Object.NetworkBehaviour
    {
        public ItemInstance ItemInstance { get; set; }

        public Guid GUID { get; set; } = Guid.NewGuid();

        private Il2CppScheduleOne.Property.Property _parentProperty;

        public Il2CppScheduleOne.Property.Property ParentProperty
        {
            get => _parentProperty;
            set
            {
                _parentProperty?.BuildableItems.Remove(this);
                _parentProperty = value;
                if (value != null && !value.BuildableItems.Contains(this))
                {
                    value.BuildableItems.Add(this);
                }
            }
        }

        public bool Initialized { get; set; }

        public bool isGhost { get; set; }

        public bool IsPickedUp { get; private set; }

        public UnityEngine.BoxCollider BoundingCollider;

        public event Action onDestroyed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeBuildableItem(ItemInstance instance, string GUID, string parentPropertyCode)
        {
            ItemInstance = instance;
            this.GUID = new Guid(GUID);
            ParentProperty = Il2CppScheduleOne.Property.Property.Properties.Find(p => p.PropertyCode == parentPropertyCode);
            Initialized = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanBePickedUp(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanBeDestroyed(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PickupItem()
        {
            if (!CanBePickedUp(out _))
            {
                return;
            }
            IsPickedUp = true;
            if (ItemInstance != null)
            {
                Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance?.AddItemToInventory(ItemInstance.GetCopy(1));
            }
            DestroyItem();
        }

        public void Destroy_Server() => DestroyItem(false);

        public virtual void DestroyItem(bool callOnServer = true)
        {
            ParentProperty?.BuildableItems.Remove(this);
            onDestroyed?.Invoke();
            if (gameObject != null)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
            else
            {
                UnityEngine.Object.Destroy(this);
            }
        }
    }
}
