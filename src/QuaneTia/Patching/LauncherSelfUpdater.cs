/*
 * Checks a signed manifest for a newer launcher, downloads and hash-checks the new executable into
 * a per-user staging folder, then hands over to that executable so it can swap itself into the
 * installed location. CheckAndStartAsync runs in the current launcher: it fetches the manifest and
 * its signature through FetchSmallAsync, verifies the ECDSA signature, validates the fields with
 * ValidateRelease, and either reuses a staged file confirmed by FileMatchesAsync or downloads one.
 * It then starts the staged copy with the helper marker, its own process id, the expected hash and
 * the version, after which the caller must exit. IsApplyHelper lets startup code recognise that
 * second run, which calls ApplyFromVerifiedExecutable to wait for the old process, replace the
 * installed file and relaunch it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaneTia.Patching;

/// <summary>Firmada, verificada e instalación atómica del launcher.exe.</summary>
internal sealed record LauncherRelease(int Schema, string Channel, string Version, long Size, string Sha256, string Url);

/// <summary>
/// Holds no instance data; all shared state is the constants below and the staging folder on disk.
/// </summary>
internal static class LauncherSelfUpdater
{
    /// <summary>
    /// Case-insensitive matching lets manifest keys in any letter case bind to the record's
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private const string ExeName = "QuaneTia.exe";
    private const string HelperArgument = "--pk-apply-self-update";
    /// <summary>
    /// 350 MiB, i.e. 367,001,600 bytes; the upper bound for the manifest's Size and for the staged
    /// file the helper rehashes.
    /// </summary>
    private const long MaximumExeSize = 350L * 1024 * 1024;
    /// <summary>
    /// 16 KiB cap on the manifest body; the signature fetch uses its own 2048-byte cap.
    /// </summary>
    private const long MaximumManifestSize = 16L * 1024;

    /// <summary>
    /// Per-user staging folder that holds staged executables, the backup made during replacement
    /// and the error log; the helper refuses to run from anywhere else.
    /// </summary>
    private static string UpdateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaneTia", "LauncherUpdates");

    /// <summary>
    /// Only the first argument is checked here; ApplyFromVerifiedExecutable then expects exactly
    /// four arguments with this marker first.
    /// </summary>
    internal static bool IsApplyHelper(string[] args) =>
        args.Length > 0 && args[0] == HelperArgument;

    /// <summary>Devuelve true si se lanzó el reemplazo (el caller debe cerrarse por completo).</summary>
    internal static async Task<bool> CheckAndStartAsync(Uri patchBase, string trustedPublicKey, IProgress<string>? status = null, CancellationToken cancel = default)
    {
        // The trailing slash matters because the relative names below are resolved against this
        // base; without it the last path segment would be replaced instead of extended.
        if (patchBase.Scheme != Uri.UriSchemeHttps || !patchBase.AbsoluteUri.EndsWith("/", StringComparison.Ordinal))
            throw new ArgumentException("El servidor de actualizaciones debe utilizar HTTPS.");
        // Redirects are not followed, so a 3xx answer counts as a failed status in
        // FetchSmallAsync, and the binary download requires exactly 200.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // The 20-minute limit covers the large download; the two metadata fetches get a 12-second
        // limit inside FetchSmallAsync.
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(20) };
        byte[] manifestData;
        byte[] signature;
        try
        {
            manifestData = await FetchSmallAsync(http, new Uri(patchBase, "launcher-manifest.json"), MaximumManifestSize, cancel);
            // The signature is expected as Base64 text of at most 2048 bytes.
            signature = await FetchSmallAsync(http, new Uri(patchBase, "launcher-manifest.sig"), 2048, cancel);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable)
        {
            // Network failures and non-success statuses mean no update this time rather than an
            // error, so the current launcher keeps running.
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // A cancellation the caller did not request comes from the 12-second or 20-minute
            // limit and is also treated as no update; a caller cancel still propagates.
            return false;
        }

        byte[] signatureBytes;
        // The ASCII text is trimmed so a trailing newline in the signature file does not break
        // Base64 decoding.
        try { signatureBytes = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(signature).Trim()); }
        catch (FormatException ex) { throw new CryptographicException("Firma de actualización inválida.", ex); }
        using (var ecdsa = ECDsa.Create())
        {
            // trustedPublicKey must be PEM text; the DER-encoded SHA-256 signature is checked over
            // the exact manifest bytes before any JSON is parsed.
            ecdsa.ImportFromPem(trustedPublicKey);
            if (!ecdsa.VerifyData(manifestData, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                throw new CryptographicException("La actualización del launcher no está firmada por LorvaRex.");
        }
        // A manifest that is the JSON literal null deserializes to null and is rejected here.
        var release = JsonSerializer.Deserialize<LauncherRelease>(manifestData, Json)
            ?? throw new InvalidDataException("Manifiesto de launcher vacío.");
        // Must run before Version.Parse and the Sha256 slice below, which rely on its format
        // checks.
        ValidateRelease(release);

        var currentExe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
            throw new IOException("No se puede detectar el ejecutable actual.");
        // If ProductVersion is missing or does not parse, the current version falls back to 0.0,
        // so any validated release counts as newer.
        var current = Version.TryParse(FileVersionInfo.GetVersionInfo(currentExe).ProductVersion,
            out var ownVersion) ? ownVersion : new Version(0, 0);
        // Example: release 0.7.0 against a running 0.6.3 goes on to download; an equal or lower
        // version returns false.
        if (Version.Parse(release.Version) <= current)
            return false;

        status?.Report($"Nueva versión del launcher {release.Version}. Descargando...");
        var root = UpdateDirectory;
        Directory.CreateDirectory(root);
        // The name joins the version and the first 12 hex digits of the hash; a file staged by an
        // earlier run with matching size and hash is reused without downloading.
        var stagedExe = Path.Combine(root, $"QuaneTia-{release.Version}-{release.Sha256[..12]}.exe");
        if (!await FileMatchesAsync(stagedExe, release.Size, release.Sha256, cancel))
        {
            // The transfer goes to a unique .part file so a partial or rejected download never
            // occupies the staged name.
            var temp = stagedExe + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                // ValidateRelease fixed Url to files/<sha>.bin, so it resolves under patchBase.
                var uri = new Uri(patchBase, release.Url);
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException($"Descarga del launcher: HTTP {(int)response.StatusCode}",
                        null, response.StatusCode);
                // An advertised Content-Length must equal the signed size; when it is absent, the
                // byte count in the loop is the only limit.
                if (response.Content.Headers.ContentLength is { } length && length != release.Size)
                    throw new InvalidDataException("El tamaño ofrecido no coincide con el manifiesto.");
                await using var source = await response.Content.ReadAsStreamAsync(cancel);
                await using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
                var buffer = new byte[65536];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    received += read;
                    // Stops as soon as more bytes than signed arrive, so an oversized body is
                    // never fully written.
                    if (received > release.Size)
                        throw new InvalidDataException("El archivo supera el tamaño firmado.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                }
                await output.FlushAsync(cancel);
                // The writer is closed before hashing because it holds FileShare.None, which would
                // stop FileMatchesAsync from reopening the file.
                await output.DisposeAsync();
                if (!await FileMatchesAsync(temp, release.Size, release.Sha256, cancel))
                    throw new CryptographicException("SHA-256 del launcher no coincide con el manifiesto.");
                // Overwrite is allowed so a stale file with the same staged name but wrong content
                // is replaced.
                File.Move(temp, stagedExe, true);
            }
            finally
            {
                // After a successful move the temp path is gone; on any failure the partial file
                // is removed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        status?.Report("Descarga verificada. Reiniciando el launcher...");
        using var self = Process.GetCurrentProcess();
        // Starts the staged file itself, passing the marker, this process id, the hash and the
        // version as separate arguments in the order ApplyFromVerifiedExecutable parses them.
        var helper = new ProcessStartInfo(stagedExe)
        {
            UseShellExecute = false,
            WorkingDirectory = root,
            ArgumentList = { HelperArgument, self.Id.ToString(CultureInfo.InvariantCulture), release.Sha256, release.Version },
        };
        if (Process.Start(helper) is null)
            throw new IOException("No fue posible iniciar el instalador de actualización.");
        // True tells the caller to shut down so the helper can replace the executable the caller
        // is running from.
        return true;
    }

    /// <summary>Segunda instancia: espera al launcher viejo y sustituye launcher.exe.</summary>
    internal static int ApplyFromVerifiedExecutable(string[] args)
    {
        // Any exception, invalid arguments included, lands in the outer catch, which logs it and
        // returns exit code 1; success returns 0.
        try
        {
            // Expects the marker, a positive process id, a lowercase 64-digit hex hash and a
            // parseable version; uppercase hex is rejected.
            if (args.Length != 4 || !int.TryParse(args[1], out var oldPid) || oldPid <= 0 ||
                !Regex.IsMatch(args[2], "^[a-f0-9]{64}$", RegexOptions.CultureInvariant) ||
                !Version.TryParse(args[3], out var expectedVersion))
                throw new InvalidDataException("Argumentos de actualización inválidos.");

            var currentExe = Path.GetFullPath(Environment.ProcessPath ?? throw new IOException("No se localiza el ejecutable de actualización."));
            var updateRoot = Path.GetFullPath(UpdateDirectory);
            // Proceeds only when running directly from the staging folder under a QuaneTia-*.exe
            // name, as CheckAndStartAsync creates it.
            if (!string.Equals(Path.GetDirectoryName(currentExe), updateRoot, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(currentExe).StartsWith("QuaneTia-", StringComparison.OrdinalIgnoreCase) ||
                !currentExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Se rechazó una ubicación de actualización insegura.");
            using (var exe = File.OpenRead(currentExe))
            {
                // Rehashes its own file, which must be between 1 MiB and 350 MiB, against the hash
                // passed in, so content changed after staging is refused.
                if (exe.Length > MaximumExeSize || exe.Length < 1 * 1024 * 1024 ||
                    !CryptographicOperations.FixedTimeEquals(SHA256.HashData(exe), Convert.FromHexString(args[2])))
                    throw new CryptographicException("El ejecutable firmado cambió de contenido.");
            }
            // ProductVersion must parse and equal the expected version exactly.
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(currentExe).ProductVersion,
                    out var exeVersion) ||
                exeVersion != expectedVersion)
                throw new InvalidDataException("La versión descargada es incorrecta.");

            try
            {
                using var oldProcess = Process.GetProcessById(oldPid);
                // Waits up to 45 seconds for the old launcher; GetProcessById throws
                // ArgumentException when that process is already gone, which counts as exited.
                if (!oldProcess.WaitForExit(45_000))
                    throw new IOException("El launcher anterior sigue en ejecución.");
            }
            catch (ArgumentException) { /* ya cerró. */ }

            var target = DesktopShortcutInstaller.InstalledExe;
            var targetDir = Path.GetDirectoryName(target)!;
            Directory.CreateDirectory(targetDir);
            // The candidate sits beside the installed file under a unique suffix, so the swap
            // below happens within the target directory.
            var candidate = target + ".pknew-" + Guid.NewGuid().ToString("N");
            // Fixed backup name in the staging folder; File.Replace writes the previous executable
            // here, and the rollback below reads it.
            var backup = Path.Combine(updateRoot, "launcher-before-update.bak");
            try
            {
                File.Copy(currentExe, candidate);
                using (var copied = File.OpenRead(candidate))
                {
                    // The copy is rehashed before it can replace anything, so a damaged copy never
                    // becomes the installed launcher.
                    if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(copied), Convert.FromHexString(args[2])))
                        throw new IOException("La copia para instalación está dañada.");
                }
                bool replaced = false; Exception? last = null;
                // Up to 25 attempts with a 400 ms pause after each IOException, about 10 seconds
                // in all, in case the target is still locked; the last error becomes the inner
                // exception.
                for (var attempt = 0; attempt < 25 && !replaced; attempt++)
                {
                    try
                    {
                        // An existing target is swapped in with a backup kept; on a first install
                        // the candidate is simply moved in.
                        if (File.Exists(target)) File.Replace(candidate, target, backup, true);
                        else File.Move(candidate, target);
                        replaced = true;
                    }
                    catch (IOException ex)
                    {
                        last = ex;
                        Thread.Sleep(400);
                    }
                }
                if (!replaced)
                    throw new IOException("No se pudo reemplazar el launcher.", last);

                try
                {
                    // The installed launcher is started normally, without the helper marker.
                    if (Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = targetDir }) is null)
                        throw new IOException("No se pudo reiniciar el launcher.");
                }
                catch
                {
                    // If the relaunch fails, the backup is copied over the target before the error
                    // is rethrown to the outer handler.
                    if (File.Exists(backup)) File.Copy(backup, target, true);
                    throw;
                }
                return 0;
            }
            finally
            {
                // After a successful replace or move the candidate is gone; otherwise the leftover
                // copy is removed.
                if (File.Exists(candidate)) File.Delete(candidate);
            }
        }
        catch (Exception ex)
        {
            try
            {
                Directory.CreateDirectory(UpdateDirectory);
                // Appends a timestamped entry with the full exception text; errors while logging
                // are swallowed so the method still returns 1.
                File.AppendAllText(Path.Combine(UpdateDirectory, "last-update-error.log"),
                    $"{DateTimeOffset.Now:O} {ex}{Environment.NewLine}");
            }
            catch { /* ignorar */ }
            return 1;
        }
    }

    /// <summary>
    /// Accepts only schema 1 on the stable channel, major version 0 with minor 6 or more (0.6.2
    /// passes, 0.5.9 and 1.0 fail), sizes from 1 MiB to 350 MiB, a lowercase 64-digit hex hash, and
    /// a Url that is exactly files/ plus that hash plus .bin.
    /// </summary>
    private static void ValidateRelease(LauncherRelease release)
    {
        if (release.Schema != 1 || release.Channel != "stable" ||
            !Version.TryParse(release.Version, out var version) || version.Major != 0 || version.Minor < 6 ||
            release.Size is < 1 * 1024 * 1024 or > MaximumExeSize ||
            !Regex.IsMatch(release.Sha256 ?? "", "^[a-f0-9]{64}$", RegexOptions.CultureInvariant) ||
            release.Url != $"files/{release.Sha256}.bin")
            throw new InvalidDataException("El manifiesto del launcher tiene valores no permitidos.");
    }

    /// <summary>
    /// Reads a small response into memory under a 12-second limit linked to the caller's token. A
    /// non-success status becomes an HttpRequestException carrying the status code, which
    /// CheckAndStartAsync turns into false. A body over maxBytes, whether announced by
    /// Content-Length or counted while reading, raises InvalidDataException; with maxBytes 2048, a
    /// 100-byte chunk after 2000 bytes fails before it is written.
    /// </summary>
    private static async Task<byte[]> FetchSmallAsync(HttpClient http, Uri uri, long maxBytes, CancellationToken cancel)
    {
        using var metadataTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        metadataTimeout.CancelAfter(TimeSpan.FromSeconds(12));
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, metadataTimeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Actualizaciones: HTTP {(int)response.StatusCode}",
                null, response.StatusCode);
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new InvalidDataException("Manifiesto demasiado grande.");
        await using var input = await response.Content.ReadAsStreamAsync(metadataTimeout.Token);
        using var result = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await input.ReadAsync(buffer, metadataTimeout.Token)) > 0)
        {
            if (result.Length + read > maxBytes)
                throw new InvalidDataException("Respuesta de actualización demasiado grande.");
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Cheap checks come first: a missing file, a wrong length or a reparse point returns false
    /// without hashing. Otherwise the SHA-256 is compared in fixed time against the hex value,
    /// which Convert.FromHexString accepts in either letter case.
    /// </summary>
    private static async Task<bool> FileMatchesAsync(string path, long size, string expectedHex, CancellationToken cancel)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != size ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        var hash = await SHA256.HashDataAsync(input, cancel);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(expectedHex));
    }
}
