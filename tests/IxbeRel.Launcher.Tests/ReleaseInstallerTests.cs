/*
 * Game installs, repairs, recovery, the Play check and the installation locks, through
 * ReleaseInstaller with synthetic trust and the publisher's in-memory payload source.
 */
using IxbeRel.Launcher.Core;
using Xunit;

namespace IxbeRel.Launcher.Tests;

/// <summary>
/// The test class is itself the activation observer and progress sink, recording every checkpoint
/// and progress step from installers made by Installer.
/// </summary>
public sealed class ReleaseInstallerTests : IActivationObserver, IProgress<InstallProgress>
{
    private readonly TestPublisher _publisher = new();
    private readonly string _root = TestPublisher.TempDirectory();
    private readonly List<ActivationCheckpoint> _checkpoints = [];
    private readonly List<InstallProgress> _progress = [];
    /// <summary>
    /// When set, the observer throws at this checkpoint, stopping an install partway through
    /// activation.
    /// </summary>
    private ActivationCheckpoint? _stopAt;

    void IActivationObserver.Reached(ActivationCheckpoint checkpoint)
    {
        _checkpoints.Add(checkpoint);
        // The exception leaves the install at that checkpoint, with the steps up to it kept on
        // disk.
        if (checkpoint == _stopAt) throw new OperationCanceledException("Stopped at " + checkpoint);
    }

    void IProgress<InstallProgress>.Report(InstallProgress value)
    {
        // The lock keeps the list whole if reports arrive at the same time.
        lock (_progress) _progress.Add(value);
    }

    /// <summary>
    /// The publisher doubles as the payload source, serving file bodies without any network.
    /// </summary>
    private ReleaseInstaller Installer(int retries = 3) => new(_root, _publisher.Trust, _publisher, retries: retries, activationObserver: this);

    /// <summary>
    /// Each call signs a fresh game descriptor at the given sequence with the given package text.
    /// </summary>
    private Task<InstallResult> InstallAsync(long sequence, string packageText) =>
        Installer().InstallOrRepairAsync(_publisher.Release(_publisher.Sign(_publisher.Descriptor("game", sequence, TestPublisher.GameFiles(packageText)))), this);

    [Fact]
    public async Task Install_then_repair_reuses_installed_files_and_a_failing_download_gives_up_after_its_retries()
    {
        var first = await InstallAsync(1, "package");
        Assert.Equal(new[] { ActivationCheckpoint.StagingComplete, ActivationCheckpoint.ActivatingStatePersisted, ActivationCheckpoint.CandidateReceiptPersisted, ActivationCheckpoint.GenerationPromoted, ActivationCheckpoint.StableStatePersisted }, _checkpoints);
        // The 7 bytes are the package text "package"; the other two files account for 3 and 2
        // bytes, and nothing can be reused on a first install.
        Assert.Equal((3L + 7 + 2, 0L), (first.PayloadBytes, first.ReusedBytes));
        Assert.Equal("package", File.ReadAllText(Path.Combine(first.Active.RootPath, "game.pkg")));
        // Some progress step reports all three files and all bytes as done.
        Assert.Contains(_progress, step => step.CompletedFiles == 3 && step.CompletedBytes == step.TotalBytes);

        // The same release again changes nothing.
        Assert.False((await InstallAsync(1, "package")).Changed);

        var second = await InstallAsync(2, "package two");
        // Only the changed 11-byte package text is downloaded, and the two unchanged files of 3
        // and 2 bytes are reused.
        Assert.Equal((11L, 3L + 2), (second.PayloadBytes, second.ReusedBytes));
        var recovery = await Installer().RecoverAsync();
        // Recovery over a stable state reports the second install as active and the first as
        // previous.
        Assert.Equal((second.Active.GenerationId, first.Active.GenerationId), (recovery.Active!.GenerationId, recovery.Previous!.GenerationId));

        var broken = _publisher.Descriptor("game", 3, TestPublisher.GameFiles("package three"));
        // Removing the package URL makes that file's download fail on every attempt.
        _publisher.Served.Remove("https://updates.test/game/3/game.pkg");
        // This installer allows two retries and has no observer, so the failure is not recorded in
        // the checkpoint list.
        var failure = await Assert.ThrowsAsync<IOException>(() => new ReleaseInstaller(_root, _publisher.Trust, _publisher, retries: 2).InstallOrRepairAsync(_publisher.Release(_publisher.Sign(broken))));
        Assert.Contains("failed after 2 attempts", failure.Message);
        // The failed install leaves the active generation unchanged.
        Assert.Equal(second.Active.GenerationId, (await Installer().RecoverAsync()).Active!.GenerationId);
    }

