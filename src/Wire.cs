/*
 * Defines the JSON message shapes that the agent and its paired clients exchange, plus the one
 * serializer configuration they all share. Each message is an immutable positional record.
 * System.Text.Json builds each record through its constructor, so the constructor parameter names
 * become the JSON property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WakeAgent;

/// <summary>
/// Wire-contract types shared by the agent and its clients.
///
/// <para>
/// Every type here is built from strings, bools, numbers, string arrays and other wire types.
/// The property names are part of the contract; changing one is a breaking change.
/// </para>
/// </summary>
public static class Wire
{
    /// <summary>
    /// The Web defaults write camelCase names and match names case-insensitively when reading.
    /// MaxDepth 12 makes deserialization throw a JsonException when a payload nests deeper than
    /// twelve levels.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // Unknown properties are rejected rather than silently ignored.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12
    };

    /// <summary>The only actions the agent knows how to perform.</summary>
    public static readonly string[] Actions = ["lock", "sleep", "hibernate", "restart", "shutdown"];
}

/// <summary>One network adapter.</summary>
public sealed record AdapterInfo(
    string Id,
    string Name,
    string MacAddress,
    string Address,
    int PrefixLength,
    bool IsPhysical = false);

/// <summary>The identity the pairing protocol exchanges for a device.</summary>
public sealed record DeviceInfo(
    string AgentId,
    string Name,
    string MacAddress,
    string Address,
    int Port,
    string[] Capabilities,
    int? CommandDelaySeconds = null);

/// <summary>
/// By default, a property missing from the payload binds its constructor parameter to null, because
/// nullable annotations are not enforced.
/// </summary>
public sealed record PairRequest(string Token, string Name, string Csr);

/// <summary>
/// A response nests a full DeviceInfo, reaching depth two, well within the limit of twelve.
/// </summary>
public sealed record PairResponse(string Certificate, DeviceInfo Device);

/// <summary>A pairing invitation.</summary>
public sealed record Invitation(
    int Version,
    string AgentId,
    string Address,
    int Port,
    string Pin,
    string Token,
    long ExpiresAt);

/// <summary>One paired client.</summary>
public sealed record ClientRecord(
    string Id,
    string Name,
    string Certificate,
    string[] Actions,
    DateTimeOffset PairedAt);
