// Stand-in for Il2CppSystem.String: a wrapped managed string.
namespace Il2CppSystem
{
    public class String : Object
    {
        public String(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;

        public static implicit operator String(string value) => value == null ? null : new String(value);
    }
}
