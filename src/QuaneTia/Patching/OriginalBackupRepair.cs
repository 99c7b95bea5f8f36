/*
 * Recreates the per-game backup of two client assemblies when it is absent, using only files whose
 * SHA-256 matches a fixed table of known hashes. RestoreMissing walks that table. The live file
 * under ro3_Data/Managed must match either its original or its patched hash. The backup source is
 * the live file while it is still original, and otherwise a copy kept under the runtime root; each
 * copy is written to a temporary name, rehashed by Matches, then moved into place.
 */
using System.IO;
using System.Security.Cryptography;

namespace QuaneTia.Patching;

/// <summary>Recupera, solo si falta, un respaldo ya validado por el verificador.</summary>
internal static class OriginalBackupRepair
{
    /// <summary>
    /// Each entry gives a file name, the expected size of the original file, and hex SHA-256 values
    /// for its original and patched forms.
    /// </summary>
    private sealed record Original(string Name, long Size, string OriginalSha, string PatchedSha);

    private static readonly Original[] Originals =
    [
        new("Assembly-CSharp.dll", 4_188_672,
            "5627e799d0b8d1c0ab5843d3149cdeb9c89425daa1442a36253a351fbc207bbe",
            "cc9bd3505332853a013df130456df493d894d13f41051af11f3308352ba7698b"),
        new("HappyEngine.Resource.dll", 584_192,
            "5c77876cd5ac92d590bf9b8c19f247ac1e14fedd6546a1a781b3007f7c7abb71",
            "08fdd341d8490f36ebae3c7c380fe5df82fde181006f8c69fcbec6c95901a812"),
    ];

    /// <summary>
    /// With original true, both the size and the original hash must match; with original false only
    /// the patched hash is compared. Reparse points are rejected before any hashing.
    /// </summary>
    private static bool Matches(string path, Original record, bool original)
    {
        var info = new FileInfo(path);
        if (!info.Exists ||
            (info.Length != record.Size && original) ||
            (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        return string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)),
            original ? record.OriginalSha : record.PatchedSha, StringComparison.OrdinalIgnoreCase);
    }

    private static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Returns the names of the backups it created, empty when every backup already existed. Throws
    /// without writing when the folder lacks ro3.exe, a live file is missing, or no file with the
    /// original hash is available.
    /// </summary>
    internal static IReadOnlyList<string> RestoreMissing(string gameRoot, string runtimeRoot)
    {
        if (!File.Exists(Path.Combine(gameRoot, "ro3.exe")))
            throw new InvalidDataException("No se reconoce la carpeta del cliente RO3.");
        var managed = Path.Combine(gameRoot, "ro3_Data", "Managed");
        var userBackup = Path.Combine(gameRoot, "ro3emu-backup");
        var exactRoot = Path.Combine(runtimeRoot, "repair", "genesis-140085");
        var restored = new List<string>();
        foreach (var record in Originals)
        {
            var backup = Path.Combine(userBackup, record.Name);
            var live = Path.Combine(managed, record.Name);
            if (!File.Exists(live))
                throw new FileNotFoundException("Falta un archivo del cliente: " + record.Name);
            // An existing backup is kept as it is and not rechecked.
            if (File.Exists(backup)) continue;

            if (!Matches(live, record, false) && !Matches(live, record, true))
                throw new InvalidDataException("El archivo " + record.Name + " no coincide con la version oficial compatible. No se ha modificado: contacta a soporte con tu diagnostico.");
            // A live file still in original form is its own source; a patched one means the
            // original must come from the runtime repair folder.
            var source = Matches(live, record, true) ? live : Path.Combine(exactRoot, record.Name);
            if (!Matches(source, record, true))
                throw new InvalidDataException("Falta el respaldo original firmado de " + record.Name + ". Vuelve a abrir el launcher con Internet; no reinstales el juego.");

            Directory.CreateDirectory(userBackup);
            var link = new DirectoryInfo(userBackup);
            // Checked after creation so that a backup folder which is a link or junction is
            // refused.
            if ((link.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("No se permite una carpeta de respaldo vinculada.");
            var candidate = backup + ".pkrepair-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(source, candidate, false);
                if (!Matches(candidate, record, true))
                    throw new InvalidDataException("Error de integridad al restaurar " + record.Name);
                // The backup name only appears once the copy has been verified.
                File.Move(candidate, backup);
                restored.Add(record.Name);
            }
            finally
            {
                if (File.Exists(candidate)) File.Delete(candidate);
            }
        }
        return restored;
    }
}
