using System.Text.Json.Nodes;

namespace OSViewer.Ai;

/// <summary>
/// Reads the services' JSON replies. A missing field, or one of another type, gives null, an
/// empty string, NaN or 0 rather than an error, so each caller decides what a gap means.
/// </summary>
internal static class Json
{
    public static JsonNode? Parse(string text) => JsonNode.Parse(text);

    public static JsonArray? Arr(JsonNode? node, string name) => (node as JsonObject)?[name] as JsonArray;

    public static JsonObject? Obj(JsonNode? node, string name) => (node as JsonObject)?[name] as JsonObject;

    public static JsonObject? ObjAt(JsonArray? array, int index) =>
        array is not null && index >= 0 && index < array.Count ? array[index] as JsonObject : null;

    public static string Str(JsonNode? node, string name) => AsString((node as JsonObject)?[name]) ?? "";

    public static double Dbl(JsonNode? node, string name) =>
        (node as JsonObject)?[name] is JsonValue value && value.TryGetValue<double>(out var number) ? number : double.NaN;

    public static long Lng(JsonNode? node, string name) =>
        (node as JsonObject)?[name] is JsonValue value && value.TryGetValue<long>(out var number) ? number : 0;

    public static string? AsString(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
