/*
 * Pairs a key identifier and a DER-encoded SubjectPublicKeyInfo with a state prefix. ForOwner
 * decodes an embedded Base64 key under the prefix owner. ForSyntheticTests checks a key supplied
 * by the caller and tags it with the prefix test.
 */
using System.Security.Cryptography;

namespace IxbeRel.Launcher.Core;

public sealed record TrustPolicy(string KeyId, byte[] SubjectPublicKeyInfo, string StatePrefix)
{
    private const string OwnerPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7VkOcR6KOelJifWKLGqP1czG6mnncdcvO5rhfCyyXJBUt5w2wKpNGZKzSb4CF9RJ9fbvTvX5WQqmDH30yJPOvA==";

    public static TrustPolicy ForOwner() =>
        new(
            "landato-launcher-publication-20260921-01",
            Convert.FromBase64String(OwnerPublicKey),
            "owner");

    public static TrustPolicy ForSyntheticTests(string keyId, byte[] subjectPublicKeyInfo)
    {
        // The 64 to 256 byte bounds reject empty or oversized input before it is parsed.
        if (string.IsNullOrWhiteSpace(keyId) ||
            subjectPublicKeyInfo is null ||
            subjectPublicKeyInfo.Length is < 64 or > 256)
        {
            throw new CryptographicException("Synthetic test trust is invalid.");
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var bytesRead);
        // A bytesRead mismatch means trailing data follows the key, and the key must be 256 bits.
        if (bytesRead != subjectPublicKeyInfo.Length || key.KeySize != 256)
        {
            throw new CryptographicException("Synthetic test trust requires ECDSA P-256.");
        }

        // ToArray copies the bytes, so later edits by the caller cannot change the policy.
        return new TrustPolicy(keyId, subjectPublicKeyInfo.ToArray(), "test");
    }
}
