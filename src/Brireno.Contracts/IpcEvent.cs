/*
 * Defines an immutable event record whose Payload is kept as a raw JsonElement rather than a typed
 * object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brireno.Contracts;

/// <summary>
/// CorrelationId is nullable here, unlike in IpcCancel.
/// </summary>
public sealed record IpcEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("eventId")] Guid EventId,
    [property: JsonPropertyName("correlationId")] Guid? CorrelationId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("payload")] JsonElement Payload,
    [property: JsonPropertyName("sentAtUtc")] DateTimeOffset SentAtUtc);
