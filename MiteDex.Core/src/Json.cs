using System.Text.Json;

namespace MiteDex.Core;

/// <summary>Common serialization options for the protocol (server <-> client).</summary>
public static class Json
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading on both sides.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
