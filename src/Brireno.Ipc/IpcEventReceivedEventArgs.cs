using Brireno.Contracts;

namespace Brireno.Ipc;

/// <summary>
/// Carries one event the agent service sent over the pipe.
/// </summary>
public sealed class IpcEventReceivedEventArgs(IpcEvent ipcEvent) : EventArgs
{
    public IpcEvent Event { get; } = ipcEvent;
}
