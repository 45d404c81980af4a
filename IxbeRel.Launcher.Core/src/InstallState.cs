/*
 * What installs report and what they keep on disk. InstalledRelease names a verified generation
 * directory and resolves the launcher entry points under it. The result records carry byte counts
 * and warnings from an install, a preparation or a recovery. ActivationState is the installation's
 * activation.json and GenerationReceipt the raw signed pair kept per generation or staging tree.
 */
using System.Text.Json.Serialization;

namespace IxbeRel.Launcher.Core;

/// <summary>
/// The entry points come from the launcher section, so they are read only for launcher releases;
/// the helper path is null when the descriptor names no helper.
/// </summary>
public sealed record InstalledRelease(string GenerationId, string RootPath, VerifiedRelease Release)
{
    public string EntryPointPath => SafeFileSystem.ResolveUnder(RootPath, Release.Descriptor.Launcher!.EntryPoint);

    public string? HelperEntryPointPath => Release.Descriptor.Launcher?.HelperEntryPoint is { } helper ? SafeFileSystem.ResolveUnder(RootPath, helper) : null;
}

public sealed record RecoveryResult(InstalledRelease? Active, InstalledRelease? Previous, bool StateRebuilt, IReadOnlyList<string> Warnings);

/// <summary>
/// Changed is false, with every byte count zero, when the active generation already held the
/// release.
/// </summary>
public sealed record InstallResult(InstalledRelease Active, long PayloadBytes, long ReusedBytes, long RequiredDiskBytes, bool Changed, IReadOnlyList<string> Warnings);

public sealed record PreparedRelease(InstalledRelease Candidate, long PayloadBytes, long ReusedBytes, long RequiredDiskBytes, IReadOnlyList<string> Warnings);

public sealed record InstallProgress(int CompletedFiles, int TotalFiles, long CompletedBytes, long TotalBytes, string CurrentPath);

/// <summary>
/// Activating names the candidate being promoted; Stable names only active and previous.
/// </summary>
public sealed class ActivationState
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("phase")] public ActivationPhase Phase { get; set; }
    [JsonPropertyName("activeGeneration")] public string? ActiveGeneration { get; set; }
    [JsonPropertyName("previousGeneration")] public string? PreviousGeneration { get; set; }
    [JsonPropertyName("candidateGeneration")] public string? CandidateGeneration { get; set; }
}

public sealed class GenerationReceipt
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("descriptorBase64")] public string DescriptorBase64 { get; set; } = "";
    [JsonPropertyName("signatureBase64")] public string SignatureBase64 { get; set; } = "";
}
