using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelroRo.Launcher.Core.Store;

/// <summary>
/// Shared serializer options for the store catalogue's JSON.
/// </summary>
public static class StoreJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property reading. Enums are read as
    /// camelCase strings or as integers, and nulls are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };
}
