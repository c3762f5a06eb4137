// Stand-in for Il2CppScheduleOne.Equipping: the held view of an item, its viewmodel placement and the seed variant.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour
    {
        public bool CanInteractWhenEquipped { get; set; } = true;

        public bool CanPickUpWhenEquipped { get; set; } = true;

        public ItemInstance itemInstance { get; protected set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Equip(ItemInstance item) => itemInstance = item;
    }

    public class Equippable_Viewmodel : Equippable
    {
        public Vector3 localPosition;

        public Vector3 localEulerAngles;

        public Vector3 localScale = Vector3.one;

        public AvatarEquippable AvatarEquippable { get; set; }

        public override void Equip(ItemInstance item)
        {
            base.Equip(item);
            transform.localPosition = localPosition;
            transform.localEulerAngles = localEulerAngles;
            transform.localScale = localScale;
        }
    }

    public class Equippable_Seed : Equippable_Viewmodel
    {
        public SeedDefinition Seed { get; set; }
    }
}
