/*
 * Verification of signed release descriptors and discovery documents through ContractValidator
 * with a synthetic trust key, and the refusals its jobs rest on.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using IxbeRel.Launcher.Core;
using Xunit;

namespace IxbeRel.Launcher.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own publisher key and its own
/// sequence file path in a fresh temporary directory.
/// </summary>
public sealed class ContractValidatorTests
{
    private readonly TestPublisher _publisher = new();
    /// <summary>
    /// The file is not created up front, so File.Exists on it shows whether any verification
    /// recorded a sequence.
    /// </summary>
    private readonly string _sequences = Path.Combine(TestPublisher.TempDirectory(), "sequences.json");

    /// <summary>
    /// Each call builds a new validator over the same sequence file, so a sequence recorded by one
    /// call binds every later call in the same test.
    /// </summary>
    private ContractValidator Validator() => new(_publisher.Trust, new SequenceStore(_sequences));

    [Fact]
    public void VerifyRelease_accepts_signed_game_and_launcher_releases()
    {
        var game = _publisher.Sign(_publisher.Descriptor("game", 1, TestPublisher.GameFiles()));
        var verified = Validator().VerifyRelease(game.Descriptor, game.Signature, DateTimeOffset.UtcNow, "game");
        Assert.Equal("r1", verified.Descriptor.Game!.ReleaseId);
        // DescriptorSha256 is the lowercase hex SHA-256 of the exact signed bytes, so it matches a
        // hash taken straight over the descriptor that was signed.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(game.Descriptor)), verified.DescriptorSha256);

        var launcher = _publisher.Sign(_publisher.Descriptor("launcher", 1, TestPublisher.LauncherFiles("entry")));
        Assert.Equal("IxbeRel.Launcher.Helper.exe", Validator().VerifyRelease(launcher.Descriptor, launcher.Signature, DateTimeOffset.UtcNow, "launcher").Descriptor.Launcher!.HelperEntryPoint);
        // A release of the other target is refused.
        Assert.Throws<InvalidDataException>(() => Validator().VerifyRelease(launcher.Descriptor, launcher.Signature, DateTimeOffset.UtcNow, "game"));
    }

    [Fact]
    public void Expired_release_is_refused_live_but_verifies_as_snapshot_at_publication()
    {
        var document = _publisher.Descriptor("game", 1, TestPublisher.GameFiles());
        // Publication two days back and expiry one day back keep publication before expiry, but
        // put the current time past the window.
        document["publishedUtc"] = TestPublisher.Utc(DateTimeOffset.UtcNow.AddDays(-2));
        document["expiresUtc"] = TestPublisher.Utc(DateTimeOffset.UtcNow.AddDays(-1));
        var signed = _publisher.Sign(document);
        // The live check is given the current time, so it refuses the release with a message
        // naming expiry.
        Assert.Contains("expired", Assert.Throws<InvalidDataException>(() => Validator().VerifyRelease(signed.Descriptor, signed.Signature, DateTimeOffset.UtcNow)).Message);
        // The snapshot check takes no time argument and still returns the sequence-1 descriptor.
        Assert.Equal(1, Validator().VerifyReleaseSnapshot(signed.Descriptor, signed.Signature, "game").Descriptor.Sequence);
        // The snapshot records nothing, so the sequence store stays empty.
        Assert.False(File.Exists(_sequences));
    }

    [Fact]
    public void VerifyDiscovery_accepts_a_signed_discovery_document()
    {
        var release = _publisher.Sign(_publisher.Descriptor("launcher", 3, TestPublisher.LauncherFiles("entry")));
        // The discovery document is built at sequence 3 from the signed launcher release, so it
        // points at that release's descriptor.
        var discovery = _publisher.Sign(_publisher.Discovery(3, release));
        var verified = Validator().VerifyDiscovery(discovery.Descriptor, discovery.Signature, DateTimeOffset.UtcNow);
        Assert.Equal("https://updates.test/launcher-release.json", verified.Discovery.LauncherDescriptorUrl);
    }

    [Fact]
    public void Bad_signature_and_foreign_key_id_are_refused()
    {
        var signed = _publisher.Sign(_publisher.Descriptor("game", 1, TestPublisher.GameFiles()));
        // A second publisher holds its own key, so its signature over the same bytes does not
        // verify against this publisher's trust.
        var otherSignature = new TestPublisher().Sign(signed.Descriptor).Signature;
        Assert.Throws<CryptographicException>(() => Validator().VerifyRelease(signed.Descriptor, otherSignature, DateTimeOffset.UtcNow));

        var document = _publisher.Descriptor("game", 1, TestPublisher.GameFiles());
        // The key id is changed before signing, so this publisher's valid signature comes with a
        // document that names a key the trust does not hold.
        document["keyId"] = "another-key";
        var foreign = _publisher.Sign(document);
        Assert.Throws<CryptographicException>(() => Validator().VerifyRelease(foreign.Descriptor, foreign.Signature, DateTimeOffset.UtcNow));
        // Neither refusal records a sequence, so the store file is never written.
        Assert.False(File.Exists(_sequences));
    }

    [Fact]
    public void Sequence_store_refuses_rollback_and_reuse_with_other_bytes()
    {
        var first = _publisher.Sign(_publisher.Descriptor("game", 5, TestPublisher.GameFiles()));
        // Sequence 5 is now recorded for exactly these bytes.
        Validator().VerifyRelease(first.Descriptor, first.Signature, DateTimeOffset.UtcNow);
        // The same bytes again are accepted.
        Validator().VerifyRelease(first.Descriptor, first.Signature, DateTimeOffset.UtcNow);
        // Sequence 5 with different package text gives different descriptor bytes, so the store
        // refuses it as a reused sequence.
        var reused = _publisher.Sign(_publisher.Descriptor("game", 5, TestPublisher.GameFiles("changed")));
        Assert.Contains("reused", Assert.Throws<InvalidDataException>(() => Validator().VerifyRelease(reused.Descriptor, reused.Signature, DateTimeOffset.UtcNow)).Message);
        // Sequence 4 is below the recorded 5, so it is refused as lower.
        var older = _publisher.Sign(_publisher.Descriptor("game", 4, TestPublisher.GameFiles()));
        Assert.Contains("lower", Assert.Throws<InvalidDataException>(() => Validator().VerifyRelease(older.Descriptor, older.Signature, DateTimeOffset.UtcNow)).Message);
    }

    [Theory]
    [InlineData("unsorted", "sorted")]
    [InlineData("colliding", "colliding")]
    [InlineData("unsafe", "unsafe")]
    public void Inventory_rules_refuse_bad_paths(string fault, string message)
    {
        var files = TestPublisher.GameFiles();
        switch (fault)
        {
            // Swapping the first two entries breaks the sorted order of inventory paths.
            case "unsorted": (files[0], files[1]) = (files[1], files[0]); break;
            // This path differs from the inventory's game.exe only by letter case.
            case "colliding": files.Insert(0, ("GAME.EXE", "media", "x"u8.ToArray())); break;
            // The parent-directory segment would lead outside the release root.
            case "unsafe": files.Insert(0, ("../escape.bin", "media", "x"u8.ToArray())); break;
        }
        var signed = _publisher.Sign(_publisher.Descriptor("game", 1, files));
        // Each faulty inventory is still properly signed, so the refusal comes from the inventory
        // rules, and its message names the fault.
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => Validator().VerifyRelease(signed.Descriptor, signed.Signature, DateTimeOffset.UtcNow)).Message);
    }

    [Fact]
    public void Duplicate_json_property_is_refused()
    {
        // Serializing the descriptor gives object text that already holds a sequence member.
        var text = _publisher.Descriptor("game", 1, TestPublisher.GameFiles()).ToJsonString();
        // text[1..] drops the opening brace, so the new prefix repeats the sequence member, and
        // the raw bytes are signed so that only the duplicate check can refuse them.
        var signed = _publisher.Sign(System.Text.Encoding.UTF8.GetBytes("{\"sequence\":1," + text[1..]));
        Assert.Contains("Duplicate", Assert.Throws<InvalidDataException>(() => Validator().VerifyRelease(signed.Descriptor, signed.Signature, DateTimeOffset.UtcNow)).Message);
    }
}
