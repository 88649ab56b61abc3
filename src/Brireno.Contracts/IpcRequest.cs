/*
 * Defines the request and response envelopes: each request names a method, carries a session token
 * and an optional raw JSON payload, and each response reports success with either a payload or an
 * error.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brireno.Contracts;

/// <summary>
/// Payload is a nullable JsonElement, so a missing or JSON-null payload becomes null and any body
/// stays untyped JSON.
/// </summary>
public sealed record IpcRequest(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("requestId")] Guid RequestId,
    [property: JsonPropertyName("correlationId")] Guid CorrelationId,
    [property: JsonPropertyName("sessionToken")] string SessionToken,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("payload")] JsonElement? Payload,
    [property: JsonPropertyName("sentAtUtc")] DateTimeOffset SentAtUtc);

/// <summary>
/// The RequestId and CorrelationId Guids let a response be paired with its request.
/// </summary>
public sealed record IpcResponse(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("responseId")] Guid ResponseId,
    [property: JsonPropertyName("requestId")] Guid RequestId,
    [property: JsonPropertyName("correlationId")] Guid CorrelationId,
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("payload")] JsonElement? Payload,
    [property: JsonPropertyName("error")] IpcError? Error,
    [property: JsonPropertyName("sentAtUtc")] DateTimeOffset SentAtUtc);
