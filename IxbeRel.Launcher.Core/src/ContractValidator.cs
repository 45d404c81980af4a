/*
 * Turns signed launcher metadata into verified records. Each public entry point first bounds the
 * raw sizes, parses the descriptor and checks the detached ECDSA signature over the exact bytes
 * before any field is used for anything other than choosing the key. Release descriptors then go
 * through shared checks on format, target, platform, times, minimum launcher version and content
 * URL. After that comes a single pass over the file inventory, which branches into game or
 * launcher rules. Discovery documents get a smaller set of checks. The live verifiers record the
 * sequence and a SHA-256 of the bytes in the SequenceStore only after every check passes; the
 * snapshot verifier records nothing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxbeRel.Launcher.Core;

public sealed partial class ContractValidator(TrustPolicy trust, SequenceStore sequences, string? currentLauncherVersion = null)
{
    private readonly TrustPolicy _trust = trust ?? throw new ArgumentNullException(nameof(trust));
    /// <summary>
    /// A null version falls back to 1.0.0, the same floor ValidateMinimum uses. An unparsable
    /// string fails construction rather than a later check.
    /// </summary>
    private readonly Version _currentLauncherVersion = Version.TryParse(currentLauncherVersion ?? ReleaseContract.CurrentLauncherVersion, out var current)
        ? current
        : throw new ArgumentException("Current launcher version is invalid.", nameof(currentLauncherVersion));
    /// <summary>
    /// Roles are compared ordinally, so case must match exactly; ValidateInventory picks this set
    /// or LauncherRoles by target type.
    /// </summary>
    private static readonly HashSet<string> GameRoles = new(StringComparer.Ordinal)
    {
        "executable", "signed-code-package", "media", "things", "things-metadata", "sounds", "sounds-metadata", "assets-identity", "certificate", "license", "runtime-dependency"
    };
    private static readonly HashSet<string> LauncherRoles = new(StringComparer.Ordinal)
    {
        "launcher-executable", "launcher-helper", "runtime-dependency", "license"
    };

    /// <summary>
    /// The signature is checked over the raw bytes before any semantic check, and the sequence is
    /// observed only after ValidateCommon succeeds, so a rejected descriptor never reaches the
    /// store. The hash covers the exact signed bytes.
    /// </summary>
    public VerifiedRelease VerifyRelease(byte[] descriptorBytes, byte[] signatureBytes, DateTimeOffset now, string? expectedTargetType = null)
    {
        BoundInput(descriptorBytes, signatureBytes);
        var descriptor = StrictJson.Parse<ReleaseDescriptor>(descriptorBytes);
        VerifySignature(descriptor.KeyId, descriptor.SignatureAlgorithm, descriptorBytes, signatureBytes);
        ValidateCommon(descriptor, now, expectedTargetType);
        var hash = Convert.ToHexStringLower(SHA256.HashData(descriptorBytes));
        // The key joins the trust prefix with the target type, as in <prefix>:game and
        // <prefix>:launcher, so each target keeps its own sequence.
        sequences.Observe(_trust.StatePrefix + ":" + descriptor.TargetType, descriptor.Sequence, hash);
        return new VerifiedRelease(descriptor, hash);
    }

    /// <summary>
    /// Validates against the descriptor's own publishedUtc instead of the clock. Expiry is
    /// therefore measured at publication, and the publication check compares publishedUtc with
    /// itself. Nothing is written to the SequenceStore.
    /// </summary>
    public VerifiedRelease VerifyReleaseSnapshot(byte[] descriptorBytes, byte[] signatureBytes, string? expectedTargetType = null)
    {
        BoundInput(descriptorBytes, signatureBytes);
        var descriptor = StrictJson.Parse<ReleaseDescriptor>(descriptorBytes);
        VerifySignature(descriptor.KeyId, descriptor.SignatureAlgorithm, descriptorBytes, signatureBytes);
        var published = ParseUtc(descriptor.PublishedUtc, "publishedUtc");
        ValidateCommon(descriptor, published, expectedTargetType);
        return new VerifiedRelease(descriptor, Convert.ToHexStringLower(SHA256.HashData(descriptorBytes)));
    }

    public VerifiedDiscovery VerifyDiscovery(byte[] descriptorBytes, byte[] signatureBytes, DateTimeOffset now)
    {
        BoundInput(descriptorBytes, signatureBytes);
        var descriptor = StrictJson.Parse<LauncherDiscovery>(descriptorBytes);
        VerifySignature(descriptor.KeyId, descriptor.SignatureAlgorithm, descriptorBytes, signatureBytes);
        if (descriptor.DiscoveryFormatVersion != ReleaseContract.DiscoveryFormatVersion || descriptor.TargetType != "launcher")
            throw new InvalidDataException("Unsupported launcher discovery contract.");
        RequireSequence(descriptor.Sequence);
        // Discovery has no publishedUtc, so only expiry is checked.
        ValidateExpiration(descriptor.ExpiresUtc, null, now);
        ValidateMinimum(descriptor.MinimumLauncherContractVersion, descriptor.MinimumLauncherVersion);
        ValidateHttps(descriptor.LauncherDescriptorUrl, "launcherDescriptorUrl");
        ValidateHttps(descriptor.LauncherDescriptorSignatureUrl, "launcherDescriptorSignatureUrl");
        var hash = Convert.ToHexStringLower(SHA256.HashData(descriptorBytes));
        // Discovery uses its own key, separate from the per-target release keys.
        sequences.Observe(_trust.StatePrefix + ":discovery", descriptor.Sequence, hash);
        return new VerifiedDiscovery(descriptor, hash);
    }

    private static void BoundInput(byte[] descriptorBytes, byte[] signatureBytes)
    {
        // These bounds run before parsing or verification: descriptors must be 2 to 4194304 bytes
        // (4 MiB), signatures 64 to 256 bytes.
        if (descriptorBytes.Length is < 2 or > ReleaseContract.MaxMetadataBytes)
            throw new InvalidDataException("Metadata size is outside the accepted bound.");
        if (signatureBytes.Length is < 64 or > ReleaseContract.MaxSignatureBytes)
            throw new CryptographicException("Detached signature size is invalid.");
    }

    private void VerifySignature(string keyId, string algorithm, byte[] descriptorBytes, byte[] signatureBytes)
    {
        // Key id and algorithm come from the not yet verified descriptor, so they are only
        // compared with the single configured trust root, and a mismatch is rejected before any
        // key is loaded.
        if (!StringComparer.Ordinal.Equals(keyId, _trust.KeyId) || !StringComparer.Ordinal.Equals(algorithm, ReleaseContract.SignatureAlgorithm))
            throw new CryptographicException("Metadata selected an unavailable trust root or algorithm.");
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(_trust.SubjectPublicKeyInfo, out var read);
        // read must equal the whole key buffer, so trailing bytes after the key structure are
        // rejected. The signature must be a DER sequence of r and s, not raw concatenated values.
        if (read != _trust.SubjectPublicKeyInfo.Length || !ecdsa.VerifyData(descriptorBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new CryptographicException("Metadata signature is invalid.");
    }

    /// <summary>
    /// ValidateInventory runs last because its game/launcher branch relies on TargetType having
    /// been limited to those two values here.
    /// </summary>
    private void ValidateCommon(ReleaseDescriptor descriptor, DateTimeOffset now, string? expectedTargetType)
    {
        if (descriptor.FormatVersion != ReleaseContract.FormatVersion)
            throw new InvalidDataException("Unsupported release descriptor format.");
        // A null expectedTargetType accepts either target; otherwise the match is exact and
        // case-sensitive.
        if (descriptor.TargetType is not ("game" or "launcher") || (expectedTargetType != null && !StringComparer.Ordinal.Equals(expectedTargetType, descriptor.TargetType)))
            throw new InvalidDataException("Release target type does not match the requested target.");
        RequireIdentifier(descriptor.TargetVersion, "targetVersion");
        RequireSequence(descriptor.Sequence);
        if (!StringComparer.Ordinal.Equals(descriptor.Platform, ReleaseContract.Platform))
            throw new InvalidDataException("Unsupported release platform.");
        ValidateExpiration(descriptor.ExpiresUtc, descriptor.PublishedUtc, now);
        ValidateMinimum(descriptor.MinimumLauncherContractVersion, descriptor.MinimumLauncherVersion);
        ValidateContentBase(descriptor.ContentBaseUrl);
        ValidateInventory(descriptor);
    }

    /// <summary>
    /// Enforces safe paths, strict ordinal order, case-insensitive uniqueness, no file where
    /// another path needs a directory, per-file metadata and a total size cap, then dispatches to
    /// the target rules.
    /// </summary>
    private static void ValidateInventory(ReleaseDescriptor descriptor)
    {
        var inventory = descriptor.Inventory ?? throw new InvalidDataException("Release inventory is required.");
        if (inventory.SchemaVersion != 1 || !IsSha256(inventory.ManifestSha256) || inventory.Platform != ReleaseContract.Platform)
            throw new InvalidDataException("Release inventory identity is invalid.");
        var files = inventory.Files ?? throw new InvalidDataException("Release files are required.");
        if (files.Count is < 1 or > ReleaseContract.MaxFiles)
            throw new InvalidDataException("Release file count is outside the accepted bound.");
        long bytes = 0;
        string? previous = null;
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var roles = descriptor.TargetType == "game" ? GameRoles : LauncherRoles;
        foreach (var file in files)
        {
            if (file == null)
                throw new InvalidDataException("Release file entry is null.");
            ValidatePath(file.Path);
            if (file.Path.Split('/').Any(part => part.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Release path uses the reserved staging suffix.");
            // Strict ordinal order rejects byte-identical duplicates. Case-only duplicates such as
            // a.txt and A.txt sort fine and are caught by the case-insensitive sets.
            if (previous != null && StringComparer.Ordinal.Compare(previous, file.Path) >= 0)
                throw new InvalidDataException("Release files must be strictly sorted by path.");
            previous = file.Path;
            // directories catches a file that arrives after a path used its name as a directory.
            // With A/b then a (ordinal order, since 'A' sorts before 'a'), A is recorded as a
            // directory and a collides with it case-insensitively.
            if (!paths.Add(file.Path) || directories.Contains(file.Path))
                throw new InvalidDataException("Release contains colliding file paths.");
            // Each prefix ending before a slash is a directory: for x/y/z these are x and x/y. If
            // a file already holds either name, which happens when that file sorts first, the
            // paths conflict.
            for (var slash = file.Path.IndexOf('/'); slash >= 0; slash = file.Path.IndexOf('/', slash + 1))
            {
                var prefix = file.Path[..slash];
                if (paths.Contains(prefix)) throw new InvalidDataException("Release contains a file/directory path conflict.");
                directories.Add(prefix);
            }
            // Each file may be up to 16 GiB (17179869184). The running total is capped at 64 GiB
            // and checked after every addition, so it stays far below long overflow.
            if (file.Size is < 0 or > ReleaseContract.MaxFileBytes || !IsSha256(file.Sha256) || !roles.Contains(file.Role))
                throw new InvalidDataException("Release file metadata is invalid.");
            bytes = checked(bytes + file.Size);
            if (bytes > ReleaseContract.MaxReleaseBytes)
                throw new InvalidDataException("Release byte count exceeds the accepted bound.");
        }
        if (descriptor.TargetType == "game")
            ValidateGame(descriptor, inventory, files);
        else
            ValidateLauncher(descriptor, inventory, files);
    }

    /// <summary>
    /// Game descriptors need the game section only, in-range identifiers and versions, and an
    /// inventory that repeats the same release, bot, client build, client version and assets
    /// revision.
    /// </summary>
    private static void ValidateGame(ReleaseDescriptor descriptor, ReleaseInventory inventory, List<ReleaseFile> files)
    {
        if (descriptor.Game == null || descriptor.Launcher != null)
            throw new InvalidDataException("Game metadata has mixed target identities.");
        var game = descriptor.Game;
        RequireIdentifier(game.ReleaseId, "releaseId");
        RequireIdentifier(game.ClientBuildId, "clientBuildId");
        RequireIdentifier(game.BotVersion, "botVersion");
        RequireIdentifier(game.AssetsRevision, "assetsRevision");
        // Only AdmissionVersion may be 0; DataSchemaVersion must be exactly 1.
        if (game.ProtocolVersion is < 1 or > 65535 || game.TibiaVersion is < 1 or > 65535 || game.AdmissionVersion is < 0 or > 65535 || game.BotApiVersion is < 1 or > 65535 || game.DataSchemaVersion != 1)
            throw new InvalidDataException("Game compatibility tuple is invalid.");
        if (!StringComparer.Ordinal.Equals(inventory.ReleaseId, game.ReleaseId) || !StringComparer.Ordinal.Equals(inventory.BotVersion, game.BotVersion)
            || !StringComparer.Ordinal.Equals(inventory.ClientBuildId, game.ClientBuildId) || inventory.ClientVersion != game.TibiaVersion
            || !StringComparer.Ordinal.Equals(inventory.AssetsRevision, game.AssetsRevision))
            throw new InvalidDataException("Game compatibility tuple is mixed with another inventory.");
        // Each count must be exactly one. Only the assets-identity entry at the root path
        // release-assets.json is counted, so assets-identity files at other paths neither satisfy
        // nor break the rule.
        if (files.Count(file => file.Role == "executable") != 1 || files.Count(file => file.Role == "signed-code-package") != 1
            || files.Count(file => file.Role == "assets-identity" && file.Path == "release-assets.json") != 1)
            throw new InvalidDataException("Game release requires one executable, signed code package, and asset identity.");
    }

    private static void ValidateLauncher(ReleaseDescriptor descriptor, ReleaseInventory inventory, List<ReleaseFile> files)
    {
        // Every game-specific inventory field must be null for a launcher release.
        if (descriptor.Launcher == null || descriptor.Game != null || inventory.ReleaseId != null || inventory.BotVersion != null
            || inventory.ClientBuildId != null || inventory.ClientVersion.HasValue || inventory.AssetsRevision != null)
            throw new InvalidDataException("Launcher metadata contains a fake or mixed game identity.");
        if (descriptor.Launcher.DiscoveryFormatVersion != ReleaseContract.DiscoveryFormatVersion)
            throw new InvalidDataException("Unsupported launcher discovery version.");
        ValidatePath(descriptor.Launcher.EntryPoint);
        if (descriptor.Launcher.HelperEntryPoint != null) ValidatePath(descriptor.Launcher.HelperEntryPoint);
        // Both entry points must equal these exact names, so a helper entry point is required in
        // practice.
        if (!StringComparer.Ordinal.Equals(descriptor.Launcher.EntryPoint, ReleaseContract.StableEntryPoint)
            || !StringComparer.Ordinal.Equals(descriptor.Launcher.HelperEntryPoint, ReleaseContract.HelperEntryPoint))
            throw new InvalidDataException("Launcher entry points do not match the stable L3 bootstrap contract.");
        if (files.Count(file => file.Role == "launcher-executable" && file.Path == descriptor.Launcher.EntryPoint) != 1)
            throw new InvalidDataException("Launcher entry point is not bound as the launcher executable.");
        if (descriptor.Launcher.HelperEntryPoint != null && files.Count(file => file.Role == "launcher-helper" && file.Path == descriptor.Launcher.HelperEntryPoint) != 1)
            throw new InvalidDataException("Launcher helper is not bound as a helper file.");
        // The app executable must be listed under the runtime-dependency role, not
        // launcher-executable.
        if (files.Count(file => file.Path == ReleaseContract.ApplicationEntryPoint && file.Role == "runtime-dependency") != 1)
            throw new InvalidDataException("Launcher application entry point is not bound as a runtime dependency.");
    }

    /// <summary>
    /// Expiry is exclusive: an expiry equal to now already fails. publishedUtc may be up to 10
    /// minutes ahead of now but never later than expiry.
    /// </summary>
    private static void ValidateExpiration(string expiresText, string? publishedText, DateTimeOffset now)
    {
        var expires = ParseUtc(expiresText, "expiresUtc");
        if (expires <= now) throw new InvalidDataException("Signed metadata is expired.");
        if (publishedText == null) return;
        var published = ParseUtc(publishedText, "publishedUtc");
        if (published > expires || published > now.AddMinutes(10)) throw new InvalidDataException("Signed metadata publication time is invalid.");
    }

    private static DateTimeOffset ParseUtc(string value, string field)
    {
        // Only the exact form yyyy-MM-ddTHH:mm:ssZ is accepted, with no fractional seconds or
        // offsets, and the result is treated as UTC.
        if (!DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            throw new InvalidDataException($"{field} must be canonical UTC seconds.");
        return parsed;
    }

    private void ValidateMinimum(int contractVersion, string launcherVersion)
    {
        // Only contract version 1 is accepted.
        if (contractVersion is < 1 or > 1) throw new InvalidDataException("Release requires an unsupported launcher contract.");
        // The required version must lie between 1.0.0 and the current version, inclusive. With
        // current 1.2.0, a requirement of 1.2.0 passes and 1.3 fails. Version compares missing
        // parts as lower, so 1.0 counts as below 1.0.0 and is rejected.
        if (!Version.TryParse(launcherVersion, out var required) || !Version.TryParse(ReleaseContract.OldestSupportedLauncherVersion, out var supported) || required < supported || required > _currentLauncherVersion)
            throw new InvalidDataException("Release requires a newer launcher.");
    }

    private static void ValidateHttps(string? value, string field)
    {
        // Length is checked before parsing. A null value fails here, which ValidateContentBase
        // relies on before it constructs its own Uri.
        if (value == null || value.Length > ReleaseContract.MaxUrlCharacters || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException($"{field} must be an absolute HTTPS URL without credentials or fragment.");
    }

    private static void ValidateContentBase(string value)
    {
        ValidateHttps(value, "contentBaseUrl");
        var uri = new Uri(value, UriKind.Absolute);
        // A base whose path does not end in a slash, or that carries a query, is rejected.
        if (!string.IsNullOrEmpty(uri.Query) || !uri.AbsolutePath.EndsWith('/'))
            throw new InvalidDataException("contentBaseUrl must be a query-free HTTPS directory URL ending in slash.");
    }

    /// <summary>
    /// Used for inventory paths and launcher entry points. Paths must be relative, slash-separated,
    /// at most 240 chars and 240 UTF-8 bytes, and free of backslash, colon, wildcard and control
    /// characters. Each component must be non-empty, not . or .., must not end in a space or dot,
    /// and must not be a reserved device name.
    /// </summary>
    internal static void ValidatePath(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 240 || System.Text.Encoding.UTF8.GetByteCount(value) > ReleaseContract.MaxPathUtf8Bytes
            || value[0] == '/' || value.Contains('\\') || value.Contains(':') || value.IndexOfAny(['*', '?', '"', '<', '>', '|']) >= 0 || value.Any(char.IsControl))
            throw new InvalidDataException("Release path is unsafe or too long.");
        if (value.Split('/').Any(part => part is "" or "." or ".." || part.EndsWith(' ') || part.EndsWith('.') || IsReserved(part)))
            throw new InvalidDataException("Release path is unsafe.");
    }

    private static bool IsReserved(string part)
    {
        // Only the text before the first dot is tested, so con.txt and Com1.tar.gz are reserved
        // while con1 and COM0 are not.
        var stem = part.Split('.')[0];
        return Regex.IsMatch(stem, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static void RequireSequence(long sequence)
    {
        if (sequence < 1) throw new InvalidDataException("Publication sequence must be positive.");
    }

    private static void RequireIdentifier(string? value, string field)
    {
        if (value == null || !IdentifierRegex().IsMatch(value))
            throw new InvalidDataException($"{field} is invalid.");
    }

    /// <summary>
    /// Only lowercase hex is accepted; an uppercase digest fails.
    /// </summary>
    internal static bool IsSha256(string value) => value != null && Sha256Regex().IsMatch(value);

    /// <summary>
    /// An identifier starts with an ASCII letter or digit and is 1 to 96 characters long.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,95}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierRegex();

    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Regex();
}
