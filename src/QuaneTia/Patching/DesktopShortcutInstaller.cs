using System.IO;

namespace QuaneTia.Patching;

/// <summary>Ubicación del launcher instalado, junto a LauncherUpdates.</summary>
internal static class DesktopShortcutInstaller
{
    /// <summary>
    /// Per-user path, recomputed on every read; the folder may not exist yet.
    /// </summary>
    internal static string InstalledExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaneTia", "QuaneTia.exe");
}
