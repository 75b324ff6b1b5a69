// Stand-in for the maker's Carbon.Json, which no registry serves: a small JSON tree (object, string,
// array) whose text reading, writing and object mapping are handed to System.Text.Json, honouring
// [DataMember] names and [IgnoreDataMember].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Carbon.Json
{
    public abstract class JsonNode
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new NodeConverterFactory() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UseDataMembers } }
        };

        public T As<T>() => JsonSerializer.Deserialize<T>(ToString(false), Options);

        public string ToString(bool pretty)
        {
            using var stream = new MemoryStream();

            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = pretty }))
                WriteTo(writer);

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public override string ToString() => ToString(false);

        internal abstract void WriteTo(Utf8JsonWriter writer);

        internal static void Write(Utf8JsonWriter writer, JsonNode node)
        {
            if (node == null)
                writer.WriteNullValue();
            else
                node.WriteTo(writer);
        }

        internal static JsonNode From(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var o = new JsonObject();
                    foreach (var property in element.EnumerateObject())
                        o[property.Name] = From(property.Value);
                    return o;
                case JsonValueKind.Array:
                    var a = new JsonNodeList();
                    foreach (var item in element.EnumerateArray())
                        a.Add(From(item));
                    return a;
                case JsonValueKind.String:
                    return new JsonString(element.GetString());
                default:
                    return new JsonValue(element.Clone());
            }
        }

        private static void UseDataMembers(JsonTypeInfo info)
        {
            foreach (var property in info.Properties.ToArray())
            {
                var attributes = property.AttributeProvider;

                if (attributes == null)
                    continue;

                if (attributes.IsDefined(typeof(IgnoreDataMemberAttribute), true))
                {
                    info.Properties.Remove(property);
                }
                else if (attributes.GetCustomAttributes(typeof(DataMemberAttribute), true).FirstOrDefault() is DataMemberAttribute member)
                {
                    property.Name = member.Name ?? property.Name;

                    if (!member.EmitDefaultValue)
                    {
                        var empty = property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null;
                        property.ShouldSerialize = (_, value) => value != null && !value.Equals(empty);
                    }
                }
            }
        }
    }

    public class JsonObject : JsonNode
    {
        private readonly Dictionary<string, JsonNode> items = new Dictionary<string, JsonNode>();

        /// <summary>
        /// A missing key reads as null.
        /// </summary>
        public JsonNode this[string key]
        {
            get => items.TryGetValue(key, out var value) ? value : null;
            set => items[key] = value;
        }

        public bool TryGetValue(string key, out JsonNode value) => items.TryGetValue(key, out value);

        public static JsonObject Parse(string text)
        {
            using var document = JsonDocument.Parse(text);

            return (JsonObject)From(document.RootElement);
        }

        public static JsonObject FromObject(object value) => (JsonObject)From(JsonSerializer.SerializeToElement(value, value.GetType(), Options));

        internal override void WriteTo(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();

            foreach (var (key, value) in items)
            {
                writer.WritePropertyName(key);
                Write(writer, value);
            }

            writer.WriteEndObject();
        }
    }

    public sealed class JsonString : JsonNode
    {
        private readonly string value;

        public JsonString(string value)
        {
            this.value = value;
        }

        /// <summary>
        /// The string itself; ToString(bool) gives it as JSON text.
        /// </summary>
        public override string ToString() => value;

        internal override void WriteTo(Utf8JsonWriter writer) => writer.WriteStringValue(value);
    }

    public class JsonArray : JsonNode
    {
        internal readonly List<JsonNode> Items = new List<JsonNode>();

        internal override void WriteTo(Utf8JsonWriter writer)
        {
            writer.WriteStartArray();

            foreach (var item in Items)
                Write(writer, item);

            writer.WriteEndArray();
        }
    }

    public sealed class JsonNodeList : JsonArray
    {
        public void Add(JsonNode node) => Items.Add(node);
    }

    /// <summary>
    /// Numbers, true, false and null, kept as read.
    /// </summary>
    internal sealed class JsonValue : JsonNode
    {
        private readonly JsonElement element;

        public JsonValue(JsonElement element)
        {
            this.element = element;
        }

        internal override void WriteTo(Utf8JsonWriter writer) => element.WriteTo(writer);
    }

    internal sealed class NodeConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeof(JsonNode).IsAssignableFrom(typeToConvert);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(NodeConverter<>).MakeGenericType(typeToConvert));

        private sealed class NodeConverter<T> : JsonConverter<T> where T : JsonNode
        {
            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                using var document = JsonDocument.ParseValue(ref reader);

                return (T)JsonNode.From(document.RootElement);
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => value.WriteTo(writer);
        }
    }
}
