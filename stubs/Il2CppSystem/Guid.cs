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

        public static Guid NewGuid() => new(System.Guid.NewGuid());

        public static Guid Parse(string input) => new(System.Guid.Parse(input));

        public static bool TryParse(string input, out Guid result)
        {
            var ok = System.Guid.TryParse(input, out var value);
            result = new Guid(value);
            return ok;
        }

        public static bool operator ==(Guid a, Guid b) => a._value == b._value;

        public static bool operator !=(Guid a, Guid b) => a._value != b._value;

        public static implicit operator System.Guid(Guid value) => value._value;

        public static implicit operator Guid(System.Guid value) => new(value);

        public bool Equals(Guid other) => _value == other._value;

        public override bool Equals(object obj) => obj is Guid other && Equals(other);

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => _value.ToString();

        public string ToString(string format) => _value.ToString(format);
    }
}
