// Stand-in for FishNet's Reader (FishNet.Serializing): reads what Writer wrote, failing loudly when the bytes run out.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace FishNet.Serializing
{
    public class Reader
    {
        private readonly ArraySegment<byte> _segment;
        private int _position;

        public Reader(byte[] bytes) : this(new ArraySegment<byte>(bytes)) { }
        public Reader(ArraySegment<byte> segment) => _segment = segment;

        public int Remaining => _segment.Count - _position;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > Remaining) throw new EndOfStreamException($"Reader: needs {count} bytes, {Remaining} remain.");
            ReadOnlySpan<byte> span = _segment.AsSpan(_position, count);
            _position += count;
            return span;
        }

        public byte ReadUInt8Unpacked() => Take(1)[0];
        public byte ReadByte() => ReadUInt8Unpacked();
        public bool ReadBoolean() => ReadByte() != 0;
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32());

        public string ReadStringAllocated()
        {
            int count = ReadInt32();
            return count < 0 ? null : Encoding.UTF8.GetString(Take(count));
        }

        public T[] ReadArrayAllocated<T>()
        {
            int count = ReadInt32();
            if (count < 0) return null;
            T[] result = new T[count];
            for (int i = 0; i < count; i++) result[i] = GenericReader<T>.Read(this);
            return result;
        }
    }
}
