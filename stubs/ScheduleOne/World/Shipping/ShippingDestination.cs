// Stand-in for Il2CppScheduleOne.Shipping.ShippingDestination: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.Shipping
{
    public class ShippingDestination : UnityEngine.MonoBehaviour
    {
    }
}
