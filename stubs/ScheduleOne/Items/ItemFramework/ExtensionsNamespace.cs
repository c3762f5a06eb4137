// Stand-in for the Il2CppScheduleOne.ItemFramework.Extensions namespace: the mod imports it but uses none of its types; this keeps the namespace present.
namespace Il2CppScheduleOne.ItemFramework.Extensions
{
    public static class NamespaceAnchor
    {
    }
}
