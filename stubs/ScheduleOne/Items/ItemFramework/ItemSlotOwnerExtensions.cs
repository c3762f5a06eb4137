// Stand-in for Il2CppInterop's casts on the wrapped IItemSlotOwner interface: TryCast/Cast to and from the owner interface.
namespace Il2CppScheduleOne.ItemFramework
{
    public static class ItemSlotOwnerExtensions
    {
        /// <summary>
        /// A null value gives null here. Il2CppInterop's TryCast is an instance method, so calling
        /// it on null throws.
        /// </summary>
        public static T TryCast<T>(this object value) where T : class => value as T;

        public static T Cast<T>(this object value) where T : class =>
            value as T ?? throw new InvalidCastException($"{value?.GetType().FullName} cannot be cast to {typeof(T).FullName}");
    }
}
