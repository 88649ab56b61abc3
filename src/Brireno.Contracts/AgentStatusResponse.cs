using System.Text.Json.Serialization;

namespace Brireno.Contracts;

/// <summary>
/// Response model for the agent status request.
/// </summary>
public sealed record AgentStatusResponse(
    [property: JsonPropertyName("healthy")] bool Healthy,
    [property: JsonPropertyName("deviceState")] string DeviceState,
    [property: JsonPropertyName("backendConnectionState")] string BackendConnectionState,
    [property: JsonPropertyName("serviceVersion")] string ServiceVersion,
    [property: JsonPropertyName("startedAtUtc")] DateTimeOffset StartedAtUtc,
    [property: JsonPropertyName("uptimeSeconds")] long UptimeSeconds,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion);

/// <summary>
/// Event emitted when the agent's status changes.
/// </summary>
public sealed record AgentStatusChangedEvent(
    [property: JsonPropertyName("healthy")] bool Healthy,
    [property: JsonPropertyName("deviceState")] string DeviceState);
