/*
 * Declares an async-disposable client contract that connects with a hello acknowledgement,
 * requests agent status, raises received events and disconnects.
 */
using Brireno.Contracts;

namespace Brireno.Ipc;

public interface IAgentPipeClient : IAsyncDisposable
{
    event EventHandler<IpcEventReceivedEventArgs> EventReceived;

    bool IsConnected { get; }

    Task<HelloAck> ConnectAsync(CancellationToken cancellationToken);

    Task<AgentStatusResponse> GetStatusAsync(CancellationToken cancellationToken);

    Task DisconnectAsync();
}
