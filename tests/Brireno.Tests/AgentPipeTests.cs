/*
 * Runs AgentPipeClient end to end: against AgentStandIn for the normal path, and against
 * BareServer, which the test writes to frame by frame, for replies AgentStandIn never sends. Each
 * test that starts a server stops it before returning, either by cancelling RunAsync's token or by
 * disposing BareServer's pipe, so the next test can create the fixed pipe name again. Timeout()
 * gives each await its own ten-second limit, so a hang fails the test instead of stalling the run.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Brireno.Contracts;
using Brireno.Ipc;
using Brireno.Stubs;

namespace Brireno.Tests;

// The pipe name is fixed, so every test that serves it runs in this one collection, one at a time.
[CollectionDefinition("Agent pipe", DisableParallelization = true)]
public class AgentPipeCollection;

[Collection("Agent pipe")]
public class AgentPipeTests
{
    [Fact]
    public async Task ClientConnectsAndGetsTheStandInsStatus()
    {
        using var stop = new CancellationTokenSource();
        // Not awaited, so RunAsync keeps accepting clients while the test connects.
        Task serving = new AgentStandIn().RunAsync(stop.Token);
        await using var client = new AgentPipeClient();
        // Before ConnectAsync there is no reader task, so IsConnected is false.
        Assert.False(client.IsConnected);

        HelloAck ack = await client.ConnectAsync(Timeout());
        AgentStatusResponse status = await client.GetStatusAsync(Timeout());

        Assert.True(client.IsConnected);
        Assert.Equal(IpcProtocol.Version, ack.ProtocolVersion);
        Assert.NotEmpty(ack.SessionToken);
        // A new AgentStandIn starts healthy in device state "ready".
        Assert.True(status.Healthy);
        Assert.Equal("ready", status.DeviceState);
        // Both fields come from the same AgentStandIn's assembly version.
        Assert.Equal(ack.ServiceVersion, status.ServiceVersion);
        await client.DisconnectAsync();
        Assert.False(client.IsConnected);
        // RunAsync swallows the cancellation, so awaiting serving completes without throwing.
        stop.Cancel();
        await serving;
    }

    [Fact]
    public async Task AStateChangeRaisesAnEvent()
    {
        using var stop = new CancellationTokenSource();
        var agent = new AgentStandIn();
        Task serving = agent.RunAsync(stop.Token);
        await using var client = new AgentPipeClient();
        var received = new TaskCompletionSource<IpcEvent>();
        // Subscribed before connecting so an event sent right after the handshake still reaches
        // the handler.
        client.EventReceived += (_, args) => received.TrySetResult(args.Event);
        await client.ConnectAsync(Timeout());

        // "unhealthy" sets health to false and sends agentStatusChanged to every client holding a
        // session.
        await agent.SetStateAsync("unhealthy");
        IpcEvent change = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("agentStatusChanged", change.Name);
        Assert.False(change.Payload.Deserialize<AgentStatusChangedEvent>()!.Healthy);
        await client.DisconnectAsync();
        stop.Cancel();
        await serving;
    }

    [Fact]
    public async Task ConnectWithoutAServiceEndsWithTheToken()
    {
        await using var client = new AgentPipeClient();

        // Nothing listens on the pipe, so ConnectAsync waits until the 300 ms token fires;
        // ThrowsAnyAsync also accepts TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => client.ConnectAsync(new CancellationTokenSource(TimeSpan.FromMilliseconds(300)).Token));
        // The failed connect disposed its pipe and started no reader.
        Assert.False(client.IsConnected);
    }

    [Theory]
    [InlineData("oversized")]
    [InlineData("unparsable")]
    [InlineData("wrong nonce")]
    public async Task ABadHandshakeReplyIsInvalidData(string reply)
    {
        await using var server = new BareServer();
        await using var client = new AgentPipeClient();
        Task<HelloAck> connecting = client.ConnectAsync(Timeout());
        HelloRequest hello = await server.AcceptAsync();

        // "oversized" sends only the 4-byte header of a frame whose body would be
        // MaximumMessageBytes + 1, so ReceiveAsync rejects the length without waiting for a body;
        // "unparsable" is cut-off JSON; the last is a well-formed ack with another nonce, which
        // ConnectAsync rejects after decoding.
        byte[] frame = reply switch
        {
            "oversized" => Frame(new byte[IpcProtocol.MaximumMessageBytes + 1])[..sizeof(int)],
            "unparsable" => Frame(Encoding.UTF8.GetBytes("{\"type\":")),
            _ => Frame(JsonSerializer.SerializeToUtf8Bytes(Ack(hello) with { Nonce = "another" })),
        };
        await server.Pipe.WriteAsync(frame);

        await Assert.ThrowsAsync<InvalidDataException>(() => connecting);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task AnErrorResponseIsAnIOException()
    {
        await using var server = new BareServer();
        await using var client = await server.ConnectClientAsync();
        // Not awaited yet: the server must first read the request and answer it.
        Task<AgentStatusResponse> asking = client.GetStatusAsync(Timeout());
        var request = IpcChannel.Read<IpcRequest>((await server.Channel.ReceiveAsync(Timeout()))!.Value.Message);

        // Success false with an error is a refusal; the client puts the code and message into its
        // IOException.
        await server.Channel.SendAsync(
            new IpcResponse("response", Guid.NewGuid(), request.RequestId, request.CorrelationId, false, null,
                new IpcError("unknownMethod", "not served"), DateTimeOffset.UtcNow),
            Timeout());

        var error = await Assert.ThrowsAsync<IOException>(() => asking);
        Assert.Contains("unknownMethod", error.Message);
    }

    [Fact]
    public async Task ACancelledRequestSendsACancelForIt()
    {
        await using var server = new BareServer();
        await using var client = await server.ConnectClientAsync();
        using var cancel = new CancellationTokenSource();
        Task<AgentStatusResponse> asking = client.GetStatusAsync(cancel.Token);
        // Reading the request first ensures it went out before the cancel, so the cancel frame is
        // the next one on the pipe.
        var request = IpcChannel.Read<IpcRequest>((await server.Channel.ReceiveAsync(Timeout()))!.Value.Message);

        cancel.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => asking);
        var (type, message) = (await server.Channel.ReceiveAsync(Timeout()))!.Value;
        Assert.Equal("cancel", type);
        Assert.Equal(request.RequestId, IpcChannel.Read<IpcCancel>(message).TargetRequestId);
    }

    [Fact]
    public async Task NoReplyTimesOut()
    {
        await using var server = new BareServer();
        await using var client = await server.ConnectClientAsync();

        // The server never answers, so RequestTimeout elapses; with CancellationToken.None the
        // cancel path is not taken.
        await Assert.ThrowsAsync<TimeoutException>(() => client.GetStatusAsync(CancellationToken.None));
    }

    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    /// <summary>
    /// Echoes the protocol version and the hello's nonce, the two fields ConnectAsync checks, so
    /// the client accepts it.
    /// </summary>
    private static HelloAck Ack(HelloRequest hello) =>
        new("helloAck", IpcProtocol.Version, "test", "ready", "hash", "token", DateTimeOffset.UtcNow.AddMinutes(15),
            hello.Nonce);

    /// <summary>
    /// Same layout as IpcChannel.SendAsync: a 3-byte body becomes a 7-byte frame starting 03 00 00
    /// 00.
    /// </summary>
    private static byte[] Frame(byte[] body)
    {
        var frame = new byte[sizeof(int) + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, sizeof(int));
        return frame;
    }

    /// <summary>
    /// A pipe server that the test itself drives, to send what the stand-in never would.
    /// </summary>
    private sealed class BareServer : IAsyncDisposable
    {
        /// <summary>
        /// One instance at most, so only one client can connect to it at a time.
        /// </summary>
        public NamedPipeServerStream Pipe { get; } = new(IpcProtocol.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        /// <summary>
        /// Each access wraps the same pipe in a new IpcChannel; IpcChannel keeps no read buffer, so
        /// reads through successive channels continue where the last stopped.
        /// </summary>
        public IpcChannel Channel => new(Pipe);

        public async Task<HelloRequest> AcceptAsync()
        {
            await Pipe.WaitForConnectionAsync(Timeout());
            return IpcChannel.Read<HelloRequest>((await Channel.ReceiveAsync(Timeout()))!.Value.Message);
        }

        public async Task<AgentPipeClient> ConnectClientAsync()
        {
            var client = new AgentPipeClient();
            // Started before accepting, since WaitForConnectionAsync completes only once the
            // client dials the pipe.
            Task<HelloAck> connecting = client.ConnectAsync(Timeout());
            await Channel.SendAsync(Ack(await AcceptAsync()), Timeout());
            await connecting;
            return client;
        }

        public ValueTask DisposeAsync() => Pipe.DisposeAsync();
    }
}
