/*
 * Defines an immutable record that System.Text.Json reads and writes under the explicit camelCase
 * property names shown.
 */
using System.Text.Json.Serialization;

namespace Brireno.Contracts;

/// <summary>
/// TargetRequestId is a Guid separate from this message's own MessageId.
/// </summary>
public sealed record IpcCancel(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("messageId")] Guid MessageId,
    [property: JsonPropertyName("targetRequestId")] Guid TargetRequestId,
    [property: JsonPropertyName("correlationId")] Guid CorrelationId,
    [property: JsonPropertyName("sessionToken")] string SessionToken,
    [property: JsonPropertyName("sentAtUtc")] DateTimeOffset SentAtUtc);
