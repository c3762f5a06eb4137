// Stand-in for Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase: every wrapped object has a unique Pointer and can be cast.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer;

        public IntPtr Pointer { get; private set; }

        public Il2CppObjectBase()
        {
            Pointer = NewPointer();
        }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer == IntPtr.Zero ? NewPointer() : pointer;
        }

        public static IntPtr NewPointer() => new IntPtr(System.Threading.Interlocked.Increment(ref _nextPointer) * 16);

        protected void RenewPointer() => Pointer = NewPointer();

        internal Il2CppObjectBase CopyPlain()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy.RenewPointer();
            return copy;
        }

        /// <summary>
        /// A plain managed as-cast here, whereas Il2CppInterop checks the native class and can
        /// return a new wrapper.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().FullName} cannot be cast to {typeof(T).FullName}");
    }
}
