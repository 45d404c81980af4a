/*
 * Read-only view of what Play would launch: the installation's recorded active generation,
 * verified against its own receipt the way launch verifies it. The caller holds the operation
 * lock; nothing is rewritten or downloaded.
 */
namespace IxbeRel.Launcher.Core;

public sealed class LaunchCoordinator(string installationRoot, TrustPolicy trust, string? currentLauncherVersion)
{
    /// <summary>
    /// Returns null when the activation state is missing or invalid, names no active generation,
    /// or that generation fails verification.
    /// </summary>
    public async Task<InstalledRelease?> VerifyActiveAsync(CancellationToken cancellationToken = default)
    {
        var installer = new ReleaseInstaller(installationRoot, trust, new UnavailablePayloadSource(), currentLauncherVersion: currentLauncherVersion);
        var active = installer.ReadStateLenient()?.ActiveGeneration;
        return active is null ? null : await installer.VerifyGenerationForLaunchAsync(active, cancellationToken);
    }

    private sealed class UnavailablePayloadSource : IReleasePayloadSource
    {
        public Task<Stream> OpenReadAsync(Uri uri, CancellationToken cancellationToken)
            => throw new InvalidOperationException("Launch verification never downloads payloads.");
    }
}
