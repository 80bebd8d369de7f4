using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace EvnoNo.Protocol;

/// <summary>
/// The one set of JSON rules for the wire, the REST API and the files this product writes:
/// camelCase names, enums as strings, and the "kind" discriminator for polymorphic messages.
/// </summary>
public static class EvnoNoJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            // Reflection-based, so private records and app-side types serialize as well.
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
            // A peer that writes "kind" after other properties is still understood.
            AllowOutOfOrderMetadataProperties = true,
        };
        options.Converters.Add(new JsonStringEnumConverter());
        options.MakeReadOnly();
        return options;
    }

    public static byte[] SerializeToUtf8<T>(T value)
        => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static string Serialize<T>(T value)
        => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(ReadOnlySpan<byte> utf8)
        => JsonSerializer.Deserialize<T>(utf8, Options);

    /// <summary>Deserializes, throwing with <paramref name="describe"/>'s text when the payload is null.</summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> utf8, Func<string> describe)
        => JsonSerializer.Deserialize<T>(utf8, Options)
           ?? throw new JsonException($"Expected {describe()}, got null.");

    public static T? Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Options);

    public static T DeserializeRequired<T>(ReadOnlySpan<byte> utf8)
        => Deserialize<T>(utf8, () => $"a {typeof(T).Name}");
}
