/*
 * Supplies the status and check messages shown by the desktop window, reading each one from the
 * app's string resources on every property access instead of caching it.
 */
using Microsoft.Windows.ApplicationModel.Resources;

namespace Brireno.Desktop;

public sealed class DesktopStrings : IDesktopStrings
{
    private readonly ResourceLoader _resources = new();

    public string Connecting => _resources.GetString("Status_Connecting");

    public string AgentActive => _resources.GetString("Status_AgentActive");

    public string ServiceUnavailable => _resources.GetString("Status_ServiceUnavailable");

    public string CheckUnavailable => _resources.GetString("Check_DisabledReason");
}
