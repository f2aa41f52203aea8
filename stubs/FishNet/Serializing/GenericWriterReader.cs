// Stand-in for FishNet's GenericWriter<T>/GenericReader<T>: the per-type writer and reader that generated code registers.
using System;

namespace FishNet.Serializing
{
    public static class GenericWriter<T>
    {
        private static Action<Writer, T> _write = (Action<Writer, T>)Builtins.Writer(typeof(T));

        public static void SetWrite(Action<Writer, T> write) => _write = write;

        public static void Write(Writer writer, T value)
        {
            if (_write == null) throw new InvalidOperationException($"No writer is registered for {typeof(T).FullName}.");
            _write(writer, value);
        }
    }

    public static class GenericReader<T>
    {
        private static Func<Reader, T> _read = (Func<Reader, T>)Builtins.Reader(typeof(T));

        public static void SetRead(Func<Reader, T> read) => _read = read;

        public static T Read(Reader reader)
        {
            if (_read == null) throw new InvalidOperationException($"No reader is registered for {typeof(T).FullName}.");
            return _read(reader);
        }
    }

    // Primitive element types that WriteArray/ReadArrayAllocated handle without registration.
    internal static class Builtins
    {
        internal static Delegate Writer(Type t) =>
            t == typeof(string) ? new Action<Writer, string>((w, v) => w.WriteString(v))
            : t == typeof(int) ? new Action<Writer, int>((w, v) => w.WriteInt32(v))
            : t == typeof(uint) ? new Action<Writer, uint>((w, v) => w.WriteUInt32(v))
            : t == typeof(float) ? new Action<Writer, float>((w, v) => w.WriteSingle(v))
            : t == typeof(bool) ? new Action<Writer, bool>((w, v) => w.WriteBoolean(v))
            : t == typeof(byte) ? new Action<Writer, byte>((w, v) => w.WriteByte(v))
            : null;

        internal static Delegate Reader(Type t) =>
            t == typeof(string) ? new Func<Reader, string>(r => r.ReadStringAllocated())
            : t == typeof(int) ? new Func<Reader, int>(r => r.ReadInt32())
            : t == typeof(uint) ? new Func<Reader, uint>(r => r.ReadUInt32())
            : t == typeof(float) ? new Func<Reader, float>(r => r.ReadSingle())
            : t == typeof(bool) ? new Func<Reader, bool>(r => r.ReadBoolean())
            : t == typeof(byte) ? new Func<Reader, byte>(r => r.ReadByte())
            : null;
    }
}
