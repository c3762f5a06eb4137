// Stand-in for the Il2CppScheduleOne.Core.Items.Framework.Types namespace: the mod imports it but uses none of its types; this keeps the namespace present.
namespace Il2CppScheduleOne.Core.Items.Framework.Types
{
    public static class NamespaceAnchor
    {
    }
}
