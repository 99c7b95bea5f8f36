/*
 * Tests PatchClient end to end against the PatchServer that Sandbox.ServeAsync starts, which signs
 * with patch-signing.pem. The client uses the public key from the shipped settings, so these tests
 * also show that the two keys belong together. Each instance works in its own temporary folder
 * with content, game, runtime and cache subfolders. Hand-built manifests are served by Canned, an
 * HttpMessageHandler, instead of a server.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaneTia.Patching;

namespace QuaneTia.Tests;

public sealed class PatchClientTests
{
    readonly string _dir = Sandbox.NewFolder();
    string Content => Path.Combine(_dir, "content");
    string Game => Path.Combine(_dir, "game");
    string Runtime => Path.Combine(_dir, "runtime");
    string Cache => Path.Combine(_dir, "cache");

    /// <summary>
    /// Game and Runtime exist from the start, but Cache does not, so the refusal tests can show
    /// that the client never created it.
    /// </summary>
    public PatchClientTests()
    {
        Directory.CreateDirectory(Game);
        Directory.CreateDirectory(Runtime);
    }

    // As Program builds it: the shipped settings' public key.
    PatchClient Client(Uri server) => new(server, Program.Settings.PatchPublicKey, Cache);

    [Fact]
    public async Task InstallsGameAndRuntimeThenKeepsThemCurrent()
    {
        Sandbox.Write(Path.Combine(Content, "game", "ro3_Data", "data.pak"), "datos"u8.ToArray());
        Sandbox.Write(Path.Combine(Content, "runtime", "lib", "x.cfg"), "runtime"u8.ToArray());
        var (app, server) = await Sandbox.ServeAsync(Content);
        await using var _ = app;
        string pak = Path.Combine(Game, "ro3_Data", "data.pak");

        // The first run installs both files: 2 changed, with the version fixed by
        // Sandbox.ServeAsync.
        var first = await Client(server).RunAsync(Game, Runtime);
        Assert.Equal((true, true, 2, "2026.12.1"), (first.Reachable, first.UpdatesInstalled, first.ChangedFiles, first.Version));
        Assert.Equal("datos", File.ReadAllText(pak));
        Assert.Equal("runtime", File.ReadAllText(Path.Combine(Runtime, "lib", "x.cfg")));

        // A second run against the same content changes nothing.
        var second = await Client(server).RunAsync(Game, Runtime);
        Assert.Equal((false, 0), (second.UpdatesInstalled, second.ChangedFiles));

        // A local edit is found and undone: 1 changed file, with the content restored.
        File.WriteAllText(pak, "cambiado");
        Assert.Equal(1, (await Client(server).RunAsync(Game, Runtime)).ChangedFiles);
        Assert.Equal("datos", File.ReadAllText(pak));
    }

    [Fact]
    public async Task RefusesManifestsSignedWithAnotherKey()
    {
        Sandbox.Write(Path.Combine(Content, "game", "data.pak"), "datos"u8.ToArray());
        // The launcher.exe makes the server publish a launcher manifest too, so both verifiers are
        // exercised.
        Sandbox.Write(Path.Combine(Content, "launcher.exe"), new byte[1024 * 1024]);
        var (app, server) = await Sandbox.ServeAsync(Content, "0.7.0");
        await using var _ = app;
        string home = Sandbox.UseLocalAppData();
        // Fresh keys that signed nothing. The ECDSA key matches the algorithm of the launcher
        // signature, so the failure comes from the wrong key.
        using var rsa = RSA.Create(2048);
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        await Assert.ThrowsAsync<CryptographicException>(() =>
            new PatchClient(server, rsa.ExportSubjectPublicKeyInfoPem(), Cache).RunAsync(Game, Runtime));
        await Assert.ThrowsAsync<CryptographicException>(() =>
            LauncherSelfUpdater.CheckAndStartAsync(server, ecdsa.ExportSubjectPublicKeyInfoPem()));
        // Refused signatures leave no trace: nothing in the game folder, no cache and an empty
        // LocalApplicationData.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Game));
        Assert.False(Directory.Exists(Cache));
        Assert.Empty(Directory.EnumerateFileSystemEntries(home));
    }

    /// <summary>
    /// The cases are a parent-directory escape, a backslash separator, a reserved device name, and
    /// two paths that differ only in case.
    /// </summary>
    [Theory]
    [InlineData("../fuera.txt")]
    [InlineData("ro3_Data\\data.pak")]
    [InlineData("ro3_Data/CON.txt")]
    [InlineData("data.pak", "DATA.PAK")]
    public async Task RefusesUnsafeOrDuplicateEntries(params string[] paths)
    {
        // The hash matches no file. Canned holds only the manifest files, so any download request
        // would throw KeyNotFoundException instead of the expected InvalidDataException; the
        // entries must be refused before anything is fetched.
        string sha = new('a', 64);
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1,
            channel = "stable",
            version = "2026.12.1",
            files = paths.Select(path => new { target = "game", path, size = 1, sha256 = sha, url = $"files/{sha}.bin" }),
        });
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "patch-signing.pem")));
        // Signed with the development key the shipped public key accepts, so signature checks pass
        // and the refusal comes from the entries.
        byte[] signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(
            rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        var http = new HttpClient(new Canned(new() { ["manifest.json"] = manifest, ["manifest.sig"] = signature }));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new PatchClient(new Uri("https://localhost/"), Program.Settings.PatchPublicKey, Cache, http).RunAsync(Game, Runtime));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Game));
        Assert.False(Directory.Exists(Cache));
    }

    [Fact]
    public async Task RefusesDownloadThatDoesNotMatchItsHash()
    {
        string pak = Path.Combine(Content, "game", "data.pak");
        Sandbox.Write(pak, "datos"u8.ToArray());
        var (app, server) = await Sandbox.ServeAsync(Content);
        await using var _ = app;
        // The server hashed "datos" at start but serves the file from disk. Each download now
        // gives "DATOS", the same 5 bytes in length but a different hash, so every retry fails.
        File.WriteAllText(pak, "DATOS");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Client(server).RunAsync(Game, Runtime));
        Assert.StartsWith("Descarga incorrecta tras reintentos", error.Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Game));
    }

    [Fact]
    public async Task ResumesPartialDownloadWithRange()
    {
        byte[] data = RandomNumberGenerator.GetBytes(200_000);
        Sandbox.Write(Path.Combine(Content, "game", "data.pak"), data);
        // A partial download in the cache, named by the data's SHA-256: the first 80,000 of
        // 200,000 bytes.
        Sandbox.Write(Path.Combine(Cache, "objects", Convert.ToHexStringLower(SHA256.HashData(data)) + ".part"), data[..80_000]);
        var (app, server) = await Sandbox.ServeAsync(Content);
        await using var _ = app;
        var reports = new List<PatchProgress>();

        await Client(server).RunAsync(Game, Runtime, new Printer<PatchProgress>(reports.Add));
        // The first download report starts at 80,000, so the client resumes from the partial file;
        // the server allows range requests.
        Assert.Equal(80_000, reports.First(report => report.Description == "Descargando actualización").Downloaded);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Game, "data.pak")));
    }

    /// <summary>
    /// Answers each request with the bytes stored under the URI's last segment, always with the
    /// default 200 status. Any unknown name throws KeyNotFoundException.
    /// </summary>
    sealed class Canned(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage { Content = new ByteArrayContent(files[request.RequestUri!.Segments[^1]]) });
    }
}
