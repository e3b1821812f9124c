// Stand-in for the Unity engine: JsonUtility through System.Text.Json. Serialized are the public and
// [SerializeField] instance fields of [Serializable] types; enums as ints; lists and arrays; no nulls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            object obj = Create(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        /// <summary>
        /// FromJsonOverwrite is private here, whereas in Unity it is a public method of
        /// JsonUtility.
        /// </summary>
        static void FromJsonOverwrite(string json, object obj)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
                if (doc.RootElement.ValueKind == JsonValueKind.Object) ReadFields(doc.RootElement, obj);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static object Create(Type t) => t == typeof(string) ? "" : Activator.CreateInstance(t, true);

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            return chain.SelectMany(c => c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Supported(f.FieldType));
        }

        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsDefined(typeof(SerializableAttribute), false);

        static Type Element(Type t) => t.IsArray ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Supported(Type t)
        {
            Type e = Element(t);
            if (e != null) return Element(e) == null && Serializable(e);
            return Serializable(t) && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t);
        }

        static void ReadFields(JsonElement el, object obj)
        {
            foreach (FieldInfo f in Fields(obj.GetType()))
                if (el.TryGetProperty(f.Name, out JsonElement v))
                    f.SetValue(obj, Read(v, f.FieldType, f.GetValue(obj)));
        }

        static object Read(JsonElement v, Type t, object current)
        {
            Type e = Element(t);
            if (e != null)
            {
                var items = new List<object>();
                if (v.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement it in v.EnumerateArray()) items.Add(Read(it, e, null));
                IList list = t.IsArray ? Array.CreateInstance(e, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++)
                    if (t.IsArray) list[i] = items[i]; else list.Add(items[i]);
                return list;
            }
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();
            if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(Number(v)));
            if (t.IsPrimitive) return Convert.ChangeType(t == typeof(float) || t == typeof(double) ? Number(v) : Math.Round(Number(v)), t);
            object obj = current ?? Create(t);
            if (v.ValueKind == JsonValueKind.Object) ReadFields(v, obj);
            return obj;
        }

        static double Number(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.True => 1,
            JsonValueKind.String when double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) => d,
            _ => 0,
        };

        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                Write(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void Write(Utf8JsonWriter w, object v, Type t)
        {
            Type e = Element(t);
            if (e != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (object it in (IEnumerable)v) Write(w, it, e);
                w.WriteEndArray();
            }
            else if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToDecimal(v));
            else WriteObject(w, v ?? Create(t));
        }
    }
}
