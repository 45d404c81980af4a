/*
 * Launcher generations and the self-update hand-off through SelfUpdateCoordinator and
 * SelfUpdateHelper: a check that stages a signed candidate, the helper applying it when the
 * restarted entry confirms startup, and rolling back, then blocking, when no confirmation comes.
 */
using System.Diagnostics;
using IxbeRel.Launcher.Core;
using Xunit;

namespace IxbeRel.Launcher.Tests;

/// <summary>
/// The class is also the process starter given to SelfUpdateHelper, so each restart the helper asks
/// for is recorded in _started instead of being launched. Field initializers give every test fresh
/// temporary roots and a new publisher key.
/// </summary>
public sealed class SelfUpdateTests : ISelfUpdateProcessStarter
{
    private readonly TestPublisher _publisher = new();
    private readonly string _launcherRoot = TestPublisher.TempDirectory();
    private readonly string _gameRoot = TestPublisher.TempDirectory();
    private readonly List<ProcessStartInfo> _started = [];
    /// <summary>
    /// When true, the simulated restart writes the startup confirmation at once. When false,
    /// nothing confirms and the helper's wait runs out.
    /// </summary>
    private bool _confirmOnStart;
    /// <summary>
    /// StageUpdateAsync fills this signed discovery pair, so CheckAsync has nothing to present
    /// until staging has run.
    /// </summary>
    private (byte[] Descriptor, byte[] Signature) _discovery;

    /// <summary>Stands in for the restarted stable entry: it confirms startup when asked to.</summary>
    void ISelfUpdateProcessStarter.Start(ProcessStartInfo startInfo)
    {
        _started.Add(startInfo);
        const string prefix = "--self-update-transaction=";
        // The transaction id is read from the last argument with the prefix cut off, so the helper
        // must append that argument after the restart arguments, as the first test asserts;
        // "--self-update-transaction=abc" gives "abc".
        if (_confirmOnStart) SelfUpdateStore.ConfirmStartup(_launcherRoot, startInfo.ArgumentList.Last()[prefix.Length..]);
    }

    /// <summary>
    /// The stable entry's text, "entry one" or "entry two", shows which generation the helper left
    /// in place.
    /// </summary>
    private string EntryText => File.ReadAllText(Path.Combine(_launcherRoot, ReleaseContract.StableEntryPoint));

    /// <summary>
    /// Each call builds a new coordinator with current version "1.0.0" and a sequence file under
    /// the launcher root, so anything carried from one check to the next lives on disk.
    /// </summary>
    private Task<SelfUpdateCheckResult> CheckAsync() =>
        new SelfUpdateCoordinator(_launcherRoot, _gameRoot, _publisher.Trust, "1.0.0", Path.Combine(_launcherRoot, "sequences.json"), _publisher)
            .CheckAsync(_discovery.Descriptor, _discovery.Signature, ["--smoke-close-ms=100"]);

    /// <summary>
    /// Installs generation one as the active launcher, publishes generation two through discovery
    /// and runs the check, which stages it and names the old generation's helper.
    /// </summary>
    private async Task<(InstalledRelease Active, SelfUpdateCheckResult Check)> StageUpdateAsync()
    {
        var installer = new ReleaseInstaller(_launcherRoot, _publisher.Trust, _publisher, targetType: "launcher");
        var prepared = await installer.PrepareAsync(_publisher.Release(_publisher.Sign(_publisher.Descriptor("launcher", 1, TestPublisher.LauncherFiles("entry one")))));
        await installer.SelectPreparedAsync(prepared.Candidate.GenerationId, null);
        var active = (await installer.VerifyGenerationAsync(prepared.Candidate.GenerationId))!;
        // The stable entry is a copy of the active generation's entry point at the fixed path, and
        // the public entry records that generation; the helper later swaps this copy.
        File.Copy(active.EntryPointPath, Path.Combine(_launcherRoot, ReleaseContract.StableEntryPoint));
        SelfUpdateStore.WritePublicEntry(_launcherRoot, active.GenerationId);

        var release = _publisher.Sign(_publisher.Descriptor("launcher", 2, TestPublisher.LauncherFiles("entry two")));
        // Discovery sequence 2 also serves generation two's descriptor and signature at the URLs
        // the coordinator reads.
        _discovery = _publisher.Sign(_publisher.Discovery(2, release));
        var check = await CheckAsync();
        Assert.Equal(SelfUpdateDisposition.RestartRequired, check.Disposition);
        Assert.Equal(active.HelperEntryPointPath, check.HelperPath);
        // The owner is this test process, which does not exit; zero skips the wait for it.
        var journal = SelfUpdateStore.ReadJournal(_launcherRoot)!;
        // The check stores its restart arguments in the journal, and the helper passes them back
        // when it restarts the entry.
        Assert.Equal(["--smoke-close-ms=100"], journal.RestartArguments);
        journal.OwnerProcessId = 0;
        SelfUpdateStore.WriteJournal(_launcherRoot, journal);
        return (active, check);
    }

