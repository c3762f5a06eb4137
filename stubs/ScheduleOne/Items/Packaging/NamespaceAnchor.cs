// Stand-in for the Il2CppScheduleOne.Packaging namespace: the mod imports it but uses none of its types; this keeps the namespace present.
namespace Il2CppScheduleOne.Packaging
{
    public static class NamespaceAnchor
    {
    }
}
