/*
 * Tests LauncherSelfUpdater with LocalApplicationData pointed at a new folder, so the staged files
 * and last-update-error.log land under that folder. The tests cover the whole path from the
 * server's signed launcher manifest to a staged executable, the helper started as a real process,
 * and the helper refusing bad arguments in-process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using QuaneTia.Patching;

namespace QuaneTia.Tests;

public sealed class LauncherSelfUpdaterTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test redirects LocalApplicationData
    /// before it runs.
    /// </summary>
    readonly string _home = Sandbox.UseLocalAppData();
    string Updates => Path.Combine(_home, "QuaneTia", "LauncherUpdates");
    string ErrorLog => File.ReadAllText(Path.Combine(Updates, "last-update-error.log"));

    [Fact]
    public async Task StagesVerifiedReleaseAndStartsHelper()
    {
        string content = Sandbox.NewFolder();
        // A random release of 1,048,583 bytes, served as launcher version 0.7.0.
        byte[] release = RandomNumberGenerator.GetBytes(1024 * 1024 + 7);
        File.WriteAllBytes(Path.Combine(content, "launcher.exe"), release);
        var (app, server) = await Sandbox.ServeAsync(content, "0.7.0");
        await using var _ = app;
        var status = new List<string>();

        // Starting the staged .exe is the Windows step: on Linux the file has no run bit.
        await Assert.ThrowsAsync<Win32Exception>(() =>
            LauncherSelfUpdater.CheckAndStartAsync(server, Program.Settings.LauncherPublicKey, new Printer<string>(status.Add)));
        string sha = Convert.ToHexStringLower(SHA256.HashData(release));
        // The staged name holds the version and the first 12 hex digits of the release's SHA-256.
        Assert.Equal(release, File.ReadAllBytes(Path.Combine(Updates, $"QuaneTia-0.7.0-{sha[..12]}.exe")));
        Assert.Equal("Descarga verificada. Reiniciando el launcher...", status[^1]);
    }

    [Fact]
    public void HelperInstanceChecksTheStagedLauncher()
    {
        Directory.CreateDirectory(Updates);
        foreach (string file in new[] { "QuaneTia.dll", "QuaneTia.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Updates, file));
        string staged = Path.Combine(Updates, "QuaneTia-0.7.0-test.exe");
        // The test build's QuaneTia executable, with its dll and runtimeconfig beside it, so the
        // copy in the updates folder can start as the launcher.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "QuaneTia"), staged);
        // Appends 1 MiB of zeros. The hash below is taken after this, so it matches the file the
        // helper is told about.
        using (var padding = new FileStream(staged, FileMode.Append))
            padding.Write(new byte[1024 * 1024]);
        string sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(staged)));

        using var helper = Process.Start(new ProcessStartInfo(staged)
        {
            ArgumentList = { "--pk-apply-self-update", Environment.ProcessId.ToString(), sha, "0.7.0" },
        })!;
        helper.WaitForExit();
        // Exit code 1 is the helper's refusal; the reason is read from the error log.
        Assert.Equal(1, helper.ExitCode);
        // Past its location, size and SHA-256 checks; an ELF file carries no version resource for the next one.
        Assert.Contains("La versión descargada es incorrecta.", ErrorLog);
    }

    [Theory]
    [InlineData("Argumentos de actualización inválidos.", "--pk-apply-self-update", "1", "x", "1.0")]
    [InlineData("Se rechazó una ubicación de actualización insegura.", "--pk-apply-self-update", "1",
        "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "0.7.0")]
    public void HelperRefusesBadArgumentsAndForeignExecutables(string reason, params string[] args)
    {
        // Called in-process: no separate helper is started, and the result and log are checked
        // directly.
        Assert.Equal(1, LauncherSelfUpdater.ApplyFromVerifiedExecutable(args));
        Assert.Contains(reason, ErrorLog);
    }
}
