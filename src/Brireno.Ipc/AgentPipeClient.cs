/*
 * Keeps one connection to the agent service over a named pipe. ConnectAsync performs the hello
 * handshake and only then starts ReadMessagesAsync, which does every read from the channel after
 * that. GetStatusAsync writes a request and waits on a TaskCompletionSource stored in _pending
 * under its RequestId, and the reader completes it when the matching response arrives. Events are
 * raised on the reader's task. However the reader stops (DisconnectAsync, a closed pipe or a bad
 * frame), it fails every reply still pending, so no caller waits past the end of the connection.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using Brireno.Contracts;

namespace Brireno.Ipc;

/// <summary>
/// Talks to the agent service over the named pipe IpcProtocol.PipeName: a handshake, then requests
/// matched to their responses by RequestId, with events raised as they arrive.
/// </summary>
public sealed class AgentPipeClient : IAgentPipeClient
{
    /// <summary>
    /// Replies awaited by GetStatusAsync, keyed by RequestId; the reader completes them and the
    /// request's finally removes them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<IpcResponse>> _pending = new();
    /// <summary>
    /// Caps the requests in flight on this session at MaximumConcurrentRequestsPerSession; further
    /// callers wait for a slot.
    /// </summary>
    private readonly SemaphoreSlim _requestSlots = new(IpcProtocol.MaximumConcurrentRequestsPerSession);
    private IpcChannel? _channel;
    private CancellationTokenSource? _stop;
    private Task? _reader;
    private string _sessionToken = string.Empty;

    public event EventHandler<IpcEventReceivedEventArgs>? EventReceived;

    /// <summary>
    /// True only while the reader loop runs: false before ConnectAsync succeeds, and false again
    /// once the pipe closes or DisconnectAsync has awaited the reader.
    /// </summary>
    public bool IsConnected => _reader is { IsCompleted: false };

    public async Task<HelloAck> ConnectAsync(CancellationToken cancellationToken)
    {
        var pipe = new NamedPipeClientStream(".", IpcProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        var channel = new IpcChannel(pipe);
        try
        {
            await pipe.ConnectAsync(cancellationToken);
            // 32 random bytes give a 64-character hex nonce; the service must echo it in HelloAck,
            // which ties the ack to this hello.
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Falls back to "0.0.0" when there is no entry assembly or it carries no version.
            string desktopVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
            await channel.SendAsync(
                new HelloRequest("hello", IpcProtocol.Version, desktopVersion, Environment.ProcessId,
                    Process.GetCurrentProcess().SessionId, nonce, DateTimeOffset.UtcNow),
                cancellationToken);

            // The handshake gets its own deadline on top of the caller's token; the reader has not
            // started, so this is the only read on the channel.
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            handshake.CancelAfter(IpcProtocol.HandshakeTimeout);
            HelloAck ack;
            try
            {
                var reply = await channel.ReceiveAsync(handshake.Token)
                    ?? throw new EndOfStreamException("The agent service closed the pipe during the handshake.");
                ack = IpcChannel.Read<HelloAck>(reply.Message);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the HandshakeTimeout deadline lands here; a cancel by the caller's own
                // token is rethrown unchanged.
                throw new TimeoutException("The agent service did not answer the handshake in time.");
            }

            if (ack.ProtocolVersion != IpcProtocol.Version || ack.Nonce != nonce)
            {
                throw new InvalidDataException("The agent service's HelloAck does not match the HelloRequest.");
            }

            // Sent back in every request and cancel on this connection.
            _sessionToken = ack.SessionToken;
            _channel = channel;
            _stop = new CancellationTokenSource();
            _reader = ReadMessagesAsync(channel, _stop.Token);
            return ack;
        }
        catch
        {
            // Any failure, including a mismatched ack, closes the pipe, so a failed connect leaves
            // no channel and IsConnected stays false.
            await channel.DisposeAsync();
            throw;
        }
    }

    public async Task<AgentStatusResponse> GetStatusAsync(CancellationToken cancellationToken)
    {
        await _requestSlots.WaitAsync(cancellationToken);
        var request = new IpcRequest("request", Guid.NewGuid(), Guid.NewGuid(), _sessionToken, "agent.getStatus", null,
            DateTimeOffset.UtcNow);
        // Continuations run asynchronously, so the reader's TrySetResult does not run this
        // caller's code on the reader loop.
        var reply = new TaskCompletionSource<IpcResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[request.RequestId] = reply;
        try
        {
            // Registered before this check, so a pipe that closes from here on fails the reply.
            if (_channel is not { } channel || !IsConnected)
            {
                throw new IOException("The agent service is not connected.");
            }

            await channel.SendAsync(request, cancellationToken);
            IpcResponse response;
            try
            {
                // No response within RequestTimeout throws TimeoutException, which the catch below
                // does not take, so no cancel is sent for it.
                response = await reply.Task.WaitAsync(IpcProtocol.RequestTimeout, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Tells the service to drop the request; CancellationToken.None lets the send go
                // out although the caller's token is already cancelled.
                await channel.SendAsync(
                    new IpcCancel("cancel", Guid.NewGuid(), request.RequestId, request.CorrelationId, _sessionToken,
                        DateTimeOffset.UtcNow),
                    CancellationToken.None);
                throw;
            }

            if (!response.Success)
            {
                throw new IOException($"The agent service refused the request: {response.Error?.Code}: {response.Error?.Message}");
            }

            return IpcChannel.Read<AgentStatusResponse>(response.Payload.GetValueOrDefault());
        }
        finally
        {
            // Runs on success, refusal, timeout and cancel alike, so a late response finds no
            // entry and the reader drops it.
            _pending.TryRemove(request.RequestId, out _);
            _requestSlots.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        if (_channel is not { } channel)
        {
            return;
        }

        // Cleared first, so later GetStatusAsync calls fail at the connection check and a second
        // DisconnectAsync returns at once.
        _channel = null;
        _stop!.Cancel();
        await channel.DisposeAsync();
        // Disposing the channel ends the pending read; awaiting the reader ensures pending replies
        // are failed before this returns.
        await _reader!;
        _stop.Dispose();
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    private async Task ReadMessagesAsync(IpcChannel channel, CancellationToken stop)
    {
        // Kept when the loop ends through DisconnectAsync, since exceptions after a requested stop
        // are not recorded; a null from ReceiveAsync, meaning the service closed the pipe, also
        // ends with this.
        Exception failure = new IOException("The pipe to the agent service closed.");
        try
        {
            while (await channel.ReceiveAsync(stop) is (var type, var message))
            {
                if (type == "response")
                {
                    var response = IpcChannel.Read<IpcResponse>(message);
                    // Responses whose caller already gave up have no entry and are ignored; frames
                    // of any other type are skipped.
                    if (_pending.TryGetValue(response.RequestId, out var reply))
                    {
                        reply.TrySetResult(response);
                    }
                }
                else if (type == "event")
                {
                    EventReceived?.Invoke(this, new(IpcChannel.Read<IpcEvent>(message)));
                }
            }
        }
        catch (Exception exception)
        {
            if (!stop.IsCancellationRequested)
            {
                failure = exception;
            }
        }

        foreach (var reply in _pending.Values)
        {
            reply.TrySetException(failure);
        }
    }
}
