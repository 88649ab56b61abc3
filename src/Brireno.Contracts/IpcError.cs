/*
 * Pairs an error code with a message in an immutable JSON record.
 */
using System.Text.Json.Serialization;

namespace Brireno.Contracts;

public sealed record IpcError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message);
