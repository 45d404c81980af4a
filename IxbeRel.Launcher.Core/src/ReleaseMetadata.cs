/*
 * The signed metadata documents as ContractValidator reads them through StrictJson: a release
 * descriptor with its game or launcher section and file inventory, and a launcher discovery
 * document. Each property carries its fixed JSON name. The two verified records pair a document
 * that passed every check with the SHA-256 of its exact signed bytes.
 */
using System.Text.Json.Serialization;

namespace IxbeRel.Launcher.Core;

/// <summary>
/// Exactly one of Game and Launcher is present, matching TargetType; the validator refuses a mix.
/// </summary>
public sealed class ReleaseDescriptor
{
    [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; }
    [JsonPropertyName("keyId")] public string KeyId { get; set; } = "";
    [JsonPropertyName("signatureAlgorithm")] public string SignatureAlgorithm { get; set; } = "";
    [JsonPropertyName("targetType")] public string TargetType { get; set; } = "";
    [JsonPropertyName("targetVersion")] public string TargetVersion { get; set; } = "";
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("publishedUtc")] public string PublishedUtc { get; set; } = "";
    [JsonPropertyName("expiresUtc")] public string ExpiresUtc { get; set; } = "";
    [JsonPropertyName("minimumLauncherContractVersion")] public int MinimumLauncherContractVersion { get; set; }
    [JsonPropertyName("minimumLauncherVersion")] public string MinimumLauncherVersion { get; set; } = "";
    [JsonPropertyName("contentBaseUrl")] public string ContentBaseUrl { get; set; } = "";
    [JsonPropertyName("game")] public GameSection? Game { get; set; }
    [JsonPropertyName("launcher")] public LauncherSection? Launcher { get; set; }
    /// <summary>
    /// Left null when the document omits it, so the validator's required-inventory check sees it.
    /// </summary>
    [JsonPropertyName("inventory")] public ReleaseInventory Inventory { get; set; } = null!;
}

public sealed class GameSection
{
    [JsonPropertyName("releaseId")] public string? ReleaseId { get; set; }
    [JsonPropertyName("clientBuildId")] public string? ClientBuildId { get; set; }
    [JsonPropertyName("botVersion")] public string? BotVersion { get; set; }
    [JsonPropertyName("assetsRevision")] public string? AssetsRevision { get; set; }
    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; set; }
    [JsonPropertyName("tibiaVersion")] public int TibiaVersion { get; set; }
    [JsonPropertyName("admissionVersion")] public int AdmissionVersion { get; set; }
    [JsonPropertyName("botApiVersion")] public int BotApiVersion { get; set; }
    [JsonPropertyName("dataSchemaVersion")] public int DataSchemaVersion { get; set; }
}

/// <summary>
/// Entry points are release-relative paths; a launcher release names the stable entry and helper.
/// </summary>
public sealed class LauncherSection
{
    [JsonPropertyName("discoveryFormatVersion")] public int DiscoveryFormatVersion { get; set; }
    [JsonPropertyName("entryPoint")] public string EntryPoint { get; set; } = "";
    [JsonPropertyName("helperEntryPoint")] public string? HelperEntryPoint { get; set; }
}

/// <summary>
/// The game fields repeat the game section for a game release and stay null for a launcher one.
/// </summary>
public sealed class ReleaseInventory
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    [JsonPropertyName("manifestSha256")] public string ManifestSha256 { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("releaseId")] public string? ReleaseId { get; set; }
    [JsonPropertyName("botVersion")] public string? BotVersion { get; set; }
    [JsonPropertyName("clientBuildId")] public string? ClientBuildId { get; set; }
    [JsonPropertyName("clientVersion")] public int? ClientVersion { get; set; }
    [JsonPropertyName("assetsRevision")] public string? AssetsRevision { get; set; }
    [JsonPropertyName("files")] public List<ReleaseFile> Files { get; set; } = null!;
}

/// <summary>
/// One payload file: its slash-separated path, exact size, lowercase SHA-256 and role.
/// </summary>
public sealed class ReleaseFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("role")] public string Role { get; set; } = "";
}

/// <summary>
/// Names the signed launcher descriptor and its detached signature by HTTPS URL.
/// </summary>
public sealed class LauncherDiscovery
{
    [JsonPropertyName("discoveryFormatVersion")] public int DiscoveryFormatVersion { get; set; }
    [JsonPropertyName("keyId")] public string KeyId { get; set; } = "";
    [JsonPropertyName("signatureAlgorithm")] public string SignatureAlgorithm { get; set; } = "";
    [JsonPropertyName("targetType")] public string TargetType { get; set; } = "";
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("expiresUtc")] public string ExpiresUtc { get; set; } = "";
    [JsonPropertyName("minimumLauncherContractVersion")] public int MinimumLauncherContractVersion { get; set; }
    [JsonPropertyName("minimumLauncherVersion")] public string MinimumLauncherVersion { get; set; } = "";
    [JsonPropertyName("launcherDescriptorUrl")] public string LauncherDescriptorUrl { get; set; } = "";
    [JsonPropertyName("launcherDescriptorSignatureUrl")] public string LauncherDescriptorSignatureUrl { get; set; } = "";
}

public sealed record VerifiedRelease(ReleaseDescriptor Descriptor, string DescriptorSha256);

public sealed record VerifiedDiscovery(LauncherDiscovery Discovery, string DescriptorSha256);
