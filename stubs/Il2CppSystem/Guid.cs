// Stand-in for Il2CppSystem.Guid: a wrapped System.Guid.
namespace Il2CppSystem
{
    public struct Guid : IEquatable<Guid>
    {
        private readonly System.Guid _value;

        public Guid(System.Guid value)
        {
            _value = value;
        }

        public Guid(string value)
        {
            _value = System.Guid.Parse(value);
        }

        public static readonly Guid Empty = new(System.Guid.Empty);

        public static bool operator ==(Guid a, Guid b) => a._value == b._value;

        public static bool operator !=(Guid a, Guid b) => a._value != b._value;

        public bool Equals(Guid other) => _value == other._value;

        public override bool Equals(object obj) => obj is Guid other && Equals(other);

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => _value.ToString();
    }
}
