// Stand-in for FishNet's Writer (FishNet.Serializing): a growable buffer; little-endian ints, IEEE floats, length-prefixed UTF-8 strings and arrays (-1 = null).
using System;
using System.Buffers.Binary;
using System.Text;

namespace FishNet.Serializing
{
    public class Writer
    {
        private byte[] _buffer = new byte[64];
        public int Length { get; private set; }

        public ArraySegment<byte> GetArraySegment() => new ArraySegment<byte>(_buffer, 0, Length);

        private Span<byte> Take(int count)
        {
            if (Length + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
            Span<byte> span = _buffer.AsSpan(Length, count);
            Length += count;
            return span;
        }

        public void WriteByte(byte value) => Take(1)[0] = value;
        public void WriteUInt8Unpacked(byte value) => WriteByte(value);
        public void WriteBoolean(bool value) => WriteByte(value ? (byte)1 : (byte)0);
        public void WriteInt32(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void WriteUInt32(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void WriteSingle(float value) => WriteInt32(BitConverter.SingleToInt32Bits(value));

        public void WriteString(string value)
        {
            if (value == null) { WriteInt32(-1); return; }
            int count = Encoding.UTF8.GetByteCount(value);
            WriteInt32(count);
            Encoding.UTF8.GetBytes(value, Take(count));
        }

        // Length (-1 for null), then each element through GenericWriter<T> (built in for primitives).
        public void WriteArray<T>(T[] value)
        {
            if (value == null) { WriteInt32(-1); return; }
            WriteInt32(value.Length);
            foreach (T item in value) GenericWriter<T>.Write(this, item);
        }
    }
}
