/*
 * Holds the IPC protocol's shared constants (name, version, size and concurrency limits, timeouts)
 * and the two handshake records, a hello request and its acknowledgement, whose properties
 * System.Text.Json reads and writes under fixed camelCase keys.
 */
using System;
using System.Text.Json.Serialization;

namespace Brireno.Contracts;

public static class IpcProtocol
{
    public const string PipeName = "Brireno.Agent.v1";
    public const int Version = 1;
    /// <summary>
    /// 1,048,576 is 1024 × 1024, so the message cap is exactly one mebibyte.
    /// </summary>
    public const int MaximumMessageBytes = 1_048_576;
    public const int MaximumConcurrentClients = 8;
    public const int MaximumConcurrentRequestsPerSession = 16;
    /// <summary>
    /// The durations are static readonly rather than const because C# allows no TimeSpan constants.
    /// </summary>
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(2);
}

/// <summary>
/// The property: target applies JsonPropertyName to each generated record property, so these JSON
/// keys hold even under another naming policy.
/// </summary>
public sealed record HelloRequest(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("desktopVersion")] string DesktopVersion,
    [property: JsonPropertyName("processId")] int ProcessId,
    [property: JsonPropertyName("sessionId")] int SessionId,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("sentAtUtc")] DateTimeOffset SentAtUtc);

/// <summary>
/// The session expiry is a DateTimeOffset, so it keeps its UTC offset when serialized.
/// </summary>
public sealed record HelloAck(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("serviceVersion")] string ServiceVersion,
    [property: JsonPropertyName("deviceState")] string DeviceState,
    [property: JsonPropertyName("capabilitiesHash")] string CapabilitiesHash,
    [property: JsonPropertyName("sessionToken")] string SessionToken,
    [property: JsonPropertyName("sessionExpiresAtUtc")] DateTimeOffset SessionExpiresAtUtc,
    [property: JsonPropertyName("nonce")] string Nonce);