    [Fact]
    public async Task Helper_applies_the_update_when_the_restarted_entry_confirms()
    {
        var (_, check) = await StageUpdateAsync();
        _confirmOnStart = true;
        // This returns true without waiting, because Start writes the confirmation before the
        // helper begins waiting for it.
        Assert.True(await new SelfUpdateHelper(_launcherRoot, _publisher.Trust, this).ApplyAsync(check.TransactionId!));

        Assert.Equal("entry two", EntryText);
        var restart = Assert.Single(_started);
        Assert.Equal(Path.Combine(_launcherRoot, ReleaseContract.StableEntryPoint), restart.FileName);
        Assert.Equal(["--smoke-close-ms=100", "--self-update-transaction=" + check.TransactionId], restart.ArgumentList);
        // A confirmed apply removes the journal, and generation two is now current, so the next
        // check finds no update.
        Assert.Null(SelfUpdateStore.ReadJournal(_launcherRoot));
        Assert.Equal(SelfUpdateDisposition.NoUpdate, (await CheckAsync()).Disposition);
    }

    [Fact]
    public async Task Helper_rolls_back_without_confirmation_and_blocks_after_the_second_attempt()
    {
        var (active, check) = await StageUpdateAsync();
        var helper = new SelfUpdateHelper(_launcherRoot, _publisher.Trust, this);
        // With no confirmation within 100 ms, the apply fails, and the journal goes back to
        // AwaitingRestart with one attempt counted.
        Assert.False(await helper.ApplyAsync(check.TransactionId!, TimeSpan.FromMilliseconds(100)));
        var journal = SelfUpdateStore.ReadJournal(_launcherRoot)!;
        Assert.Equal((SelfUpdatePhase.AwaitingRestart, 1), (journal.Phase, journal.Attempts));
        Assert.Equal("entry one", EntryText);
        Assert.Equal(active.GenerationId, SelfUpdateStore.ReadPublicEntry(_launcherRoot).ActiveGeneration);
        // The candidate, then the restored entry, were started.
        Assert.Equal(2, _started.Count);

        Assert.Equal(SelfUpdateDisposition.RestartRequired, (await CheckAsync()).Disposition);
        // The second unconfirmed attempt marks the journal Failed, and from then on the check
        // reports Blocked instead of offering the update again.
        Assert.False(await helper.ApplyAsync(check.TransactionId!, TimeSpan.FromMilliseconds(100)));
        Assert.Equal(SelfUpdatePhase.Failed, SelfUpdateStore.ReadJournal(_launcherRoot)!.Phase);
        Assert.Equal(SelfUpdateDisposition.Blocked, (await CheckAsync()).Disposition);
    }

    [Fact]
    public async Task Confirmation_holds_only_for_a_matching_journal()
    {
        var (_, check) = await StageUpdateAsync();
        var journal = SelfUpdateStore.ReadJournal(_launcherRoot)!;
        // Startup is confirmed only while the helper awaits it.
        Assert.Throws<InvalidDataException>(() => SelfUpdateStore.ConfirmStartup(_launcherRoot, check.TransactionId!));
        // Rewriting the phase stands in for the helper's waiting state, the only phase in which
        // ConfirmStartup is accepted.
        journal.Phase = SelfUpdatePhase.AwaitingConfirmation;
        SelfUpdateStore.WriteJournal(_launcherRoot, journal);
        Assert.False(SelfUpdateStore.IsConfirmed(_launcherRoot, journal));
        SelfUpdateStore.ConfirmStartup(_launcherRoot, check.TransactionId!);
        Assert.True(SelfUpdateStore.IsConfirmed(_launcherRoot, journal));
        // Only the in-memory token changes here, and IsConfirmed turns false, so a confirmation
        // counts only for the token the journal carries.
        journal.ConfirmationToken = new string('a', 48);
        Assert.False(SelfUpdateStore.IsConfirmed(_launcherRoot, journal));
    }
}
