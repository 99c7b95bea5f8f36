/*
 * Downloads a signed manifest, checks it against an RSA public key, and brings the files under a
 * game root and a runtime root into line with it. RunAsync drives the whole path: it fetches the
 * manifest and its signature with size-capped reads, verifies the signature before parsing, and
 * validates every entry. It then hashes each existing target and queues only files whose size or
 * SHA-256 differ. Queued assets go into a cache under the cache root keyed by hash, resuming with
 * HTTP ranges where possible, and are hashed again before use. Only after every download succeeds
 * are files swapped in, each through a sibling .klnext file and a .klold backup.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaneTia.Patching;

/// <summary>
/// One manifest entry. ValidateManifest limits Target to "game" or "runtime", Path to a
/// forward-slash relative path, and Sha256 to 64 lowercase hex digits, and requires Url to be
/// exactly "files/&lt;Sha256&gt;.bin".
/// </summary>
public sealed record PatchAsset(
    string Target,
    string Path,
    long Size,
    string Sha256,
    string Url
);

/// <summary>
/// Built from the signed manifest bytes with case-insensitive property names; ValidateManifest
/// accepts only Schema 1 and Channel "stable".
/// </summary>
public sealed record PatchManifest(
    int Schema,
    string Channel,
    string Version,
    PatchAsset[] Files
);

/// <summary>
/// Percentage runs 0 to 94 while downloading, then 95 while applying and 100 at the end; Downloaded
/// and Total count bytes of queued assets only, not files that were already current.
/// </summary>
public sealed record PatchProgress(
    string Description,
    string Filename,
    int Percentage,
    long Downloaded,
    long Total
);

public sealed class PatchClient
{
    /// <summary>
    /// Cap on the manifest body; the signature uses a separate 2048-byte cap passed in RunAsync.
    /// </summary>
    const long MaxManifestBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Checked against each asset's declared Size, not against bytes actually received.
    /// </summary>
    const long MaxAssetBytes = 8L * 1024 * 1024 * 1024;
    const int MaxFiles = 10_000;

    readonly Uri _baseUri;
    readonly string _publicPem;
    readonly string _cacheRoot;
    /// <summary>
    /// The default client does not follow redirects, so a 3xx answer fails the success checks in
    /// ReadTinyAsync and AcquireAsync.
    /// </summary>
    readonly HttpClient _http;
    readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// baseUri must be HTTPS, or plain HTTP only on a loopback host. It must end in '/' because
    /// "manifest.json" and each asset Url are resolved relative to it: a base ending in /patch/
    /// yields /patch/manifest.json, while /patch without the slash would drop that segment and
    /// yield /manifest.json.
    /// </summary>
    public PatchClient(Uri baseUri, string publicKeyPem, string cacheRoot, HttpClient? client = null)
    {
        if (
            baseUri.Scheme != Uri.UriSchemeHttps
            && !(
                baseUri.Scheme == Uri.UriSchemeHttp
                && baseUri.IsLoopback
            )
        )
            throw new ArgumentException(
                "Patch endpoint must be HTTPS (except localhost QA).",
                nameof(baseUri)
            );
        if (!baseUri.AbsoluteUri.EndsWith('/'))
            throw new ArgumentException("Patch URI must end in /");
        _baseUri = baseUri;
        _publicPem = publicKeyPem;
        _cacheRoot = cacheRoot;
        _http = client ?? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = TimeSpan.FromMinutes(12)
        };
    }

    /// <summary>
    /// Throws on any failure rather than returning a failed result. Files already swapped in before
    /// a failing file stay replaced.
    /// </summary>
    public async Task<PatchResult> RunAsync(
        string gameRoot,
        string runtimeRoot,
        IProgress<PatchProgress>? progress = null,
        CancellationToken cancel = default
    )
    {
        progress?.Report(new(
            "Obteniendo actualización segura",
            "manifest.json",
            0,
            0,
            0
        ));
        byte[] manifestBytes = await ReadTinyAsync(
            new(_baseUri, "manifest.json"),
            MaxManifestBytes,
            cancel
        );
        byte[] signature = await ReadTinyAsync(
            new(_baseUri, "manifest.sig"),
            2048,
            cancel
        );
        // The signature covers the raw bytes and is checked before deserialization, so JSON is
        // never parsed from unverified data.
        if (!RsaManifestVerifier.Verify(
            manifestBytes,
            signature,
            _publicPem
        ))
            throw new CryptographicException(
                "La firma del manifiesto es inválida."
            );
        var manifest = JsonSerializer.Deserialize<PatchManifest>(
            manifestBytes,
            _json
        ) ?? throw new InvalidDataException(
            "Manifiesto vacío."
        );
        ValidateManifest(manifest);

        var work = new List<(PatchAsset Asset, string Target)>();
        foreach (PatchAsset asset in manifest.Files)
        {
            // Only "game" selects gameRoot; ValidateManifest has already rejected anything other
            // than "game" or "runtime".
            string root = asset.Target == "game"
                ? gameRoot
                : runtimeRoot;
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException(
                    $"Falta raíz: {asset.Target}"
                );
            string target = ResolveTarget(
                root,
                asset.Path
            );
            // A missing file, a size mismatch, a reparse point or a hash mismatch queues the
            // asset; matching files are skipped without any download.
            if (!await MatchesAsync(
                target,
                asset.Size,
                asset.Sha256,
                cancel
            ))
                work.Add((asset, target));
        }

        // Sum of declared sizes of queued assets only; this is also the byte count shown in the
        // final message.
        long total = work.Sum(x => x.Asset.Size);
        long downloaded = 0;
        var final = new List<(PatchAsset Asset, string Temp, string Target)>();
        foreach ((PatchAsset asset, string target) in work)
        {
            // Percentage example: total 1000, 400 bytes from earlier files and 300 received for
            // this one gives 700*94/1000 = 65 after integer division, capped at 94. If every
            // queued file is empty, total is 0 and it reports 95 to avoid dividing by zero.
            string temp = await AcquireAsync(
                asset,
                received =>
                    progress?.Report(new(
                        "Descargando actualización",
                        asset.Path,
                        (int)(
                            total == 0
                                ? 95
                                : Math.Min(94, (downloaded + received) * 94 / total)
                        ),
                        downloaded + received,
                        total
                    )),
                cancel
            );
            final.Add((asset, temp, target));
            // Adds the declared Size, which equals the real length because AcquireAsync only
            // returns a file whose size and hash matched.
            downloaded += asset.Size;
        }

        progress?.Report(new(
            "Aplicando parches",
            "Verificando archivos",
            95,
            total,
            total
        ));
        // Applying starts only after every download has finished, so a failed or cancelled
        // download leaves all targets untouched.
        foreach ((PatchAsset asset, string temp, string target) in final)
        {
            string? folder = Path.GetDirectoryName(target);
            if (string.IsNullOrEmpty(folder))
                throw new InvalidDataException("Destino inválido.");
            Directory.CreateDirectory(folder);
            // The staging file sits beside the target, so the swap stays in one directory. The
            // cache object is copied rather than moved, so it stays reusable for later runs.
            string next = target + ".klnext";
            string old = target + ".klold";
            File.Copy(temp, next, true);
            File.SetAttributes(
                next,
                FileAttributes.Normal
            );
            // File.Replace needs an existing destination, so new files take the Move branch
            // instead.
            bool hadOld = File.Exists(target);
            try
            {
                if (hadOld)
                    Retry(() => File.Replace(
                        next,
                        target,
                        old,
                        true
                    ));
                else
                    Retry(() => File.Move(
                        next,
                        target,
                        true
                    ));
            }
            catch
            {
                // If the swap left no target but a backup exists, the backup is moved back before
                // the error is rethrown.
                if (File.Exists(old) && !File.Exists(target))
                    File.Move(old, target, true);
                throw;
            }
        }
        progress?.Report(new(
            "Actualización completada",
            "",
            100,
            total,
            total
        ));
        return new(
            true,
            final.Count > 0,
            final.Count,
            manifest.Version,
            final.Count > 0
                ? $"Se actualizaron {final.Count} archivos ({total} bytes), versión {manifest.Version}."
                : $"El cliente ya está actualizado, versión {manifest.Version}."
        );
    }

    /// <summary>
    /// Runs the action up to 25 times, sleeping 400 ms after each IOException, or about 9.6 s in
    /// all. The 25th IOException, and any other exception type, propagates at once. The sleep
    /// blocks the calling thread.
    /// </summary>
    static void Retry(Action operation)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                operation();
                return;
            }
            catch (IOException) when (attempt < 25)
            {
                Thread.Sleep(400);
            }
        }
    }

    /// <summary>
    /// Reads a small response fully into memory. An 18-second timeout is linked with the caller's
    /// token and covers headers and body. No-cache and no-store headers ask intermediaries for a
    /// fresh copy.
    /// </summary>
    async Task<byte[]> ReadTinyAsync(
        Uri url,
        long limit,
        CancellationToken cancel
    )
    {
        using var metadataTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        metadataTimeout.CancelAfter(TimeSpan.FromSeconds(18));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.CacheControl = new()
        {
            NoCache = true,
            NoStore = true
        };
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            metadataTimeout.Token
        );
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Servidor de parches respondió {(int)response.StatusCode} en {url.AbsolutePath}",
                null,
                response.StatusCode
            );
        // Early rejection when the server declares a length above the limit; a missing
        // Content-Length passes here.
        if (
            response.Content.Headers.ContentLength is { } size
            && size > limit
        )
            throw new InvalidDataException(
                "Manifest/signature too large."
            );
        await using Stream stream = await response.Content.ReadAsStreamAsync(
            metadataTimeout.Token
        );
        using var buffer = new MemoryStream();
        var block = new byte[8192];
        int read;
        while ((
            read = await stream.ReadAsync(
                block,
                metadataTimeout.Token
            )
        ) > 0)
        {
            // Counts bytes actually read, so a missing or understated Content-Length still cannot
            // exceed the limit. With limit 2048, a third full 8192-byte block is never needed: the
            // first block over 2048 throws.
            if (buffer.Length + read > limit)
                throw new InvalidDataException(
                    "Patch metadata exceeds allowed size."
                );
            buffer.Write(
                block,
                0,
                read
            );
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Cheap checks come first: a missing file, a wrong length or a reparse point returns false
    /// without hashing. Only then is the whole file hashed. Convert.FromHexString turns the
    /// manifest's hex into 32 bytes for FixedTimeEquals.
    /// </summary>
    static async Task<bool> MatchesAsync(
        string path,
        long size,
        string hash,
        CancellationToken cancel
    )
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != size)
            return false;
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            return false;
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65536,
            true
        );
        byte[] actual = await SHA256.HashDataAsync(
            stream,
            cancel
        );
        return CryptographicOperations.FixedTimeEquals(
            actual,
            Convert.FromHexString(hash)
        );
    }

    /// <summary>
    /// Returns the path of a hash-verified cache object. An existing "&lt;hash&gt;.ready" is reused
    /// if it still matches; otherwise it is deleted. Downloads go to "&lt;hash&gt;.part" with up to
    /// three attempts, and the part file may carry over from an earlier run to resume.
    /// </summary>
    async Task<string> AcquireAsync(
        PatchAsset asset,
        Action<long> report,
        CancellationToken cancel
    )
    {
        string objects = Path.Combine(_cacheRoot, "objects");
        Directory.CreateDirectory(objects);
        string ready = Path.Combine(
            objects,
            asset.Sha256 + ".ready"
        );
        if (
            File.Exists(ready)
            && await MatchesAsync(
                ready,
                asset.Size,
                asset.Sha256,
                cancel
            )
        )
        {
            report(asset.Size);
            return ready;
        }
        if (File.Exists(ready))
            File.Delete(ready);

        string partial = Path.Combine(
            objects,
            asset.Sha256 + ".part"
        );
        for (int attempt = 0; attempt < 3; attempt++)
        {
            cancel.ThrowIfCancellationRequested();
            // Resumes from the part file's length. For example, 3000 bytes already present with
            // Size 5000 sends "Range: bytes=3000-". A part file longer than Size is discarded.
            long offset = File.Exists(partial)
                ? new FileInfo(partial).Length
                : 0;
            if (offset > asset.Size)
            {
                File.Delete(partial);
                offset = 0;
            }
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                new Uri(
                    _baseUri,
                    asset.Url
                )
            );
            if (offset > 0)
                request.Headers.Range = new(
                    offset,
                    null
                );
            using var response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancel
            );
            // The server refused the range, so the part file is dropped and the loop retries from
            // zero. This uses up one of the three attempts.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                File.Delete(partial);
                continue;
            }
            if (
                response.StatusCode is not (
                    HttpStatusCode.OK or HttpStatusCode.PartialContent
                )
            )
                throw new HttpRequestException(
                    $"Error al descargar {asset.Path}: HTTP {(int)response.StatusCode}"
                );
            // A 206 answer is accepted only if it starts exactly at offset and reports a complete
            // length equal to Size. Otherwise the bytes cannot be appended.
            if (
                response.StatusCode == HttpStatusCode.PartialContent
                && !(
                    response.Content.Headers.ContentRange is { From: long from }
                    && from == offset
                    && response.Content.Headers.ContentRange?.Length == asset.Size
                )
            )
                throw new InvalidDataException(
                    "El servidor devolvió una respuesta de reanudación incompatible."
                );
            // A 200 answer carries the whole body, so writing restarts at zero and FileMode.Create
            // truncates the old part file.
            if (response.StatusCode == HttpStatusCode.OK)
                offset = 0;
            await using (var output = new FileStream(
                partial,
                offset == 0
                    ? FileMode.Create
                    : FileMode.Append,
                FileAccess.Write,
                FileShare.None,
                65536,
                true
            ))
            {
                await using (Stream input = await response.Content.ReadAsStreamAsync(cancel))
                {
                    var block = new byte[64 * 1024];
                    long current = offset;
                    report(current);
                    int read;
                    while ((read = await input.ReadAsync(block, cancel)) > 0)
                    {
                        current += read;
                        // Stops as soon as the stream runs past the declared size, rather than
                        // after writing it all.
                        if (current > asset.Size)
                            throw new InvalidDataException(
                                "Archivo excede el tamaño declarado: "
                                + asset.Path
                            );
                        await output.WriteAsync(
                            block.AsMemory(
                                0,
                                read
                            ),
                            cancel
                        );
                        report(current);
                    }
                    await output.FlushAsync(cancel);
                }
            }
            // Only a hash match promotes the part file to .ready. A mismatch deletes it, so the
            // next attempt downloads from the start.
            if (
                await MatchesAsync(
                    partial,
                    asset.Size,
                    asset.Sha256,
                    cancel
                )
            )
            {
                File.Move(
                    partial,
                    ready,
                    true
                );
                report(asset.Size);
                return ready;
            }
            if (File.Exists(partial))
                File.Delete(partial);
        }
        throw new InvalidDataException(
            "Descarga incorrecta tras reintentos: "
            + asset.Path
        );
    }

    /// <summary>
    /// Maps a validated relative path under root. It rejects any result outside root, and any
    /// reparse point in parent folders or at the file itself. The prefix check appends a separator,
    /// so root /g does not accept a sibling such as /g2/x. Comparison ignores case.
    /// </summary>
    static string ResolveTarget(
        string root,
        string relative
    )
    {
        ValidateRelative(relative);
        string full = Path.GetFullPath(root);
        string target = Path.GetFullPath(
            Path.Combine(
                full,
                relative.Replace(
                    '/',
                    Path.DirectorySeparatorChar
                )
            )
        );
        if (
            !target.StartsWith(
                full.TrimEnd(
                    Path.DirectorySeparatorChar
                ) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase
            )
        )
            throw new InvalidDataException(
                "Ruta de parche fuera del cliente: "
                + relative
            );
        // Walks parent folders upward, stopping at root, so links outside the client tree are not
        // examined. The length condition also ends the walk if root is never matched exactly.
        for (
            string? parent = Path.GetDirectoryName(target);
            parent!.Length >= full.Length;
            parent = Path.GetDirectoryName(parent)
        )
        {
            if (
                Directory.Exists(parent)
                && (
                    File.GetAttributes(parent)
                    & FileAttributes.ReparsePoint
                ) != 0
            )
                throw new InvalidDataException(
                    "Se rechazó carpeta enlazada o redirigida: "
                    + relative
                );
            if (
                string.Equals(
                    parent,
                    full,
                    StringComparison.OrdinalIgnoreCase
                )
            )
                break;
        }
        if (
            File.Exists(target)
            && (
                File.GetAttributes(target)
                & FileAttributes.ReparsePoint
            ) != 0
        )
            throw new InvalidDataException(
                "Se rechazó archivo enlazado: "
                + relative
            );
        return target;
    }

    /// <summary>
    /// Accepts only plain forward-slash relative paths of at most 230 characters. Rejects
    /// backslashes, colons, a leading slash, and characters Path reports as invalid. Every segment
    /// is also checked against the rules below.
    /// </summary>
    static void ValidateRelative(string path)
    {
        if (
            string.IsNullOrWhiteSpace(path)
            || path.Length > 230
            || path.StartsWith('/')
            || path.Contains('\\')
            || path.Contains(':')
            || path.IndexOfAny(Path.GetInvalidPathChars())
                >= 0
        )
            throw new InvalidDataException(
                "Ruta de parche no permitida: "
                + path
            );
        foreach (string part in path.Split('/'))
        {
            // Empty segments, as from "a//b" or a trailing slash, are rejected alongside "." and
            // "..". So are names ending in a space or dot.
            if (
                part is "" or "." or ".."
                || part.EndsWith(' ')
                || part.EndsWith('.')
                || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            )
                throw new InvalidDataException(
                    "Segmento de ruta inseguro: "
                    + path
                );
            // The part before the first dot is upper-cased, so "con.txt" or "Com1.dll" are
            // rejected. "COM0" is allowed, because the fourth character must be 1 to 9.
            string name = part.Split('.')[0].ToUpperInvariant();
            if (
                name is "CON" or "PRN" or "AUX" or "NUL"
                || (
                    name.Length == 4
                    && (name.StartsWith("COM") || name.StartsWith("LPT"))
                    && name[3] is >= '1' and <= '9'
                )
            )
                throw new InvalidDataException(
                    "Nombre especial de Windows no permitido."
                );
        }
    }

    /// <summary>
    /// Rejects the manifest unless Schema is 1, Channel is "stable", and Version parses with a
    /// major component of at least 2026. It also needs a non-null Files array of at most MaxFiles
    /// entries, each passing the per-entry checks.
    /// </summary>
    static void ValidateManifest(PatchManifest manifest)
    {
        if (
            manifest.Schema != 1
            || manifest.Channel != "stable"
            || !Version.TryParse(
                manifest.Version,
                out Version? version
            )
            || version.Major < 2026
        )
            throw new InvalidDataException(
                "Versión/canal de manifiesto no reconocidos."
            );
        if (
            manifest.Files is null
            || manifest.Files.Length > MaxFiles
        )
            throw new InvalidDataException(
                "Cantidad de archivos fuera de límites."
            );
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PatchAsset asset in manifest.Files)
        {
            if (asset.Target is not ("game" or "runtime"))
                throw new InvalidDataException(
                    "Destino no permitido."
                );
            ValidateRelative(asset.Path);
            // Uppercase hex fails the pattern. The Url must be derived from the hash, so each
            // entry can only point to its own content file. The seen key combines Target and Path
            // without regard to case, so duplicates in the same root are rejected.
            if (
                asset.Size < 0
                || asset.Size > MaxAssetBytes
                || !Regex.IsMatch(
                    asset.Sha256 ?? "",
                    "^[a-f0-9]{64}$",
                    RegexOptions.CultureInvariant
                )
                || asset.Url != "files/" + asset.Sha256 + ".bin"
                || !seen.Add(asset.Target + "/" + asset.Path)
            )
                throw new InvalidDataException(
                    $"Entrada del manifiesto inválida: {asset.Path}"
                );
        }
    }
}
