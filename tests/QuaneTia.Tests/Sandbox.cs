using Microsoft.AspNetCore.Builder;
using QuaneTia.Stubs;

// LocalApplicationData is one per process (XDG_DATA_HOME on Linux): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaneTia.Tests;

static class Sandbox
{
    /// <summary>
    /// A GUID in "N" format is 32 hex digits, so every call gets a new folder.
    /// </summary>
    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "quanetia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Points LocalApplicationData at a new folder; it must exist, or .NET answers "".</summary>
    public static string UseLocalAppData()
    {
        string home = NewFolder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        return home;
    }

    public static void Write(string path, byte[] data)
    {
        // Creates any missing parent folders so nested paths can be written directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    /// <summary>The stand-in patch server on a free loopback port, and its base URI.</summary>
    public static async Task<(WebApplication App, Uri Base)> ServeAsync(string content, string? launcherVersion = null)
    {
        // Port 0 lets the OS choose a free port.
        var app = await PatchServer.StartAsync(content, "2026.12.1", launcherVersion, 0);
        // The trailing slash lets relative file URLs resolve beneath the base.
        return (app, new Uri($"https://localhost:{new Uri(app.Urls.Single()).Port}/"));
    }
}
