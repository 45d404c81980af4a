/*
 * Installs a signed release as a new generation directory under the installation root, records
 * which generation is active in a JSON state file, and keeps one receipt per generation or staging
 * tree holding the raw signed descriptor and signature. An install verifies the signed bytes,
 * takes the installation lock, runs recovery, and fills a staging tree named after the descriptor
 * hash by reusing, copying or downloading each file. The whole staged tree is then verified, moved
 * into applications, and verified again; a game install also writes Activating and then Stable
 * state around that move. Recovery re-verifies every generation against its own receipt to choose
 * active and previous. Cleanup removes other generations, old staging trees and orphan receipts
 * only when their contents still match a verified inventory. Every caller of the *Locked methods
 * holds the installation lock.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace IxbeRel.Launcher.Core;

public sealed class ReleaseInstaller
{
    /// <summary>
    /// One bound serves both building and reading receipts, so any receipt this class writes can be
    /// read back.
    /// </summary>
    private const int ReceiptMaxBytes = 8 * 1024 * 1024;
    private readonly string _root;
    /// <summary>
    /// Each subdirectory is one generation; its directory name is also the file name of its
    /// receipt.
    /// </summary>
    private readonly string _generations;
    /// <summary>
    /// Staging trees are named "stage-" plus the descriptor hash, so a second install of the same
    /// release resumes the same tree.
    /// </summary>
    private readonly string _staging;
    private readonly string _receipts;
    private readonly string _activationPath;
    private readonly TrustPolicy _trust;
    private readonly IReleasePayloadSource _payloads;
    private readonly IDiskSpaceProbe _disk;
    /// <summary>
    /// Upper bound on per-file tasks that run at once during staging.
    /// </summary>
    private readonly int _concurrency;
    private readonly int _retries;
    /// <summary>
    /// Limits one download attempt, not the whole download; each retry gets a fresh timeout.
    /// </summary>
    private readonly TimeSpan _attemptTimeout;
    private readonly IActivationObserver? _observer;
    /// <summary>
    /// "game" installs take the mutation lock and activate; "launcher" installs take the operation
    /// lock and only prepare a generation.
    /// </summary>
    private readonly string _targetType;
    private readonly string _currentLauncherVersion;

    /// <summary>
    /// Rejects out-of-range settings up front: concurrency 1 to 8, retries 1 to 5 (the total number
    /// of attempts per file, not extra ones), and a per-attempt timeout from 10 ms to 5 minutes
    /// with 45 seconds as the default.
    /// </summary>
    public ReleaseInstaller(
        string installationRoot,
        TrustPolicy trust,
        IReleasePayloadSource payloads,
        IDiskSpaceProbe? diskSpace = null,
        int concurrency = 4,
        int retries = 3,
        IActivationObserver? activationObserver = null,
        TimeSpan? attemptTimeout = null,
        string targetType = "game",
        string? currentLauncherVersion = null)
    {
        if (targetType is not ("game" or "launcher")) throw new ArgumentOutOfRangeException(nameof(targetType));
        if (concurrency is < 1 or > InstallationLimits.MaxConcurrency) throw new ArgumentOutOfRangeException(nameof(concurrency));
        if (retries is < 1 or > InstallationLimits.MaxRetries) throw new ArgumentOutOfRangeException(nameof(retries));
        var timeout = attemptTimeout ?? TimeSpan.FromSeconds(45);
        if (timeout < TimeSpan.FromMilliseconds(10) || timeout > TimeSpan.FromMinutes(5))
            throw new ArgumentOutOfRangeException(nameof(attemptTimeout));
        // Every other path is built from this absolute root, so the layout does not depend on the
        // current directory.
        _root = Path.GetFullPath(installationRoot);
        _generations = Path.Combine(_root, "applications");
        _staging = Path.Combine(_root, "staging");
        _receipts = Path.Combine(_root, "state", "receipts");
        _activationPath = Path.Combine(_root, "state", "activation.json");
        _trust = trust;
        _payloads = payloads;
        _disk = diskSpace ?? new DriveDiskSpaceProbe();
        _concurrency = concurrency;
        _retries = retries;
        _observer = activationObserver;
        _attemptTimeout = timeout;
        _targetType = targetType;
        _currentLauncherVersion = currentLauncherVersion ?? ReleaseContract.CurrentLauncherVersion;
    }

    /// <summary>
    /// Public entry for recovery alone; it takes the mutation lock that RecoverLockedAsync expects
    /// its caller to hold.
    /// </summary>
    public async Task<RecoveryResult> RecoverAsync(CancellationToken cancellationToken = default)
    {
        using var installationLock = InstallationLock.AcquireForMutation(_root);
        return await RecoverLockedAsync(cancellationToken);
    }

    /// <summary>
    /// If recovery throws ClientsRunningException, this falls back to verifying the active
    /// generation under the operation lock and reports a warning; on that path no state is
    /// rewritten, previous is null and stateRebuilt is false.
    /// </summary>
    public async Task<RecoveryResult> CheckForPlayAsync(CancellationToken cancellationToken = default)
    {
        if (_targetType != "game") throw new InvalidOperationException("Play checks require a game installation.");
        try
        {
            return await RecoverAsync(cancellationToken);
        }
        catch (ClientsRunningException)
        {
        }
        using var guard = InstallationLock.AcquireOperation(_root);
        var active = await new LaunchCoordinator(
                _root,
                _trust,
                _currentLauncherVersion)
            .VerifyActiveAsync(cancellationToken);
        return new(active, null, false, ["Clients are open. Update and repair require closing all clients."]);
    }

    /// <summary>
    /// Game-only entry point that stages the release and then makes it active.
    /// </summary>
    public async Task<InstallResult> InstallOrRepairAsync(SignedRelease signedRelease, IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (_targetType != "game") throw new InvalidOperationException("Launcher releases must be prepared before helper activation.");
        return await InstallCoreAsync(signedRelease, true, progress, cancellationToken);
    }

    /// <summary>
    /// Launcher-only entry point that builds a verified generation but writes no activation state;
    /// it becomes active only through SelectPreparedAsync.
    /// </summary>
    public async Task<PreparedRelease> PrepareAsync(SignedRelease signedRelease, IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (_targetType != "launcher") throw new InvalidOperationException("Only launcher installers can prepare a self-update.");
        var result = await InstallCoreAsync(signedRelease, false, progress, cancellationToken);
        return new PreparedRelease(result.Active, result.PayloadBytes, result.ReusedBytes, result.RequiredDiskBytes, result.Warnings);
    }

    /// <summary>
    /// Shared install path: check, lock, recover, stage, verify, promote and, when activate is
    /// true, switch state and clean up. Any failure before the move leaves the staging tree and its
    /// receipt for a later run to resume.
    /// </summary>
    private async Task<InstallResult> InstallCoreAsync(SignedRelease signedRelease, bool activate, IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
    {
        if (signedRelease.Verified.Descriptor.TargetType != _targetType)
            throw new InvalidDataException("Release target does not match the installation root.");
        // The raw bytes are verified again and their hash compared with the already verified
        // object, so the bytes later stored in receipts are exactly the ones that were checked.
        var snapshot = Snapshot(signedRelease.DescriptorBytes, signedRelease.SignatureBytes);
        if (!StringComparer.Ordinal.Equals(snapshot.DescriptorSha256, signedRelease.Verified.DescriptorSha256))
            throw new InvalidDataException("Signed release bytes do not match the verified release.");
        using var installationLock = _targetType == "game"
            ? InstallationLock.AcquireForMutation(_root)
            : InstallationLock.AcquireOperation(_root);
        EnsureLayout();
        // Recovery runs first so the reuse sources and prior state used below reflect a repaired
        // installation.
        var recovery = await RecoverLockedAsync(cancellationToken);
        // When the active generation already carries this descriptor and its whole tree still
        // verifies, nothing is staged and all byte counts are zero.
        if (recovery.Active is not null &&
            StringComparer.Ordinal.Equals(recovery.Active.Release.DescriptorSha256, snapshot.DescriptorSha256) &&
            await VerifyTreeAsync(recovery.Active.RootPath, snapshot.Descriptor, cancellationToken))
            return new(recovery.Active, 0, 0, 0, false, recovery.Warnings);

        var files = snapshot.Descriptor.Inventory.Files;
        var stageId = "stage-" + snapshot.DescriptorSha256;
        var stageRoot = Path.Combine(_staging, stageId);
        SafeFileSystem.EnsureOwnedRoot(stageRoot);
        // allowPartial is true here, so ".partial" leftovers from an interrupted download are
        // tolerated, but any other unknown file aborts the install.
        EnsureTreeContainsOnly(stageRoot, files, true);
        // Files already correct in the stage are excluded from the disk estimate. Files that can
        // be copied from the active or previous generation still count, because the copy takes
        // space.
        var missing = new List<ReleaseFile>();
        foreach (var file in files)
            if (!await SafeFileSystem.MatchesAsync(SafeFileSystem.ResolveUnder(stageRoot, file.Path), file, cancellationToken))
                missing.Add(file);
        // The receipt is built before the space check so its size is part of the estimate.
        var receiptBytes = BuildReceiptBytes(signedRelease.DescriptorBytes, signedRelease.SignatureBytes);
        var requiredDisk = EstimateRequiredDiskBytes(missing, receiptBytes.LongLength);
        if (_disk.GetAvailableBytes(_root) < requiredDisk)
            throw new IOException($"Insufficient disk space. Required {requiredDisk} bytes including safety reserve.");
        // The stage receipt is written before any payload, so cleanup can later check this staging
        // tree against its inventory even if the install stops midway.
        SafeFileSystem.WriteDurable(ReceiptPath(stageId), receiptBytes);
        long payloadBytes = 0, reusedBytes = 0, completedBytes = 0;
        var completedFiles = 0;
        // Progress totals cover every file, including those reused, so completedBytes reaches
        // totalBytes on success.
        var totalBytes = files.Sum(file => file.Size);
        var errors = new ConcurrentQueue<Exception>();
        using var gate = new SemaphoreSlim(_concurrency);
        // One task per file, throttled by the semaphore. Each file is kept if already staged, else
        // copied from an installed generation, else downloaded. Counters are shared across tasks
        // and updated only through Interlocked.
        var tasks = files.Select(async file =>
        {
            // The wait sits outside the try, so a wait cancelled before a slot is granted never
            // releases a slot it did not take.
            await gate.WaitAsync(cancellationToken);
            try
            {
                var destination = SafeFileSystem.ResolveUnder(stageRoot, file.Path);
                if (await SafeFileSystem.MatchesAsync(destination, file, cancellationToken))
                {
                    Interlocked.Add(ref reusedBytes, file.Size);
                }
                else if (await TryReuseAsync(recovery, file, stageRoot, destination, cancellationToken))
                {
                    Interlocked.Add(ref reusedBytes, file.Size);
                }
                else
                {
                    var transferred = await DownloadWithRetriesAsync(snapshot.Descriptor, file, stageRoot, destination, cancellationToken);
                    Interlocked.Add(ref payloadBytes, transferred);
                }
                var totalDone = Interlocked.Add(ref completedBytes, file.Size);
                var fileDone = Interlocked.Increment(ref completedFiles);
                progress?.Report(new(fileDone, files.Count, totalDone, totalBytes, file.Path));
            }
            catch (Exception exception)
            {
                // Failures are queued in the order they happen, then rethrown to fault this task.
                errors.Enqueue(exception);
                throw;
            }
            finally
            {
                gate.Release();
            }
        }).ToArray();
        try { await Task.WhenAll(tasks); }
        catch
        {
            // Rethrows the earliest recorded failure rather than whichever exception the awaited
            // aggregate surfaces.
            if (errors.TryPeek(out var failure)) throw failure;
            throw;
        }
        // The full check after all tasks catches files changed after their own check and, with
        // allowPartial now false, any leftover ".partial" or other extra file.
        if (!await VerifyTreeAsync(stageRoot, snapshot.Descriptor, cancellationToken))
            throw new InvalidDataException("Complete staging verification failed.");
        _observer?.Reached(ActivationCheckpoint.StagingComplete);
        // A random suffix makes each promotion a new directory, so installing the same release
        // twice never lands on an existing generation. The id is "generation-" plus 16 hash
        // characters, a dash and 8 GUID characters, 36 in all, which fits the 12 to 96 length
        // rule.
        var generationId = "generation-" + snapshot.DescriptorSha256[..16] + "-" + Guid.NewGuid().ToString("N")[..8];
        // Missing or invalid state reads as null, leaving no prior active or previous generation
        // to carry forward.
        var priorState = ReadStateLenient();
        var priorActive = priorState?.ActiveGeneration;
        if (!activate)
        {
            var preparedRoot = Path.Combine(_generations, generationId);
            if (Directory.Exists(preparedRoot)) throw new IOException("Candidate generation already exists.");
            // The generation receipt is written before the move, so the directory never exists
            // under applications without a receipt to verify it.
            CopyReceipt(stageId, generationId);
            _observer?.Reached(ActivationCheckpoint.CandidateReceiptPersisted);
            // Promotion is a single directory move. The tree is verified again afterwards because
            // the move happens outside the earlier check.
            Directory.Move(stageRoot, preparedRoot);
            _observer?.Reached(ActivationCheckpoint.GenerationPromoted);
            if (!await VerifyTreeAsync(preparedRoot, snapshot.Descriptor, cancellationToken))
                throw new InvalidDataException("Promoted generation verification failed.");
            TryDelete(ReceiptPath(stageId));
            return new(new InstalledRelease(generationId, preparedRoot, snapshot), payloadBytes, reusedBytes, requiredDisk, true, recovery.Warnings);
        }

        // Activating state names the candidate before the move. If the process stops after the
        // move, recovery picks the candidate when it verifies and otherwise falls back to the
        // recorded active generation.
        var activating = new ActivationState
        {
            Phase = ActivationPhase.Activating,
            ActiveGeneration = priorActive,
            PreviousGeneration = priorState?.PreviousGeneration,
            CandidateGeneration = generationId
        };
        WriteState(activating);
        _observer?.Reached(ActivationCheckpoint.ActivatingStatePersisted);
        var generationRoot = Path.Combine(_generations, generationId);
        if (Directory.Exists(generationRoot)) throw new IOException("Candidate generation already exists.");
        CopyReceipt(stageId, generationId);
        _observer?.Reached(ActivationCheckpoint.CandidateReceiptPersisted);
        Directory.Move(stageRoot, generationRoot);
        _observer?.Reached(ActivationCheckpoint.GenerationPromoted);
        if (!await VerifyTreeAsync(generationRoot, snapshot.Descriptor, cancellationToken))
            throw new InvalidDataException("Promoted generation verification failed.");
        // The prior active generation becomes previous, which keeps it protected from cleanup for
        // rollback.
        var stable = new ActivationState
        {
            Phase = ActivationPhase.Stable,
            ActiveGeneration = generationId,
            PreviousGeneration = priorActive
        };
        WriteState(stable);
        // The stage receipt is dropped only after Stable state is durable; before that point it
        // still describes the staging tree.
        TryDelete(ReceiptPath(stageId));
        _observer?.Reached(ActivationCheckpoint.StableStatePersisted);
        // Cleanup cannot be cancelled because the new generation is already committed; cancelling
        // here would report an error for an install that has succeeded.
        var cleanupWarnings = await CleanupLockedAsync(stable, CancellationToken.None);
        return new(new InstalledRelease(generationId, generationRoot, snapshot), payloadBytes, reusedBytes, requiredDisk, true, [.. recovery.Warnings, .. cleanupWarnings]);
    }

    /// <summary>
    /// Read-only check under the operation lock. It returns null for an invalid id, a missing
    /// directory or a tree that fails verification.
    /// </summary>
    public async Task<InstalledRelease?> VerifyGenerationAsync(string id, CancellationToken cancellationToken = default)
    {
        using var guard = InstallationLock.AcquireOperation(_root);
        return await VerifyGenerationForLaunchAsync(id, cancellationToken);
    }

    /// <summary>
    /// Both generations must verify before any state is written; a prior id that fails verification
    /// aborts the switch instead of being dropped. Cleanup then removes every other generation that
    /// passes the deletion checks.
    /// </summary>
    public async Task<RecoveryResult> SelectPreparedAsync(string candidateGeneration, string? priorGeneration, CancellationToken cancellationToken = default)
    {
        using var guard = InstallationLock.AcquireOperation(_root);
        var candidate = await VerifyGenerationForLaunchAsync(candidateGeneration, cancellationToken)
            ?? throw new InvalidDataException("Prepared launcher generation is incomplete or untrusted.");
        InstalledRelease? prior = null;
        if (priorGeneration is not null)
            prior = await VerifyGenerationForLaunchAsync(priorGeneration, cancellationToken)
                ?? throw new InvalidDataException("Prior launcher generation is incomplete or untrusted.");
        WriteState(new ActivationState { Phase = ActivationPhase.Stable, ActiveGeneration = candidate.GenerationId, PreviousGeneration = prior?.GenerationId });
        var cleanupWarnings = await CleanupLockedAsync(new ActivationState { Phase = ActivationPhase.Stable, ActiveGeneration = candidate.GenerationId, PreviousGeneration = prior?.GenerationId }, CancellationToken.None);
        return new RecoveryResult(candidate, prior, false, cleanupWarnings);
    }
    /// <summary>
    /// Re-verifies every generation against its own receipt and keeps failures in place with a
    /// warning. The active generation is chosen in this order: an Activating candidate that
    /// verifies, then the recorded active generation, then, for games only, the valid generation
    /// with the highest Sequence and then the highest id by ordinal order. For example, with no
    /// state and valid generations A at sequence 5 and B at sequence 7, B becomes active and A
    /// previous. State is rewritten only when it differs from that result.
    /// </summary>
    private async Task<RecoveryResult> RecoverLockedAsync(CancellationToken cancellationToken)
    {
        EnsureLayout();
        var warnings = new List<string>();
        var state = ReadStateLenient();
        var stateRebuilt = state is null;
        // Case-insensitive keys match the protected-id set in cleanup and case-insensitive file
        // systems.
        var valid = new Dictionary<string, InstalledRelease>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in Directory.EnumerateDirectories(_generations))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = Path.GetFileName(directory);
            var generation = await ReadAndVerifyGenerationAsync(id, directory, cancellationToken);
            if (generation is not null) valid[id] = generation;
            else warnings.Add("Generation " + id + " is incomplete, untrusted, or contains unknown files; it was retained.");
        }
        InstalledRelease? active = null, previous = null;
        if (state is not null)
        {
            // A candidate that verifies takes over as a completed activation would, so the prior
            // active generation becomes previous.
            if (state.Phase == ActivationPhase.Activating && state.CandidateGeneration is not null && valid.TryGetValue(state.CandidateGeneration, out active) && state.ActiveGeneration is not null)
                valid.TryGetValue(state.ActiveGeneration, out previous);
            if (active is null && state.ActiveGeneration is not null) valid.TryGetValue(state.ActiveGeneration, out active);
            if (previous is null && state.PreviousGeneration is not null) valid.TryGetValue(state.PreviousGeneration, out previous);
        }
        if (active is null && _targetType == "game")
        {
            stateRebuilt = true;
            active = valid.Values.OrderByDescending(item => item.Release.Descriptor.Sequence).ThenByDescending(item => item.GenerationId, StringComparer.Ordinal).FirstOrDefault();
        }
        // A previous generation that is missing or the same as the active one is replaced by the
        // highest-sequence valid generation other than active, which may leave it null.
        if (active is not null && (previous is null || previous.GenerationId == active.GenerationId))
            previous = valid.Values.Where(item => item.GenerationId != active.GenerationId).OrderByDescending(item => item.Release.Descriptor.Sequence)
                .ThenByDescending(item => item.GenerationId, StringComparer.Ordinal).FirstOrDefault();
        if (active is not null)
        {
            var stable = new ActivationState
            {
                Phase = ActivationPhase.Stable,
                ActiveGeneration = active.GenerationId,
                PreviousGeneration = previous?.GenerationId
            };
            // state is dereferenced only when stateRebuilt is false, and that happens only when
            // state was read as non-null.
            if (stateRebuilt || state!.Phase != ActivationPhase.Stable || state.ActiveGeneration != stable.ActiveGeneration || state.PreviousGeneration != stable.PreviousGeneration || state.CandidateGeneration is not null)
            {
                WriteState(stable);
                stateRebuilt = true;
            }
            warnings.AddRange(await CleanupLockedAsync(stable, cancellationToken));
        }
        else if (state is not null && (state.ActiveGeneration is not null || state.PreviousGeneration is not null || state.CandidateGeneration is not null || state.Phase != ActivationPhase.Stable))
        {
            stateRebuilt = true;
            warnings.Add("Activation state did not reference a complete trusted generation; Play is blocked.");
        }
        // With nothing active, an empty Stable state is written and cleanup runs with no protected
        // ids. It then removes every generation whose tree still contains nothing beyond its
        // receipt's file list.
        if (active is null)
        {
            WriteState(new ActivationState { Phase = ActivationPhase.Stable });
            stateRebuilt = true;
            warnings.AddRange(await CleanupLockedAsync(new ActivationState { Phase = ActivationPhase.Stable }, cancellationToken));
        }
        return new(active, previous, stateRebuilt, warnings);
    }
    /// <summary>
    /// Decodes the receipt, re-verifies the signed pair through Snapshot, then hash-checks the
    /// tree. The listed failure types become null; any other exception propagates.
    /// </summary>
    private async Task<InstalledRelease?> ReadAndVerifyGenerationAsync(string id, string root, CancellationToken cancellationToken)
    {
        try
        {
            var receipt = ReadReceipt(id);
            var descriptor = Convert.FromBase64String(receipt.DescriptorBase64);
            var signature = Convert.FromBase64String(receipt.SignatureBase64);
            var release = Snapshot(descriptor, signature);
            return await VerifyTreeAsync(root, release.Descriptor, cancellationToken) ? new InstalledRelease(id, root, release) : null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            return null;
        }
    }
    /// <summary>
    /// The id is checked before it is joined to a path. Only ASCII letters, digits, '-' and '_' are
    /// allowed, so it cannot contain separators or "..", and it cannot point outside the
    /// applications directory.
    /// </summary>
    internal Task<InstalledRelease?> VerifyGenerationForLaunchAsync(string id, CancellationToken cancellationToken)
    {
        EnsureLayout();
        if (!ValidGeneration(id)) return Task.FromResult<InstalledRelease?>(null);
        var root = Path.Combine(_generations, id);
        return Directory.Exists(root) ? ReadAndVerifyGenerationAsync(id, root, cancellationToken) : Task.FromResult<InstalledRelease?>(null);
    }
    /// <summary>
    /// Builds a fresh validator on each call, using this installer's trust policy, launcher version
    /// and target type; every descriptor and signature pair read from disk passes through it.
    /// </summary>
    private VerifiedRelease Snapshot(byte[] descriptor, byte[] signature) =>
        new ContractValidator(_trust, new SequenceStore(Path.Combine(_root, "state", "snapshot-unused.json")), _currentLauncherVersion)
            .VerifyReleaseSnapshot(descriptor, signature, _targetType);
    /// <summary>
    /// Tries the active generation before the previous one. The copy overwrites any stale file in
    /// the stage and is hashed again afterwards; a mismatch throws instead of falling back to a
    /// download.
    /// </summary>
    private async Task<bool> TryReuseAsync(RecoveryResult recovery, ReleaseFile file, string stageRoot, string destination, CancellationToken cancellationToken)
    {
        foreach (var installed in new[] { recovery.Active, recovery.Previous }.OfType<InstalledRelease>())
        {
            var source = SafeFileSystem.ResolveUnder(installed.RootPath, file.Path);
            if (!await SafeFileSystem.MatchesAsync(source, file, cancellationToken)) continue;
            SafeFileSystem.EnsureParents(stageRoot, destination);
            File.Copy(source, destination, true);
            if (!await SafeFileSystem.MatchesAsync(destination, file, cancellationToken)) throw new IOException("Locally reused file changed while it was copied.");
            return true;
        }
        return false;
    }
    /// <summary>
    /// Each attempt writes to "&lt;destination&gt;.partial" and has its own timeout linked to the
    /// caller's token. The data is size-checked while streaming, flushed to disk, hash-checked and
    /// only then moved into place. transferred is summed across attempts, so if attempt 1 gets 400
    /// of 1000 bytes and attempt 2 completes, this returns 1400.
    /// </summary>
    private async Task<long> DownloadWithRetriesAsync(ReleaseDescriptor descriptor, ReleaseFile file, string stageRoot, string destination, CancellationToken cancellationToken)
    {
        Exception? last = null;
        long transferred = 0;
        for (var attempt = 1; attempt <= _retries; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var partial = destination + ".partial";
            using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attemptCancellation.CancelAfter(_attemptTimeout);
            var attemptToken = attemptCancellation.Token;
            try
            {
                SafeFileSystem.EnsureParents(stageRoot, destination);
                if (File.Exists(partial)) File.Delete(partial);
                var uri = BuildPayloadUri(descriptor.ContentBaseUrl, file.Path);
                await using var input = await _payloads.OpenReadAsync(uri, attemptToken);
                await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    var buffer = new byte[131072];
                    long count = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, attemptToken)) > 0)
                    {
                        count = checked(count + read);
                        transferred = checked(transferred + read);
                        // Stops a stream that runs past the signed size instead of writing it all
                        // before the hash check.
                        if (count > file.Size) throw new InvalidDataException("Payload exceeded its signed size.");
                        await output.WriteAsync(buffer.AsMemory(0, read), attemptToken);
                    }
                    await output.FlushAsync(attemptToken);
                    // Flush(true) asks the OS to write the data to the device before the size and
                    // hash checks and the move.
                    output.Flush(true);
                    if (count != file.Size) throw new InvalidDataException("Payload was truncated.");
                }
                if (!await SafeFileSystem.MatchesAsync(partial, file, attemptToken)) throw new InvalidDataException("Payload hash does not match signed metadata.");
                File.Move(partial, destination, true);
                return transferred;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                TryDelete(partial);
                throw;
            }
            catch (OperationCanceledException exception)
            {
                last = new TimeoutException($"Payload {file.Path} timed out on attempt {attempt}.", exception);
                TryDelete(partial);
                if (attempt == _retries) break;
                continue;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or System.Net.Http.HttpRequestException)
            {
                last = exception;
                TryDelete(partial);
                if (attempt == _retries) break;
            }
        }
        // last holds the final attempt's cause.
        throw new IOException($"Payload {file.Path} failed after {_retries} attempts.", last);
    }
    private static Uri BuildPayloadUri(string baseUrl, string relativePath)
    {
        var encoded = string.Join('/', relativePath.Split('/').Select(Uri.EscapeDataString));
        return new Uri(baseUrl.TrimEnd('/') + "/" + encoded, UriKind.Absolute);
    }
    /// <summary>
    /// True only when the tree holds no file beyond the inventory and every inventory file matches;
    /// the listed failure types become false.
    /// </summary>
    private async Task<bool> VerifyTreeAsync(string treeRoot, ReleaseDescriptor descriptor, CancellationToken cancellationToken)
    {
        try
        {
            var files = descriptor.Inventory.Files;
            EnsureTreeContainsOnly(treeRoot, files, false);
            foreach (var file in files)
                if (!await SafeFileSystem.MatchesAsync(SafeFileSystem.ResolveUnder(treeRoot, file.Path), file, cancellationToken))
                    return false;
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Walks the tree depth-first with an explicit stack and rejects any reparse point or any file
    /// not in the inventory, compared case-insensitively after '/' becomes the platform separator.
    /// It does not check that expected files exist, and extra empty directories pass; callers rely
    /// on per-file hash checks for files that are missing.
    /// </summary>
    private static void EnsureTreeContainsOnly(string treeRoot, IReadOnlyCollection<ReleaseFile> files, bool allowPartial)
    {
        if (!Directory.Exists(treeRoot)) throw new InvalidDataException("Release tree is missing.");
        if (SafeFileSystem.IsReparse(treeRoot)) throw new InvalidDataException("Release tree is a reparse point.");
        var expected = new HashSet<string>(files.Select(file => file.Path.Replace('/', Path.DirectorySeparatorChar)), StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>();
        pending.Push(treeRoot);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var item in Directory.EnumerateFileSystemEntries(directory))
            {
                if (SafeFileSystem.IsReparse(item)) throw new InvalidDataException("Release tree contains a reparse point.");
                if (Directory.Exists(item)) pending.Push(item);
                else
                {
                    var relative = Path.GetRelativePath(treeRoot, item);
                    if (!expected.Contains(relative))
                    {
                        // relative[..^8] strips the 8 characters of ".partial", so
                        // "data\a.pak.partial" is tolerated only when "data\a.pak" is expected.
                        if (allowPartial && relative.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) && expected.Contains(relative[..^8])) continue;
                        throw new InvalidDataException("Release tree contains unknown file: " + relative);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Makes sure the root and its four subdirectories exist before any path under them is used.
    /// </summary>
    private void EnsureLayout()
    {
        SafeFileSystem.EnsureOwnedRoot(_root);
        foreach (var directory in new[] { _generations, _staging, _receipts, Path.GetDirectoryName(_activationPath)! })
            SafeFileSystem.EnsureOwnedRoot(directory);
    }
    /// <summary>
    /// Any problem reading the file, including a bad size (outside 1 byte to 1 MiB), an unknown
    /// schema or phase, a malformed id, or Activating without a candidate, is reported as null,
    /// which callers treat as having no state.
    /// </summary>
    internal ActivationState? ReadStateLenient()
    {
        try
        {
            if (!File.Exists(_activationPath)) return null;
            var info = new FileInfo(_activationPath);
            if (info.Length <= 0 || info.Length > InstallationLimits.MaxStateBytes) return null;
            var state = StrictJson.Parse<ActivationState>(File.ReadAllBytes(_activationPath));
            return state.SchemaVersion == 1 && Enum.IsDefined(state.Phase) && ValidGeneration(state.ActiveGeneration) &&
                ValidGeneration(state.PreviousGeneration) && ValidGeneration(state.CandidateGeneration) &&
                (state.Phase != ActivationPhase.Activating || state.CandidateGeneration is not null)
                ? state : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// null counts as valid so optional ids pass. A non-null id must be 12 to 96 characters of
    /// ASCII letters, digits, '-' or '_'.
    /// </summary>
    private static bool ValidGeneration(string? value) => value is null || value.Length is >= 12 and <= 96 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    private void WriteState(ActivationState state) =>
        SafeFileSystem.WriteDurable(_activationPath, JsonSerializer.SerializeToUtf8Bytes(state, StrictJson.Options));
    private void WriteReceipt(string id, byte[] descriptor, byte[] signature) =>
        SafeFileSystem.WriteDurable(ReceiptPath(id), BuildReceiptBytes(descriptor, signature));
    /// <summary>
    /// Stores the descriptor and signature as Base64 inside JSON and enforces the same size bound
    /// that ReadReceipt applies.
    /// </summary>
    private static byte[] BuildReceiptBytes(byte[] descriptor, byte[] signature)
    {
        var receipt = new GenerationReceipt { DescriptorBase64 = Convert.ToBase64String(descriptor), SignatureBase64 = Convert.ToBase64String(signature) };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(receipt, StrictJson.Options);
        if (bytes.Length > ReceiptMaxBytes) throw new InvalidDataException("Generation receipt exceeds its bound.");
        return bytes;
    }
    /// <summary>
    /// Counts a 1 MiB reserve, the receipt twice (stage copy and generation copy), one extra
    /// cluster, each missing file rounded up to 64 KiB with at least one cluster, and one cluster
    /// per distinct parent directory. With a 10,000-byte receipt and missing files "a/b/x.bin" at
    /// 100,000 bytes and "a/y.bin" at 0 bytes, the total is 1,134,112 + 131,072 + 131,072 (for "a"
    /// and "a/b") + 65,536 = 1,461,792.
    /// </summary>
    private static long EstimateRequiredDiskBytes(IEnumerable<ReleaseFile> missingFiles, long receiptBytes)
    {
        const long clusterBytes = InstallationLimits.ConservativeAllocationUnitBytes;
        const long safetyReserveBytes = InstallationLimits.DiskSafetyBytes;
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long required = checked(safetyReserveBytes + receiptBytes * 2 + clusterBytes);
        foreach (var file in missingFiles)
        {
            var allocated = Math.Max(clusterBytes, (file.Size + clusterBytes - 1) / clusterBytes * clusterBytes);
            required = checked(required + allocated);
            var slash = file.Path.IndexOf('/');
            while (slash >= 0)
            {
                if (directories.Add(file.Path[..slash])) required = checked(required + clusterBytes);
                slash = file.Path.IndexOf('/', slash + 1);
            }
        }
        return required;
    }

    /// <summary>
    /// Rejects a missing, empty or oversized file before parsing, and any schema other than 1.
    /// </summary>
    private GenerationReceipt ReadReceipt(string id)
    {
        var path = ReceiptPath(id);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > ReceiptMaxBytes) throw new InvalidDataException("Generation receipt is missing or invalid.");
        var receipt = StrictJson.Parse<GenerationReceipt>(File.ReadAllBytes(path));
        if (receipt.SchemaVersion != 1) throw new InvalidDataException("Generation receipt version is unsupported.");
        return receipt;
    }
    private string ReceiptPath(string id)
    {
        // ValidGeneration accepts null, so the explicit null test is what rejects a null id here.
        if (!ValidGeneration(id) || id is null) throw new InvalidDataException("Generation identifier is invalid.");
        return Path.Combine(_receipts, id + ".json");
    }
    /// <summary>
    /// The stage receipt is re-verified through Snapshot before being written under the generation
    /// id, so the generation receipt holds bytes that passed that check; Snapshot's return value is
    /// not used.
    /// </summary>
    private void CopyReceipt(string from, string to)
    {
        var receipt = ReadReceipt(from);
        var descriptor = Convert.FromBase64String(receipt.DescriptorBase64);
        var signature = Convert.FromBase64String(receipt.SignatureBase64);
        Snapshot(descriptor, signature);
        WriteReceipt(to, descriptor, signature);
    }
    /// <summary>
    /// True only when the receipt parses and re-verifies and the tree contains nothing outside its
    /// inventory. File hashes are not checked, so a tree with altered contents but no extra files
    /// still qualifies.
    /// </summary>
    private bool CanSafelyDeleteTree(string id, string root, bool allowPartial)
    {
        try
        {
            var receipt = ReadReceipt(id);
            var release = Snapshot(Convert.FromBase64String(receipt.DescriptorBase64), Convert.FromBase64String(receipt.SignatureBase64));
            EnsureTreeContainsOnly(root, release.Descriptor.Inventory.Files, allowPartial);
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Runs three synchronous passes and returns a completed task. Generations not named active or
    /// previous are deleted when safe. Staging trees older than the two most recently written are
    /// deleted when their receipt verifies and their contents stay within the inventory plus
    /// ".partial" files. Receipts with no matching generation or staging directory are deleted only
    /// if they still verify. Anything that fails a check is kept and reported as a warning.
    /// </summary>
    private Task<IReadOnlyList<string>> CleanupLockedAsync(ActivationState state, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var protectedIds = new HashSet<string>(new[] { state.ActiveGeneration, state.PreviousGeneration }.Where(value => value is not null)!, StringComparer.OrdinalIgnoreCase);
        foreach (var directory in Directory.EnumerateDirectories(_generations))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = Path.GetFileName(directory);
            if (protectedIds.Contains(id)) continue;
            if (!CanSafelyDeleteTree(id, directory, false))
            {
                warnings.Add("Cleanup stopped for generation " + id + ": unknown or invalid contents were retained.");
                continue;
            }
            // The directory goes before its receipt, so a delete that fails partway leaves a
            // receipt that still describes what remains.
            try { Directory.Delete(directory, true); TryDelete(ReceiptPath(id)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add("Cleanup could not remove generation " + id + ": " + exception.Message);
            }
        }
        // The skip keeps the two most recently written trees; with five staging trees, only the
        // three oldest are considered.
        foreach (var directory in Directory.EnumerateDirectories(_staging).OrderByDescending(Directory.GetLastWriteTimeUtc).ToArray().Skip(InstallationLimits.MaxRetainedStagingTrees))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = Path.GetFileName(directory);
            try
            {
                var receipt = ReadReceipt(id);
                var release = Snapshot(Convert.FromBase64String(receipt.DescriptorBase64), Convert.FromBase64String(receipt.SignatureBase64));
                EnsureTreeContainsOnly(directory, release.Descriptor.Inventory.Files, true);
                Directory.Delete(directory, true);
                TryDelete(ReceiptPath(id));
            }
            catch
            {
                warnings.Add("Cleanup stopped for staging tree " + id + ": unknown contents were retained.");
            }
        }
        foreach (var receiptPath in Directory.EnumerateFiles(_receipts, "*.json", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = Path.GetFileNameWithoutExtension(receiptPath);
            // A receipt whose generation or staging directory still exists is left for those
            // passes to handle.
            if (Directory.Exists(Path.Combine(_generations, id)) || Directory.Exists(Path.Combine(_staging, id))) continue;
            try
            {
                var receipt = ReadReceipt(id);
                Snapshot(Convert.FromBase64String(receipt.DescriptorBase64), Convert.FromBase64String(receipt.SignatureBase64));
                File.Delete(receiptPath);
            }
            catch
            {
                warnings.Add("Cleanup stopped for receipt " + id + ": unknown state was retained.");
            }
        }
        return Task.FromResult<IReadOnlyList<string>>(warnings);
    }
    /// <summary>
    /// Best-effort removal; any error is swallowed and the file is left in place.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
