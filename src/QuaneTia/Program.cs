/*
 * Runs the launcher from the console. A self-update helper start does only that job and returns
 * its own exit code. Otherwise it reads launcher-settings.json beside the executable and first
 * checks for a launcher update, exiting with 0 if one was started. If none was started, it patches
 * the game and runtime roots, using a cache under LocalApplicationData, then prints the patch
 * notice and each original backup it restored. Any exception in that path is printed to standard
 * error and ends with exit code 1.
 */
using System.IO;
using System.Text.Json;

namespace QuaneTia.Patching;

/// <summary>Configuración que acompaña al ejecutable (launcher-settings.json).</summary>
internal sealed record LauncherSettings(Uri PatchBase, string PatchPublicKey, string LauncherPublicKey,
    string GameRoot, string RuntimeRoot);

/// <summary>Informa cada avance en el mismo orden en que se reporta.</summary>
internal sealed record Printer<T>(Action<T> Print) : IProgress<T>
{
    /// <summary>
    /// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// callbacks to a synchronization context or the thread pool.
    /// </summary>
    public void Report(T value) => Print(value);
}

internal static class Program
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reads and parses the file again on every access. A missing file throws; a JSON null becomes
    /// InvalidDataException. The options allow camelCase keys to bind to the record's constructor
    /// parameters.
    /// </summary>
    internal static LauncherSettings Settings => JsonSerializer.Deserialize<LauncherSettings>(
        File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "launcher-settings.json")), Json)
        ?? throw new InvalidDataException("Configuración del launcher vacía.");

    private static async Task<int> Main(string[] args)
    {
        // Checked outside the try, so the helper path returns its own code and nothing from it is
        // caught here.
        if (LauncherSelfUpdater.IsApplyHelper(args))
            return LauncherSelfUpdater.ApplyFromVerifiedExecutable(args);
        try
        {
            var settings = Settings;
            if (await LauncherSelfUpdater.CheckAndStartAsync(settings.PatchBase, settings.LauncherPublicKey,
                    new Printer<string>(Console.WriteLine)))
                return 0;
            var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuaneTia", "PatchCache");
            var result = await new PatchClient(settings.PatchBase, settings.PatchPublicKey, cache).RunAsync(
                settings.GameRoot, settings.RuntimeRoot,
                new Printer<PatchProgress>(p => Console.WriteLine($"{p.Percentage,3}% {p.Description} {p.Filename}")));
            Console.WriteLine(result.Notice);
            foreach (var name in OriginalBackupRepair.RestoreMissing(settings.GameRoot, settings.RuntimeRoot))
                Console.WriteLine("Respaldo original restaurado: " + name);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
