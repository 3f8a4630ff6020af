// Stand-in for the Unity engine: JsonUtility with Unity's serialization rules (public fields and
// [SerializeField] private fields, base class fields first; [Serializable] classes and structs, arrays and
// List<T>, enums as numbers; no properties, dictionaries, interfaces or nested collections; null strings,
// arrays and serializable classes are written as empty values). The JSON work is handed to Newtonsoft.Json.
// Written for this project from Unity's documented behaviour; it is not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Serializes with Newtonsoft.Json through a contract resolver that exposes only the fields
    /// that meet the serialization rules, in order from base class to derived class. Null strings,
    /// arrays, lists and serializable classes are written as empty values, and engine object
    /// references go through a converter. FromJson creates the instance, using the default
    /// constructor or else an uninitialized object. FromJson and FromJsonOverwrite both parse the
    /// text to a single JSON object first, then fill the instance, and turn any parse failure into
    /// an ArgumentException.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializer s_Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            TypeNameHandling = TypeNameHandling.None,
            NullValueHandling = NullValueHandling.Include,
            MaxDepth = 64,
        });

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            if (obj is Object && !(obj is MonoBehaviour) && !(obj is ScriptableObject))
                throw new ArgumentException("JsonUtility.ToJson does not support engine types.");
            Type type = obj.GetType();
            if (type.IsPrimitive || type == typeof(string) || type.IsArray || typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && !UnityContractResolver.IsSerializableClass(type))
                return "{}";
            var text = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4, IndentChar = ' ' })
                s_Serializer.Serialize(writer, obj, type);
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsAbstract || type.IsSubclassOf(typeof(Object)))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object instance = UnityContractResolver.CreateInstance(type);
            return Populate(json, instance, type);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (objectToOverwrite is Object && !(objectToOverwrite is MonoBehaviour) && !(objectToOverwrite is ScriptableObject))
                throw new ArgumentException("Engine types cannot be overwritten from JSON.");
            Populate(json, objectToOverwrite, objectToOverwrite.GetType());
        }

        private static object Populate(string json, object instance, Type type)
        {
            JToken token;
            try
            {
                using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
                token = JToken.ReadFrom(reader);
                while (reader.Read())
                    if (reader.TokenType != JsonToken.Comment)
                        throw new ArgumentException("JSON parse error: The document root must not be followed by other values.");
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
            if (token.Type != JTokenType.Object) throw new ArgumentException("JSON must represent an object type.");
            try
            {
                if (type.IsValueType)
                {
                    // A boxed struct is populated in place and returned boxed.
                    using JsonReader reader = token.CreateReader();
                    return s_Serializer.Deserialize(reader, type);
                }
                using (JsonReader reader = token.CreateReader()) s_Serializer.Populate(reader, instance);
                return instance;
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
        }
    }

    /// <summary>Unity's field rules as a Newtonsoft contract resolver.</summary>
    internal sealed class UnityContractResolver : DefaultContractResolver
    {
        private static readonly HashSet<Type> s_EngineStructs = new HashSet<Type>
        {
            typeof(Vector2), typeof(Vector3), typeof(Vector4), typeof(Vector2Int), typeof(Quaternion), typeof(Color), typeof(Color32),
        };

        private static readonly ObjectReferenceConverter s_ObjectReferences = new ObjectReferenceConverter();

        internal static object CreateInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        internal static bool IsSerializableClass(Type type)
            => (type.IsDefined(typeof(SerializableAttribute), false) || s_EngineStructs.Contains(type))
               && !type.IsAbstract && !type.IsInterface && !typeof(Delegate).IsAssignableFrom(type)
               && (type.Namespace == null || !type.Namespace.StartsWith("System", StringComparison.Ordinal));

        private static bool IsSimple(Type type) => type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr) || type == typeof(string) || type.IsEnum;

        private static bool IsSerializableElement(Type type) => IsSimple(type) || typeof(Object).IsAssignableFrom(type) || IsSerializableClass(type);

        internal static bool IsSerializableFieldType(Type type)
        {
            if (IsSerializableElement(type)) return true;
            Type element = ElementType(type);
            return element != null && IsSerializableElement(element);
        }

        private static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        protected override JsonContract CreateContract(Type objectType)
        {
            if (IsSimple(objectType)) return base.CreateContract(objectType);
            // Arrays (byte[] included) and lists are JSON arrays, as Unity writes them.
            if (ElementType(objectType) != null) return CreateArrayContract(objectType);
            JsonObjectContract contract = CreateObjectContract(objectType);
            contract.Converter = null;
            contract.OverrideCreator = null;
            contract.DefaultCreator = () => CreateInstance(objectType);
            contract.DefaultCreatorNonPublic = false;
            contract.OnDeserializedCallbacks.Clear();
            contract.OnDeserializingCallbacks.Clear();
            contract.OnSerializedCallbacks.Clear();
            contract.OnSerializingCallbacks.Clear();
            contract.OnErrorCallbacks.Clear();
            contract.ExtensionDataGetter = null;
            contract.ExtensionDataSetter = null;
            return contract;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                chain.Insert(0, t);
            if (s_EngineStructs.Contains(type)) chain.Add(type);
            var properties = new List<JsonProperty>();
            var names = new HashSet<string>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) continue;
                    if (!IsSerializableFieldType(field.FieldType) || !names.Add(field.Name)) continue;
                    properties.Add(CreateFieldProperty(field));
                }
            }
            return properties;
        }

        private static JsonProperty CreateFieldProperty(FieldInfo field)
        {
            Type type = field.FieldType;
            Type element = ElementType(type);
            var property = new JsonProperty
            {
                PropertyName = field.Name,
                UnderlyingName = field.Name,
                PropertyType = type,
                DeclaringType = field.DeclaringType,
                ValueProvider = new UnityFieldValueProvider(field),
                Readable = true,
                Writable = true,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            };
            if (typeof(Object).IsAssignableFrom(type)) property.Converter = s_ObjectReferences;
            else if (element != null && typeof(Object).IsAssignableFrom(element)) property.ItemConverter = s_ObjectReferences;
            return property;
        }

        /// <summary>Reads and writes a field; on writing, a null string/array/list/serializable class becomes an
        /// empty value, as Unity writes it.</summary>
        private sealed class UnityFieldValueProvider : IValueProvider
        {
            private readonly FieldInfo m_Field;

            public UnityFieldValueProvider(FieldInfo field) { m_Field = field; }

            public void SetValue(object target, object value) => m_Field.SetValue(target, value);

            public object GetValue(object target)
            {
                object value = m_Field.GetValue(target);
                if (value != null) return value;
                Type type = m_Field.FieldType;
                if (type == typeof(string)) return string.Empty;
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
                if (!typeof(Object).IsAssignableFrom(type) && IsSerializableClass(type) && type != m_Field.DeclaringType) return CreateInstance(type);
                return null;
            }
        }

        /// <summary>Object references: written as {"instanceID":N}; read from a string through
        /// EngineHost.AssetReferenceResolver (anything else reads as null).</summary>
        private sealed class ObjectReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o != null ? o.m_InstanceID : 0);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                // Only a JSON string is looked up, through EngineHost.AssetReferenceResolver. An
                // {"instanceID":N} object, the form WriteJson writes, reads back as null. Unity
                // resolves a written instance ID to the same object when it is read back in the
                // same session.
                if (token.Type != JTokenType.String) return null;
                Object resolved = EngineHost.AssetReferenceResolver?.Invoke((string)token, objectType);
                return objectType.IsInstanceOfType(resolved) ? resolved : null;
            }
        }
    }
}
