/*
 * Builds Brireno's storage folder paths, recomputing them on each read; nothing here creates the
 * folders.
 */
namespace Brireno.Storage;

public static class StoragePaths
{
    public static string ServiceRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brireno");

    /// <summary>
    /// Per-user location, unlike the machine-wide ServiceRoot above.
    /// </summary>
    public static string DesktopRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brireno");
}