    [Fact]
    public async Task Recovery_rebuilds_lost_state_from_the_highest_verified_sequence()
    {
        var first = await InstallAsync(1, "package");
        var second = await InstallAsync(2, "package two");
        // Deleting activation.json forces recovery to rebuild the state from the installed
        // generations.
        File.Delete(Path.Combine(_root, "state", "activation.json"));
        var recovery = await Installer().RecoverAsync();
        Assert.True(recovery.StateRebuilt);
        Assert.Equal((second.Active.GenerationId, first.Active.GenerationId), (recovery.Active!.GenerationId, recovery.Previous!.GenerationId));

        // A tampered file makes the generation untrusted, so recovery falls back to the other one.
        File.WriteAllText(Path.Combine(second.Active.RootPath, "game.exe"), "bad");
        Assert.Equal(first.Active.GenerationId, (await Installer().RecoverAsync()).Active!.GenerationId);
    }

    [Fact]
    public async Task Recovery_after_a_stop_between_promotion_and_stable_state_keeps_the_prior_active_as_previous()
    {
        await InstallAsync(1, "package");
        var second = await InstallAsync(2, "package two");
        // Stopping right after promotion leaves the stable state unwritten for sequence 3.
        _stopAt = ActivationCheckpoint.GenerationPromoted;
        await Assert.ThrowsAsync<OperationCanceledException>(() => InstallAsync(3, "package three"));
        var recovery = await Installer().RecoverAsync();
        // Recovery finishes the stopped activation, so sequence 3 becomes active and sequence 2 is
        // kept as previous with its directory intact.
        Assert.Equal(second.Active.GenerationId, recovery.Previous!.GenerationId);
        Assert.True(Directory.Exists(second.Active.RootPath));
        Assert.Equal("package three", File.ReadAllText(Path.Combine(recovery.Active!.RootPath, "game.pkg")));
    }

    [Fact]
    public async Task Play_check_with_a_client_open_verifies_the_active_generation_and_warns()
    {
        var installed = await InstallAsync(1, "package");
        var (slot, lifetime) = InstallationLock.ReserveClientSlot(_root);
        using (lifetime)
        {
            // The first reserved client slot is 0.
            Assert.Equal(0, slot);
            var (second, secondLifetime) = InstallationLock.ReserveClientSlot(_root);
            // A second reservation gets slot 1, and disposing its lifetime frees that slot at
            // once.
            secondLifetime.Dispose();
            Assert.Equal(1, second);
            // While any client slot is held, the mutation lock is refused.
            Assert.Throws<ClientsRunningException>(() => InstallationLock.AcquireForMutation(_root));

            var play = await Installer().CheckForPlayAsync();
            Assert.Equal(installed.Active.GenerationId, play.Active!.GenerationId);
            // Only one generation is installed, so there is no previous one.
            Assert.Null(play.Previous);
            Assert.Contains("Clients are open", Assert.Single(play.Warnings));
        }
        // Once the lifetime is disposed, no client slot is held and the warning is gone.
        Assert.Empty((await Installer().CheckForPlayAsync()).Warnings);
    }

    [Fact]
    public void Launcher_instance_lease_refuses_a_second_instance()
    {
        // The lease is held until the test ends, so a second Acquire on the same root fails with
        // an IOException.
        using var lease = LauncherInstanceLease.Acquire(_root);
        Assert.Contains("Another launcher instance", Assert.Throws<IOException>(() => LauncherInstanceLease.Acquire(_root)).Message);
    }
}
