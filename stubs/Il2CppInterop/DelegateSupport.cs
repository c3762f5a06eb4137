// Stand-in for Il2CppInterop.Runtime.DelegateSupport: turns a managed delegate into the wrapped delegate type.
namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>
        /// Gives a managed delegate; Il2CppInterop builds an IL2CPP delegate calling it.
        /// </summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : class
        {
            if (@delegate == null)
            {
                return null;
            }
            if (@delegate is T same)
            {
                return same;
            }
            if (typeof(Delegate).IsAssignableFrom(typeof(T)))
            {
                return Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method) as T;
            }
            return (T)Activator.CreateInstance(typeof(T), @delegate);
        }
    }
}
