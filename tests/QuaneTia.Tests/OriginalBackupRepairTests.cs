/*
 * Tests OriginalBackupRepair.RestoreMissing on temporary game and runtime folders. One test swaps
 * the private static Originals table for entries built from small byte arrays, and puts the old
 * entries back afterwards because the table is shared. The other test walks through the refusals
 * in order: no ro3.exe, then missing DLLs, then DLLs matching no known hash. Backups that already
 * exist are left as they are.
 */
using System.Reflection;
using System.Security.Cryptography;
using QuaneTia.Patching;

namespace QuaneTia.Tests;

public sealed class OriginalBackupRepairTests
{
    readonly string _game = Sandbox.NewFolder();
    readonly string _runtime = Sandbox.NewFolder();
    string Managed(string name) => Path.Combine(_game, "ro3_Data", "Managed", name);
    string Backup(string name) => Path.Combine(_game, "ro3emu-backup", name);

    [Fact]
    public void RestoresMissingBackupsFromLiveOriginalOrRuntimeCopy()
    {
        // The table holds the hashes of the real RO3 DLLs, which are not here: it gets this test's own.
        var table = (Array)typeof(OriginalBackupRepair)
            .GetField("Originals", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // A shallow copy of the entries. The finally block copies them back into the same array
        // object, so the class never sees another array.
        var saved = (Array)table.Clone();
        // Builds an entry through its constructor from name, original length, original SHA-256 and
        // patched SHA-256, and writes it at index.
        void Known(int index, string name, byte[] original, byte[] patched) =>
            table.SetValue(Activator.CreateInstance(table.GetType().GetElementType()!, name, (long)original.Length,
                Convert.ToHexStringLower(SHA256.HashData(original)), Convert.ToHexStringLower(SHA256.HashData(patched))), index);
        try
        {
            byte[] originalA = "original A"u8.ToArray(), originalB = "original B"u8.ToArray();
            Known(0, "Assembly-CSharp.dll", originalA, "parcheado A"u8.ToArray());
            Known(1, "HappyEngine.Resource.dll", originalB, "parcheado B"u8.ToArray());
            Sandbox.Write(Path.Combine(_game, "ro3.exe"), []);
            // Assembly-CSharp.dll is live in its original form, so its backup can come from the
            // game. HappyEngine.Resource.dll is live only in patched form, so its original must
            // come from the runtime repair/genesis-140085 copy.
            Sandbox.Write(Managed("Assembly-CSharp.dll"), originalA);
            Sandbox.Write(Managed("HappyEngine.Resource.dll"), "parcheado B"u8.ToArray());
            Sandbox.Write(Path.Combine(_runtime, "repair", "genesis-140085", "HappyEngine.Resource.dll"), originalB);

            // Both names are returned, in table order.
            Assert.Equal(["Assembly-CSharp.dll", "HappyEngine.Resource.dll"], OriginalBackupRepair.RestoreMissing(_game, _runtime));
            Assert.Equal(originalA, File.ReadAllBytes(Backup("Assembly-CSharp.dll")));
            Assert.Equal(originalB, File.ReadAllBytes(Backup("HappyEngine.Resource.dll")));
        }
        finally
        {
            Array.Copy(saved, table, saved.Length);
        }
    }

    [Fact]
    public void RefusesUnknownClientsAndKeepsExistingBackups()
    {
        string[] names = ["Assembly-CSharp.dll", "HappyEngine.Resource.dll"];
        // An empty game folder, without ro3.exe, is refused before any DLL is looked at.
        var error = Assert.Throws<InvalidDataException>(() => OriginalBackupRepair.RestoreMissing(_game, _runtime));
        Assert.StartsWith("No se reconoce la carpeta del cliente RO3", error.Message);

        Sandbox.Write(Path.Combine(_game, "ro3.exe"), []);
        // With ro3.exe present but no Managed DLLs, reading them throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => OriginalBackupRepair.RestoreMissing(_game, _runtime));

        foreach (string name in names)
            Sandbox.Write(Managed(name), "otra versión"u8.ToArray());
        // DLLs whose content matches neither hash are refused, and no backup folder is created.
        error = Assert.Throws<InvalidDataException>(() => OriginalBackupRepair.RestoreMissing(_game, _runtime));
        Assert.Contains("no coincide con la version oficial", error.Message);
        Assert.False(Directory.Exists(Path.Combine(_game, "ro3emu-backup")));

        foreach (string name in names)
            Sandbox.Write(Backup(name), "respaldo"u8.ToArray());
        // Existing backups are not replaced, even though the live DLLs match nothing known, and
        // nothing is reported.
        Assert.Empty(OriginalBackupRepair.RestoreMissing(_game, _runtime));
        Assert.All(names, name => Assert.Equal(("respaldo", "otra versión"),
            (File.ReadAllText(Backup(name)), File.ReadAllText(Managed(name)))));
    }
}
