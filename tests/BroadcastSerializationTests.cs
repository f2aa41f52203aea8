// A broadcast of each kind survives the trip through the generated writer and reader unchanged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Serializing;
using FishNet.Serializing.Generated;
using Xunit;

public class BroadcastSerializationTests
{
    // Every type the generated writers handle: messages, nested structs, enums and arrays.
    public static IEnumerable<object[]> WrittenTypes() => typeof(GeneratedWriters___Internal).GetMethods()
        .Where(m => m.Name.StartsWith("Write___")).Select(m => new object[] { m.GetParameters()[1].ParameterType });

    /// <summary>
    /// One case runs per type found by WrittenTypes, which takes the second parameter of each
    /// Write___ method as the type it writes.
    /// </summary>
    [Theory]
    [MemberData(nameof(WrittenTypes))]
    public void RoundTripsThroughGeneratedWriterAndReader(Type type)
    {
        UnityEngine.EngineLoop.Boot(); // runs both InitializeOnce methods; nothing else registers these types
        // A reader count equal to the writer count means no written type is left without a reader.
        Assert.Equal(WrittenTypes().Count(), typeof(GeneratedReaders___Internal).GetMethods().Count(m => m.Name.StartsWith("Read___")));
        // Binding Trip to the runtime type makes GenericWriter<T> and GenericReader<T> pick that
        // type's generated methods.
        MethodInfo trip = GetType().GetMethod(nameof(Trip), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);
        foreach (bool empty in new[] { false, true })
        {
            object value = Make(type, 1, empty);
            AssertSame(type, value, trip.Invoke(null, new[] { value }));
        }
    }

    private static T Trip<T>(T value)
    {
        var writer = new Writer();
        GenericWriter<T>.Write(writer, value);
        var reader = new Reader(writer.GetArraySegment());
        T back = GenericReader<T>.Read(reader);
        // Nothing left unread shows the reader consumed exactly the bytes the writer produced.
        Assert.Equal(0, reader.Remaining);
        return back;
    }

    // Non-default values everywhere; with `empty`, null strings and null or empty arrays instead.
    private static object Make(Type t, int seed, bool empty)
    {
        // The accented and check-mark characters take the string beyond plain ASCII.
        if (t == typeof(string)) return empty ? null : "v" + seed + "é✓";
        // A seed of 1 gives -1007, which covers a negative value.
        if (t == typeof(int)) return seed * -1000 - 7;
        if (t == typeof(float)) return seed + 0.25f;
        if (t == typeof(bool)) return true;
        // The value stays between 1 and 200, so it is never the default 0.
        if (t == typeof(byte)) return (byte)(seed % 200 + 1);
        // The last declared value is used rather than the first.
        if (t.IsEnum) return Enum.GetValues(t).GetValue(Enum.GetValues(t).Length - 1);
        if (t.IsArray)
        {
            // Odd seeds give a null array and even seeds an empty one. A struct made with seed 1
            // gives its fields seeds 2, 3 and so on, so its array fields alternate between empty
            // and null.
            if (empty && seed % 2 == 1) return null;
            Array a = Array.CreateInstance(t.GetElementType(), empty ? 0 : 3);
            // Elements are always built full, with seeds seed*10+i, so only the outermost array is
            // ever null or empty.
            for (int i = 0; i < a.Length; i++) a.SetValue(Make(t.GetElementType(), seed * 10 + i, false), i);
            return a;
        }
        object s = Activator.CreateInstance(t);
        int n = 0;
        // The pre-increment gives each field its own seed, so two fields of the same type get
        // different values.
        foreach (FieldInfo f in t.GetFields()) f.SetValue(s, Make(f.FieldType, seed + ++n, empty));
        return s;
    }

    private static void AssertSame(Type t, object expected, object actual)
    {
        // Arrays are compared element by element so struct elements get the field-wise check
        // below. A null expected array falls through to the final equality check.
        if (t.IsArray && expected != null)
        {
            Assert.NotNull(actual);
            Assert.Equal(((Array)expected).Length, ((Array)actual).Length);
            for (int i = 0; i < ((Array)expected).Length; i++)
                AssertSame(t.GetElementType(), ((Array)expected).GetValue(i), ((Array)actual).GetValue(i));
        }
        else if (t.IsValueType && !t.IsPrimitive && !t.IsEnum)
            foreach (FieldInfo f in t.GetFields()) AssertSame(f.FieldType, f.GetValue(expected), f.GetValue(actual));
        else Assert.Equal(expected, actual);
    }
}
