// Stand-in for the Unity engine: JsonUtility with Unity's field rules, handing on to Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            if (obj is Object uo && !uo.IsAlive) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || obj is string || t.IsEnum) return "{}";
            var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                UnityJson.Serializer.Serialize(w, obj);
            return sw.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (type.IsAbstract || type.IsInterface) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = SerializationRules.NewInstance(type);
            Populate(json, target);
            return target;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            Populate(json, objectToOverwrite);
        }
        static void Populate(string json, object target)
        {
            try
            {
                using (var r = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                    UnityJson.Serializer.Populate(r, target);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            UnityJson.FillNulls(target, 0);
        }
    }

    /// <summary>The Newtonsoft set-up that follows Unity's serialization rules; also used for assets in Resources.</summary>
    internal static class UnityJson
    {
        [ThreadStatic] internal static Func<string, Type, Object> s_Resolve;
        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DateParseHandling = DateParseHandling.None,
            FloatFormatHandling = FloatFormatHandling.String,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Culture = System.Globalization.CultureInfo.InvariantCulture,
        });

        internal static Object Resolve(string path, Type type) => s_Resolve != null ? s_Resolve(path, type) : Resources.Load(path, type);

        /// <summary>Unity never leaves a nested serializable class, list or array null.</summary>
        internal static void FillNulls(object obj, int depth)
        {
            if (obj == null || depth > 10) return;
            foreach (var f in SerializationRules.SerializedFields(obj.GetType()))
            {
                var ft = f.FieldType;
                if (typeof(Object).IsAssignableFrom(ft) || ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) continue;
                var v = f.GetValue(obj);
                if (v == null)
                {
                    v = EmptyFor(ft);
                    if (v == null) continue;
                    f.SetValue(obj, v);
                }
                if (v is IList list) { foreach (var e in list) if (e != null && !(e is Object) && !e.GetType().IsPrimitive && !(e is string) && !e.GetType().IsValueType) FillNulls(e, depth + 1); }
                else if (!ft.IsValueType) FillNulls(v, depth + 1);
            }
        }
        internal static object EmptyFor(Type ft)
        {
            if (ft.IsArray) return Array.CreateInstance(ft.GetElementType(), 0);
            if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(ft);
            if (ft.IsClass && !typeof(Object).IsAssignableFrom(ft) && SerializationRules.IsSerializableType(ft) && !ft.IsAbstract) return SerializationRules.NewInstance(ft);
            return null;
        }

        sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var l = new List<MemberInfo>();
                foreach (var f in SerializationRules.SerializedFields(objectType)) l.Add(f);
                return l;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (c.DefaultCreator == null && !objectType.IsAbstract) c.DefaultCreator = () => SerializationRules.NewInstance(objectType);
                return c;
            }
            protected override JsonContract CreateContract(Type objectType)
            {
                if (SerializationRules.IsSerializableType(objectType) && !objectType.IsPrimitive && !objectType.IsEnum && objectType != typeof(string) && !objectType.IsArray
                    && !(objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>)))
                    return CreateObjectContract(objectType);
                return base.CreateContract(objectType);
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                var f = (FieldInfo)member;
                p.Readable = true;
                p.Writable = true;
                p.ShouldSerialize = null;
                p.DefaultValueHandling = DefaultValueHandling.Include;
                p.NullValueHandling = NullValueHandling.Include;
                p.ValueProvider = new NonNullProvider(f);
                var ft = f.FieldType;
                if (typeof(Object).IsAssignableFrom(ft)) p.Converter = ObjectRefConverter.Instance;
                else if (ft.IsArray && typeof(Object).IsAssignableFrom(ft.GetElementType())) p.ItemConverter = ObjectRefConverter.Instance;
                else if (ft.IsGenericType && typeof(Object).IsAssignableFrom(ft.GetGenericArguments()[0])) p.ItemConverter = ObjectRefConverter.Instance;
                return p;
            }
        }

        /// <summary>Writes null strings as "", null lists/arrays as [] and null nested classes as their defaults, as Unity does.</summary>
        sealed class NonNullProvider : IValueProvider
        {
            readonly FieldInfo m_Field;
            public NonNullProvider(FieldInfo f) { m_Field = f; }
            public object GetValue(object target)
            {
                var v = m_Field.GetValue(target);
                if (v != null) return v;
                if (m_Field.FieldType == typeof(string)) return "";
                return typeof(Object).IsAssignableFrom(m_Field.FieldType) ? null : EmptyFor(m_Field.FieldType);
            }
            public void SetValue(object target, object value)
            {
                if (value == null && m_Field.FieldType.IsValueType) return;
                m_Field.SetValue(target, value);
            }
        }

        /// <summary>A UnityEngine.Object field: written as {"instanceID":n}; read from a Resources path (string) or an instanceID.</summary>
        sealed class ObjectRefConverter : JsonConverter
        {
            internal static readonly ObjectRefConverter Instance = new ObjectRefConverter();
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var o = value as Object;
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(o != null && o.IsAlive ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var tok = JToken.Load(reader);
                // A string is treated as a Resources path and loaded through Resolve, which uses
                // s_Resolve when it is set. Unity's JsonUtility does not load object references
                // from strings.
                if (tok.Type == JTokenType.String)
                {
                    var s = (string)tok;
                    return string.IsNullOrEmpty(s) ? null : Resolve(s, objectType);
                }
                if (tok is JObject jo && jo["instanceID"] != null)
                {
                    int id = (int)jo["instanceID"];
                    return existingValue is Object e && e.GetInstanceID() == id && id != 0 ? e : null;
                }
                return null;
            }
        }
    }
}
