// Stand-in for Il2CppFishNet.Object.Synchronizing (SyncVar, SyncList): values that would be replicated; here they just hold their value and report changes.
namespace Il2CppFishNet.Object.Synchronizing
{
    public class SyncVar<T> : Il2CppSystem.Object
    {
        private T _value;

        public SyncVar()
        {
        }

        public SyncVar(T initialValue)
        {
            _value = initialValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                var previous = _value;
                _value = value;
                if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(previous, value))
                {
                    OnChange?.Invoke(previous, value, true);
                }
            }
        }

        public event Action<T, T, bool> OnChange;
    }

    public class SyncList<T> : Il2CppSystem.Collections.Generic.List<T>
    {
    }
}
