/*
 * Test-side publisher: a P-256 key generated per test, the synthetic trust policy for it, signed
 * game, launcher and discovery documents built as JSON that a test may change before signing, and
 * an in-memory payload source that serves what was published.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxbeRel.Launcher.Core;

namespace IxbeRel.Launcher.Tests;

internal sealed class TestPublisher : IReleasePayloadSource
{
    public const string KeyId = "test-key";
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Taken once, so the same release is published with the same times on every call.</summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;

    public TrustPolicy Trust => TrustPolicy.ForSyntheticTests(KeyId, _key.ExportSubjectPublicKeyInfo());

    /// <summary>Bytes served by absolute URL; a missing URL answers like a 404.</summary>
    public Dictionary<string, byte[]> Served { get; } = [];

    public Task<Stream> OpenReadAsync(Uri uri, CancellationToken cancellationToken) =>
        Served.TryGetValue(uri.AbsoluteUri, out var bytes)
            ? Task.FromResult<Stream>(new MemoryStream(bytes))
            : throw new HttpRequestException("Not found: " + uri);

    public static List<(string Path, string Role, byte[] Bytes)> GameFiles(string packageText = "package") =>
        [("game.exe", "executable", "exe"u8.ToArray()), ("game.pkg", "signed-code-package", System.Text.Encoding.UTF8.GetBytes(packageText)), ("release-assets.json", "assets-identity", "{}"u8.ToArray())];

    public static List<(string Path, string Role, byte[] Bytes)> LauncherFiles(string entryText) =>
        [("IxbeRel.Launcher.App.exe", "runtime-dependency", "app"u8.ToArray()), ("IxbeRel.Launcher.Helper.exe", "launcher-helper", "helper"u8.ToArray()), ("IxbeRel.Launcher.exe", "launcher-executable", System.Text.Encoding.UTF8.GetBytes(entryText))];

    /// <summary>
    /// A valid descriptor for the target, published an hour ago and expiring in a day, whose files
    /// are served under its content base.
    /// </summary>
    public JsonObject Descriptor(string targetType, long sequence, List<(string Path, string Role, byte[] Bytes)> files)
    {
        var contentBase = $"https://updates.test/{targetType}/{sequence}/";
        foreach (var file in files) Served[contentBase + file.Path] = file.Bytes;
        var game = targetType == "game";
        return new JsonObject
        {
            ["formatVersion"] = 1, ["keyId"] = KeyId, ["signatureAlgorithm"] = "ecdsa-p256-sha256", ["targetType"] = targetType,
            ["targetVersion"] = "1.0." + sequence, ["sequence"] = sequence, ["platform"] = "windows-x64",
            ["publishedUtc"] = Utc(_now.AddHours(-1)), ["expiresUtc"] = Utc(_now.AddDays(1)),
            ["minimumLauncherContractVersion"] = 1, ["minimumLauncherVersion"] = "1.0.0", ["contentBaseUrl"] = contentBase,
            ["game"] = game ? new JsonObject { ["releaseId"] = "r1", ["clientBuildId"] = "b1", ["botVersion"] = "1", ["assetsRevision"] = "a1", ["protocolVersion"] = 1, ["tibiaVersion"] = 1, ["admissionVersion"] = 0, ["botApiVersion"] = 1, ["dataSchemaVersion"] = 1 } : null,
            ["launcher"] = game ? null : new JsonObject { ["discoveryFormatVersion"] = 1, ["entryPoint"] = "IxbeRel.Launcher.exe", ["helperEntryPoint"] = "IxbeRel.Launcher.Helper.exe" },
            ["inventory"] = new JsonObject
            {
                ["schemaVersion"] = 1, ["manifestSha256"] = new string('0', 64), ["platform"] = "windows-x64",
                ["releaseId"] = game ? "r1" : null, ["botVersion"] = game ? "1" : null, ["clientBuildId"] = game ? "b1" : null,
                ["clientVersion"] = game ? 1 : null, ["assetsRevision"] = game ? "a1" : null,
                ["files"] = new JsonArray([.. files.Select(file => (JsonNode)new JsonObject
                {
                    ["path"] = file.Path, ["size"] = file.Bytes.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(file.Bytes)), ["role"] = file.Role
                })])
            }
        };
    }

    /// <summary>A launcher discovery document naming the served descriptor and signature.</summary>
    public JsonObject Discovery(long sequence, (byte[] Descriptor, byte[] Signature) release)
    {
        Served["https://updates.test/launcher-release.json"] = release.Descriptor;
        Served["https://updates.test/launcher-release.sig"] = release.Signature;
        return new JsonObject
        {
            ["discoveryFormatVersion"] = 1, ["keyId"] = KeyId, ["signatureAlgorithm"] = "ecdsa-p256-sha256", ["targetType"] = "launcher",
            ["sequence"] = sequence, ["expiresUtc"] = Utc(_now.AddDays(1)), ["minimumLauncherContractVersion"] = 1,
            ["minimumLauncherVersion"] = "1.0.0", ["launcherDescriptorUrl"] = "https://updates.test/launcher-release.json",
            ["launcherDescriptorSignatureUrl"] = "https://updates.test/launcher-release.sig"
        };
    }

    public (byte[] Descriptor, byte[] Signature) Sign(JsonObject document) => Sign(JsonSerializer.SerializeToUtf8Bytes(document));

    public (byte[] Descriptor, byte[] Signature) Sign(byte[] bytes) =>
        (bytes, _key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    /// <summary>The signed pair verified as a snapshot, ready for an installer.</summary>
    public SignedRelease Release((byte[] Descriptor, byte[] Signature) signed) =>
        new(new ContractValidator(Trust, new SequenceStore(Path.Combine(Path.GetTempPath(), "unused-" + Guid.NewGuid().ToString("N")))).VerifyReleaseSnapshot(signed.Descriptor, signed.Signature), signed.Descriptor, signed.Signature);

    public static string Utc(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    public static string TempDirectory() => Directory.CreateTempSubdirectory("ixberel-").FullName;
}
