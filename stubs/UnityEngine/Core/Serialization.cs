// Stand-in for the engine's serializer: JsonUtility, and the field copy that Instantiate does (references inside the copy remapped).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly Stubs = typeof(Object).Assembly, CoreLib = typeof(object).Assembly;
        static readonly Dictionary<Type, List<(FieldInfo f, bool share)>> _fields = new Dictionary<Type, List<(FieldInfo, bool)>>();

        static bool IsCore(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(ScriptableObject) || t == typeof(GameObject) || t == typeof(Transform);
        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        internal static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        // The types the engine serializes: primitives, enums, strings, engine objects (as references),
        // one-level arrays and lists of these, and [Serializable] classes and structs of the game.
        internal static bool Serializable(Type t)
        {
            if (t == typeof(string) || t.IsPrimitive || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray || IsList(t))
            {
                if (t.IsArray && t.GetArrayRank() != 1) return false;
                Type e = ElementType(t);
                return !e.IsArray && !IsList(e) && Serializable(e);
            }
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.Assembly == CoreLib || t.IsGenericTypeDefinition) return false;
            return t.IsSerializable || (t.IsValueType && t.Assembly == Stubs);
        }

        // Game fields: public or [SerializeField]. Fields declared by stand-in types: all of them (so their state is
        // copied), a reference to a stand-in class that is not serializable being shared rather than copied.
        internal static List<(FieldInfo f, bool share)> Fields(Type type)
        {
            if (_fields.TryGetValue(type, out var list)) return list;
            list = new List<(FieldInfo, bool)>();
            for (Type t = type; t != null && t != typeof(object) && !IsCore(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    bool stub = t.Assembly == Stubs;
                    if (!stub && !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (Serializable(f.FieldType)) list.Add((f, false));
                    else if (stub && f.FieldType.Assembly != CoreLib) list.Add((f, true));
                }
            return _fields[type] = list;
        }

        internal static object New(Type t) => t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // Copies a hierarchy: new objects and components (their field initialisers run), registered in map.
        internal static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src._name, false) { tag = src.tag, layer = src.layer };
            if (!src.activeSelf) g.SetActive(false);
            map[src] = g;
            Transform from = src.transform, to = g.transform;
            map[from] = to;
            to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._gameObject = g;
                if (c is Behaviour b) ((Behaviour)copy)._enabled = b._enabled;
                g._components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in from._children)
            {
                if (child.gameObject._destroyed) continue;
                CopyTree(child.gameObject, map).transform.Attach(to);
            }
            return g;
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var (f, share) in Fields(from.GetType()))
            {
                object v = f.GetValue(from);
                f.SetValue(to, share ? (v is Object o && map.TryGetValue(o, out Object m) ? m : v) : Copy(v, f.FieldType, map, depth));
            }
        }

        static object Copy(object v, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string || type.IsPrimitive || type.IsEnum) return v;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is IList list && (type.IsArray || IsList(type)))
            {
                Type e = ElementType(type);
                IList copy = type.IsArray ? Array.CreateInstance(e, list.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < list.Count; i++)
                    if (type.IsArray) copy[i] = Copy(list[i], e, map, depth); else copy.Add(Copy(list[i], e, map, depth));
                return copy;
            }
            if (depth > 10) return null;
            object n = New(v.GetType());
            CopyFields(v, n, map, depth + 1);
            return n;
        }
    }

    public static class JsonUtility
    {
        static readonly JsonWriterOptions Pretty = new JsonWriterOptions { Indented = true, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly JsonWriterOptions Compact = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, prettyPrint ? Pretty : Compact)) WriteObject(w, obj, 0);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            // This stub creates a type derived from Object like any other class. Unity's FromJson
            // throws an ArgumentException for such types and only lets FromJsonOverwrite fill an
            // existing instance.
            object obj = Cloner.New(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(objectToOverwrite, doc.RootElement);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (depth < 10)
                foreach (var (f, share) in Cloner.Fields(obj.GetType()))
                    if (!share) { w.WritePropertyName(f.Name); WriteValue(w, f.FieldType, f.GetValue(obj), depth); }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type t, object v, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v);
                if (double.IsFinite(d)) { if (t == typeof(float)) w.WriteNumberValue((float)v); else w.WriteNumberValue(d); }
                else w.WriteNumberValue(0);
            }
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (typeof(Object).IsAssignableFrom(t)) { w.WriteStartObject(); w.WriteNumber("instanceID", v is Object o && o ? o._id : 0); w.WriteEndObject(); }
            else if (t.IsArray || Cloner.IsList(t))
            {
                w.WriteStartArray();
                if (v != null) foreach (object e in (IList)v) WriteValue(w, Cloner.ElementType(t), e, depth);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? Cloner.New(t), depth + 1);
        }

        static void ReadInto(object target, JsonElement e)
        {
            foreach (var (f, share) in Cloner.Fields(target.GetType()))
                if (!share && e.TryGetProperty(f.Name, out JsonElement p))
                    try { f.SetValue(target, ReadValue(f.FieldType, p, f.GetValue(target))); }
                    catch (Exception x) when (x is InvalidOperationException || x is FormatException || x is OverflowException) { }
        }

        static object ReadValue(Type t, JsonElement p, object existing)
        {
            if (t == typeof(string)) return p.ValueKind == JsonValueKind.String ? p.GetString() : existing;
            if (t == typeof(bool)) return p.GetBoolean();
            if (t.IsEnum) return Enum.ToObject(t, p.TryGetInt64(out long l) ? l : (long)p.GetDouble());
            if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(p.GetDouble(), t, CultureInfo.InvariantCulture);
            if (t.IsPrimitive) return Convert.ChangeType(p.TryGetInt64(out long n) ? n : (long)p.GetDouble(), t, CultureInfo.InvariantCulture);
            if (typeof(Object).IsAssignableFrom(t)) return existing;
            if (t.IsArray || Cloner.IsList(t))
            {
                if (p.ValueKind != JsonValueKind.Array) return existing;
                Type et = Cloner.ElementType(t);
                var items = new List<object>();
                foreach (JsonElement x in p.EnumerateArray()) items.Add(ReadValue(et, x, null));
                IList list = t.IsArray ? Array.CreateInstance(et, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++) if (t.IsArray) list[i] = items[i]; else list.Add(items[i]);
                return list;
            }
            if (p.ValueKind != JsonValueKind.Object) return existing;
            object obj = existing ?? Cloner.New(t);
            ReadInto(obj, p);
            return obj;
        }
    }
}
