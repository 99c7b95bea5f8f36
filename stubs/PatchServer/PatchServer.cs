// Stand-in for the QuaneTia patch server, for development on this machine only (loopback).
// It publishes a content folder as the signed manifests that PatchClient and LauncherSelfUpdater read:
// <content>/game and <content>/runtime as manifest.json + manifest.sig, <content>/launcher.exe as
// launcher-manifest.json + launcher-manifest.sig, and every file as files/<sha256>.bin.
// patch-signing.pem, launcher-signing.pem and localhost.pem are development keys, not the real ones.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace QuaneTia.Stubs;

public static class PatchServer
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length is < 2 or > 3)
        {
            Console.Error.WriteLine("Uso: PatchServer <carpeta de contenido> <versión del parche> [<versión del launcher>]");
            return 2;
        }
        int port = int.Parse(Environment.GetEnvironmentVariable("PORT") ?? "8443");
        var app = await StartAsync(args[0], args[1], args.ElementAtOrDefault(2), port);
        Console.WriteLine($"Servidor de parches en https://localhost:{port}/");
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>Publishes the content folder and serves it over HTTPS on 127.0.0.1 (port 0: any free port).</summary>
    public static async Task<WebApplication> StartAsync(string content, string version, string? launcherVersion, int port)
    {
        var files = new Dictionary<string, string>();
        var documents = new Dictionary<string, byte[]>();
        string Publish(string path)
        {
            using var stream = File.OpenRead(path);
            string sha = Convert.ToHexStringLower(SHA256.HashData(stream));
            files[sha + ".bin"] = path;
            return sha;
        }
        void Sign(string name, object manifest, Func<byte[], byte[]> sign)
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(manifest);
            documents[name + ".json"] = json;
            documents[name + ".sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(sign(json)));
        }

        var entries = new List<object>();
        foreach (string target in new[] { "game", "runtime" })
        {
            string root = Path.Combine(content, target);
            if (!Directory.Exists(root))
                continue;
            foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order())
            {
                string sha = Publish(path);
                entries.Add(new
                {
                    target,
                    path = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/'),
                    size = new FileInfo(path).Length,
                    sha256 = sha,
                    url = $"files/{sha}.bin",
                });
            }
        }
        using (var rsa = RSA.Create())
        {
            rsa.ImportFromPem(Key("patch-signing.pem"));
            Sign("manifest", new { schema = 1, channel = "stable", version, files = entries },
                data => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        if (launcherVersion is not null)
        {
            string exe = Path.Combine(content, "launcher.exe");
            string sha = Publish(exe);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(Key("launcher-signing.pem"));
            Sign("launcher-manifest", new
            {
                schema = 1,
                channel = "stable",
                version = launcherVersion,
                size = new FileInfo(exe).Length,
                sha256 = sha,
                url = $"files/{sha}.bin",
            }, data => ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        }

        // .NET on Linux trusts the current user's Root store: clients of the same user accept this certificate.
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "localhost.pem"));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        }
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapGet("/{name}", (string name) => documents.TryGetValue(name, out var body)
            ? Results.Bytes(body, "application/octet-stream")
            : Results.NotFound());
        app.MapGet("/files/{name}", (string name) => files.TryGetValue(name, out var path)
            ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
            : Results.NotFound());
        await app.StartAsync();
        return app;
    }

    static string Key(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name));
}
