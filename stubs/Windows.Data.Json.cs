// Stands in for Windows: Windows.Data.Json, with the writing handed to System.Text.Json.
using System.Text.Encodings.Web;
using System.Text.Json;
using Nodes = System.Text.Json.Nodes;

namespace Windows.Data.Json
{
    /// <summary>
    /// Empty here, unlike Windows, where IJsonValue carries ValueType, Stringify and the Get
    /// methods that read a value.
    /// </summary>
    public interface IJsonValue
    {
    }

    public sealed class JsonValue : IJsonValue
    {
        internal readonly Nodes.JsonNode Node;

        private JsonValue(Nodes.JsonNode node) => Node = node;

        public static JsonValue CreateNumberValue(double input) => new JsonValue(Nodes.JsonValue.Create(input));

        public static JsonValue CreateStringValue(string input) => new JsonValue(Nodes.JsonValue.Create(input));
    }

    public sealed class JsonObject : IJsonValue
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly Nodes.JsonObject node = new Nodes.JsonObject();

        public void Add(string key, IJsonValue value) => node.Add(key, value is JsonObject json ? json.node : ((JsonValue)value).Node);

        public override string ToString() => node.ToJsonString(Options);
    }
}
