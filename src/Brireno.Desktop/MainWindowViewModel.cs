/*
 * Backs the main window's connection status. It starts in a connecting state, asks the agent
 * through the pipe client whether it is healthy, and sets a status text and brush that the window
 * observes through change notifications. MainWindow calls InitializeAsync once, right after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Brireno.Contracts;
using Brireno.Ipc;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.IO;

namespace Brireno.Desktop;

public sealed class MainWindowViewModel(IAgentPipeClient agentClient, IDesktopStrings strings) : INotifyPropertyChanged
{
    private readonly IAgentPipeClient _agentClient = agentClient;
    private readonly IDesktopStrings _strings = strings;
    /// <summary>
    /// Shows the connecting text with the danger brush until InitializeAsync reports a result.
    /// </summary>
    private string _connectionStatusText = strings.Connecting;
    private Brush _statusBrush = GetBrush("BrirenoDangerBrush");

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ConnectionStatusText
    {
        get => _connectionStatusText;
        private set => Set(ref _connectionStatusText, value);
    }

    public Brush StatusBrush
    {
        get => _statusBrush;
        private set => Set(ref _statusBrush, value);
    }

    public string CheckDisabledReason => _strings.CheckUnavailable;

    public async Task InitializeAsync()
    {
        try
        {
            // One three-second budget covers both the connect and the status request, so a slow
            // connect leaves less time for the reply.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _agentClient.ConnectAsync(timeout.Token);
            AgentStatusResponse status = await _agentClient.GetStatusAsync(timeout.Token);
            ConnectionStatusText = status.Healthy
                ? _strings.AgentActive
                : _strings.ServiceUnavailable;
            StatusBrush = GetBrush(status.Healthy ? "BrirenoSuccessBrush" : "BrirenoDangerBrush");
        }
        catch (Exception exception)
            when (exception is
                IOException or
                TimeoutException or
                OperationCanceledException or
                UnauthorizedAccessException or
                InvalidDataException)
        {
            // Only the listed I/O, timeout, cancellation, access and data errors are shown as
            // unavailable; any other exception leaves the method.
            ConnectionStatusText = _strings.ServiceUnavailable;
            StatusBrush = GetBrush("BrirenoDangerBrush");
        }
    }

    private static Brush GetBrush(string key)
    {
        // Looks the key up in the application-wide resources, so these brushes must be defined
        // there.
        return (Brush)Application.Current.Resources[key];
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Skips the notification when the value is unchanged, so setting the same text twice
        // raises PropertyChanged only once.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new(propertyName));
    }
}
