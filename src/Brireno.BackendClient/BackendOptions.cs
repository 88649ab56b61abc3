/*
 * Immutable settings carrying the required base addresses for API and WebSocket connections.
 */
using System;

namespace Brireno.BackendClient;

public sealed class BackendOptions
{
    public const string SectionName = "Backend";

    public required Uri ApiBaseUri { get; init; }

    public required Uri WebSocketBaseUri { get; init; }
}
