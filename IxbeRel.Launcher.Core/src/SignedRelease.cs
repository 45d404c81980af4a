/*
 * Bundles a verified release with the exact descriptor and signature bytes.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace IxbeRel.Launcher.Core;

public sealed record SignedRelease(VerifiedRelease Verified, byte[] DescriptorBytes, byte[] SignatureBytes);
