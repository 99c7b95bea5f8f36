namespace QuaneTia.Patching;

/// <summary>Result of a patch-service check.</summary>
public sealed record PatchResult(bool Reachable, bool UpdatesInstalled, int ChangedFiles,
                                 string Version, string Notice);
