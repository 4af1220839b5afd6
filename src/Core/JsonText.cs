namespace LiteVpn.Core;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class JsonText
{
    public static string Pretty(JsonNode node) => Write(node, indented: true);

    public static string Compact(JsonNode node) => Write(node, indented: false);

    private static string Write(JsonNode node, bool indented)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = indented,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            node.WriteTo(writer);
        }

        // The writer's using block has ended, so its buffered output is flushed into the stream
        // before the bytes are read here.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
