// Stand-in for the Il2CppScheduleOne.Containers namespace: the mod imports it but uses none of its types; this keeps the namespace present.
namespace Il2CppScheduleOne.Containers
{
    public static class NamespaceAnchor
    {
    }
}
