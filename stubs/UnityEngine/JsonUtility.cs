// Stand-in of the Unity engine: JsonUtility (JSON of serialisable fields, through System.Text.Json).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// This stub has only FromJson&lt;T&gt; and the one-argument ToJson, while Unity's JsonUtility
    /// also offers FromJson(string, Type), FromJsonOverwrite and a ToJson overload with pretty
    /// printing.
    /// </summary>
    public static class JsonUtility
    {
        // Unity stops nesting serialised classes at depth 10 (this also ends self-referencing types).
        const int MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fields = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly JsonWriterOptions writerOptions = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            Type type = typeof(T);
            if (typeof(Object).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(json));
            try
            {
                if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                    throw new ArgumentException("JSON must represent an object type.");
                object value = ReadObject(ref reader, type, null);
                if (reader.Read()) throw new ArgumentException("JSON parse error: unexpected data after the root object.");
                return (T)value;
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is FormatException)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var buffer = new System.IO.MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer, writerOptions)) WriteObject(writer, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }

        static FieldInfo[] Fields(Type type) => fields.GetOrAdd(type, Collect);

        static FieldInfo[] Collect(Type t)
        {
            var chain = new List<Type>();
            for (Type k = t; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType) chain.Insert(0, k);
            var list = new List<FieldInfo>();
            foreach (Type k in chain)
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || Marked(f)) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && Supported(f.FieldType)) list.Add(f);
            return list.ToArray();
        }

        static bool Marked(FieldInfo f)
        {
            foreach (object a in f.GetCustomAttributes(false))
                if (a.GetType().FullName == "UnityEngine.SerializeField") return true;
            return false;
        }

        static bool Scalar(Type t) => t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr) || t.IsEnum || t == typeof(string);

        static Type Element(Type t) => t.IsArray ? (t.GetArrayRank() == 1 ? t.GetElementType() : null)
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Composite(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t.IsAbstract || t.IsInterface || t.IsArray || t.ContainsGenericParameters
                || typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            // Unity serialises its own value types (Vector3, Color, ...) and [Serializable] user types, never BCL ones
            // such as Dictionary or Nullable.
            if (t.Namespace == "UnityEngine") return t.IsValueType;
            return t.IsDefined(typeof(SerializableAttribute), false) && (t.Namespace == null || !t.Namespace.StartsWith("System", StringComparison.Ordinal));
        }

        static bool Supported(Type t)
        {
            Type e = Element(t);
            if (e != null) return Element(e) == null && (Scalar(e) || Composite(e));
            return Scalar(t) || Composite(t);
        }

        static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            ConstructorInfo c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return c != null ? c.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        static object ReadObject(ref Utf8JsonReader reader, Type type, object target)
        {
            target ??= Create(type);
            FieldInfo[] list = Fields(type);
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string name = reader.GetString();
                reader.Read();
                FieldInfo field = Array.Find(list, f => f.Name == name);
                if (field == null) reader.Skip();
                else field.SetValue(target, ReadValue(ref reader, field.FieldType, field.GetValue(target)));
            }
            return target;
        }

        // A value of the wrong kind is skipped and the current value kept, as a missing field would be.
        static object ReadValue(ref Utf8JsonReader reader, Type type, object current)
        {
            JsonTokenType token = reader.TokenType;
            if (type == typeof(string))
            {
                if (token == JsonTokenType.String) return reader.GetString();
                if (token == JsonTokenType.Null) return null;
            }
            else if (type == typeof(bool))
            {
                if (token == JsonTokenType.True || token == JsonTokenType.False) return token == JsonTokenType.True;
            }
            else if (type.IsPrimitive || type.IsEnum)
            {
                if (token == JsonTokenType.Number) return Number(ref reader, type, current);
                if (token == JsonTokenType.String && (type == typeof(float) || type == typeof(double))
                    && double.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double named))
                    return type == typeof(float) ? (object)(float)named : named;
            }
            else if (Element(type) is Type element)
            {
                if (token == JsonTokenType.StartArray || token == JsonTokenType.Null)
                {
                    var items = new List<object>();
                    if (token == JsonTokenType.StartArray)
                        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                            items.Add(ReadValue(ref reader, element, element.IsValueType ? Activator.CreateInstance(element) : null));
                    IList result = type.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(type);
                    for (int i = 0; i < items.Count; i++)
                        if (type.IsArray) result[i] = items[i]; else result.Add(items[i]);
                    return result;
                }
            }
            else
            {
                // JSON null leaves a class field null (the game reads a null result, lastHalf or scoreboard as absent).
                if (token == JsonTokenType.StartObject) return ReadObject(ref reader, type, current);
                if (token == JsonTokenType.Null && !type.IsValueType) return null;
                reader.Skip();
                return current;
            }
            reader.Skip();
            return current;
        }

        static object Number(ref Utf8JsonReader reader, Type type, object current)
        {
            Type t = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            if (t == typeof(float) && reader.TryGetSingle(out float f)) return f;
            if (t == typeof(ulong) && reader.TryGetUInt64(out ulong u)) return u;
            double d;
            if (reader.TryGetInt64(out long l)) d = l;
            else if (reader.TryGetDouble(out d)) l = (long)d;
            else return current;
            object value;
            unchecked
            {
                switch (Type.GetTypeCode(t))
                {
                    case TypeCode.Single: value = (float)d; break;
                    case TypeCode.Double: value = d; break;
                    case TypeCode.SByte: value = (sbyte)l; break;
                    case TypeCode.Byte: value = (byte)l; break;
                    case TypeCode.Int16: value = (short)l; break;
                    case TypeCode.UInt16: value = (ushort)l; break;
                    case TypeCode.Char: value = (char)l; break;
                    case TypeCode.Int32: value = (int)l; break;
                    case TypeCode.UInt32: value = (uint)l; break;
                    case TypeCode.UInt64: value = (ulong)l; break;
                    default: value = l; break;
                }
            }
            return type.IsEnum ? Enum.ToObject(type, value) : value;
        }

        static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            writer.WriteStartObject();
            foreach (FieldInfo field in Fields(type))
            {
                if (depth >= MaxDepth && !Scalar(field.FieldType)) continue;
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.GetValue(obj), field.FieldType, depth);
            }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string)) writer.WriteStringValue((string)value ?? "");
            else if (type == typeof(bool)) writer.WriteBooleanValue((bool)value);
            else if (type == typeof(float) || type == typeof(double))
            {
                double d = Convert.ToDouble(value);
                // JSON has no NaN or infinity: those go as strings, which FromJson reads back.
                if (double.IsNaN(d) || double.IsInfinity(d)) writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                else if (type == typeof(float)) writer.WriteNumberValue((float)value);
                else writer.WriteNumberValue(d);
            }
            else if (type.IsPrimitive || type.IsEnum)
            {
                Type t = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                if (t == typeof(ulong)) writer.WriteNumberValue(Convert.ToUInt64(value));
                else if (t == typeof(char)) writer.WriteNumberValue((int)(char)value);
                else writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (Element(type) is Type element)
            {
                writer.WriteStartArray();
                if (value != null)
                    foreach (object item in (IEnumerable)value) WriteValue(writer, item, element, depth + 1);
                writer.WriteEndArray();
            }
            else WriteObject(writer, value ?? Create(type), type, depth + 1);
        }
    }
}
