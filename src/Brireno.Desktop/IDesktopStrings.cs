namespace Brireno.Desktop;

/// <summary>
/// The texts the main window shows, read from the app's string resources.
/// </summary>
public interface IDesktopStrings
{
    string Connecting { get; }

    string AgentActive { get; }

    string ServiceUnavailable { get; }

    string CheckUnavailable { get; }
}
