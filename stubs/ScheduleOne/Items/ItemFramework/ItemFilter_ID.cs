// Stand-in for Il2CppScheduleOne.ItemFramework.ItemFilter_ID: accepts (whitelist) or rejects (blacklist) items by ID.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemFilter_ID : ItemFilter
    {
        public ItemFilter_ID()
        {
        }

        public ItemFilter_ID(Il2CppSystem.Collections.Generic.List<string> ids)
        {
            IDs = ids ?? new();
        }

        public bool IsWhitelist { get; set; } = true;

        public Il2CppSystem.Collections.Generic.List<string> IDs { get; set; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoesItemMatchFilter(ItemInstance instance)
        {
            var listed = instance?.Definition != null && IDs.Contains(instance.Definition.ID);
            return IsWhitelist ? listed : !listed;
        }
    }
}
