// Stand-in for the Brireno agent service, the program at the other end of the pipe. The service is
// not part of this project; this small working replacement serves the same pipe and contracts so
// the desktop's client can run against it here.
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brireno.Contracts;
using Brireno.Ipc;

namespace Brireno.Stubs;

public sealed class AgentStandIn
{
    private const string GetStatusMethod = "agent.getStatus";

    private static readonly string CapabilitiesHash =
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(GetStatusMethod)));

    private readonly ConcurrentDictionary<IpcChannel, byte> _sessions = new();
    private readonly SemaphoreSlim _clientSlots = new(IpcProtocol.MaximumConcurrentClients);
    private readonly string _version = typeof(AgentStandIn).Assembly.GetName().Version!.ToString();
    private readonly DateTimeOffset _startedAtUtc = DateTimeOffset.UtcNow;
    private volatile bool _healthy = true;
    private volatile string _deviceState = "ready";

    /// <summary>
    /// Accepts clients on IpcProtocol.PipeName, at most MaximumConcurrentClients at once, until
    /// the token is cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await _clientSlots.WaitAsync(cancellationToken);
                var pipe = new NamedPipeServerStream(IpcProtocol.PipeName, PipeDirection.InOut,
                    IpcProtocol.MaximumConcurrentClients, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken);
                }
                catch
                {
                    await pipe.DisposeAsync();
                    throw;
                }

                _ = ServeAsync(new IpcChannel(pipe), cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// "healthy" and "unhealthy" set the health, any other word the device state; every client
    /// with a session is sent an agentStatusChanged event.
    /// </summary>
    public async Task SetStateAsync(string word)
    {
        if (word is "healthy" or "unhealthy")
        {
            _healthy = word == "healthy";
        }
        else
        {
            _deviceState = word;
        }

        var change = new IpcEvent("event", Guid.NewGuid(), null, "agentStatusChanged",
            JsonSerializer.SerializeToElement(new AgentStatusChangedEvent(_healthy, _deviceState)), DateTimeOffset.UtcNow);
        foreach (IpcChannel session in _sessions.Keys)
        {
            try
            {
                await session.SendAsync(change, CancellationToken.None);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                // That client has just gone; its connection ends on its own.
            }
        }
    }

    private async Task ServeAsync(IpcChannel channel, CancellationToken cancellationToken)
    {
        try
        {
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            handshake.CancelAfter(IpcProtocol.HandshakeTimeout);
            if (await channel.ReceiveAsync(handshake.Token) is not ("hello", var message))
            {
                return;
            }

            var hello = IpcChannel.Read<HelloRequest>(message);
            if (hello.ProtocolVersion != IpcProtocol.Version || !IsWithinClockSkew(hello.SentAtUtc))
            {
                return;
            }

            string sessionToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            DateTimeOffset expiresAtUtc = DateTimeOffset.UtcNow + IpcProtocol.SessionLifetime;
            await channel.SendAsync(
                new HelloAck("helloAck", IpcProtocol.Version, _version, _deviceState, CapabilitiesHash, sessionToken,
                    expiresAtUtc, hello.Nonce),
                cancellationToken);
            _sessions[channel] = 0;

            // Every request is answered at once, so a cancel finds nothing left to stop and is accepted as read.
            while (await channel.ReceiveAsync(cancellationToken) is (var type, var next))
            {
                if (type == "request")
                {
                    await channel.SendAsync(Answer(IpcChannel.Read<IpcRequest>(next), sessionToken, expiresAtUtc),
                        cancellationToken);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException)
        {
            // A broken, silent or malformed connection is closed.
        }
        finally
        {
            _sessions.TryRemove(channel, out _);
            await channel.DisposeAsync();
            _clientSlots.Release();
        }
    }

    private IpcResponse Answer(IpcRequest request, string sessionToken, DateTimeOffset expiresAtUtc)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        IpcError? error =
            request.SessionToken != sessionToken ? new("invalidSession", "The session token is not this session's.")
            : now >= expiresAtUtc ? new("sessionExpired", "The session has expired; connect again.")
            : !IsWithinClockSkew(request.SentAtUtc) ? new("clockSkew", "The request's send time is outside the allowed clock skew.")
            : request.Method != GetStatusMethod ? new("unknownMethod", $"The method '{request.Method}' is not served.")
            : null;
        JsonElement? payload = error is null
            ? JsonSerializer.SerializeToElement(new AgentStatusResponse(_healthy, _deviceState, "disconnected", _version,
                _startedAtUtc, (long)(now - _startedAtUtc).TotalSeconds, IpcProtocol.Version))
            : null;
        return new IpcResponse("response", Guid.NewGuid(), request.RequestId, request.CorrelationId, error is null,
            payload, error, now);
    }

    private static bool IsWithinClockSkew(DateTimeOffset sentAtUtc) =>
        (DateTimeOffset.UtcNow - sentAtUtc).Duration() <= IpcProtocol.AllowedClockSkew;
}
