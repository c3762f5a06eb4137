// Stand-in for Il2CppFishNet.Serializing (PooledWriter, PooledReader): byte buffers for network messages.
namespace Il2CppFishNet.Serializing
{
    public class PooledWriter : Il2CppSystem.Object
    {
        private readonly System.IO.MemoryStream _buffer = new();

        public int Length => (int)_buffer.Length;

        public void WriteByte(byte value) => _buffer.WriteByte(value);

        public void WriteInt32(int value) => _buffer.Write(BitConverter.GetBytes(value));

        public void WriteString(string value)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty);
            WriteInt32(bytes.Length);
            _buffer.Write(bytes);
        }

        public byte[] GetArraySegment() => _buffer.ToArray();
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

        public byte ReadByte() => _data[_position++];

        public int ReadInt32()
        {
            var value = BitConverter.ToInt32(_data, _position);
            _position += 4;
            return value;
        }

        public string ReadString()
        {
            var length = ReadInt32();
            var value = System.Text.Encoding.UTF8.GetString(_data, _position, length);
            _position += length;
            return value;
        }
    }
}
