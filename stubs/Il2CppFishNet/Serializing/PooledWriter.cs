// Stand-in for Il2CppFishNet.Serializing (PooledWriter, PooledReader): byte buffers for network messages.
namespace Il2CppFishNet.Serializing
{
    public class PooledWriter : Il2CppSystem.Object
    {
        private readonly System.IO.MemoryStream _buffer = new();

        public int Length => (int)_buffer.Length;

        public void WriteByte(byte value) => _buffer.WriteByte(value);
    }

    public class PooledReader : Il2CppSystem.Object
    {
        private readonly byte[] _data;
        private int _position;

        public PooledReader(byte[] data)
        {
            _data = data ?? Array.Empty<byte>();
        }

        public int Remaining => _data.Length - _position;

        public int ReadInt32()
        {
            var value = BitConverter.ToInt32(_data, _position);
            _position += 4;
            return value;
        }
    }
}
