/*
 * Discovers, stages and hands off a new launcher build, with a journal in the launcher root as the
 * shared state between two processes. The coordinator verifies a signed discovery notice and the
 * descriptor it points to, prepares the candidate generation while holding the game's mutation
 * lock, writes a Prepared journal and returns the old generation's helper path. The helper
 * re-reads that journal, waits for the owning launcher to exit, swaps the stable executable, marks
 * the journal AwaitingConfirmation, restarts the executable and polls for startup confirmation.
 * Failures roll back to the prior generation and count attempts until the journal blocks.
 * SequenceStore and StrictJson enforce a rising signed sequence per scope and strict JSON parsing.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxbeRel.Launcher.Core;

/// <summary>Fixed, bounded, externally signed launcher update discovery and atomic handoff state.</summary>
public sealed class SelfUpdateCoordinator
{
    private readonly string _launcherRoot, _gameRoot;
    private readonly TrustPolicy _trust;
    private readonly string _currentVersion, _sequencePath;
    /// <summary>
    /// Serves the two metadata downloads in CheckAsync and is also handed to the installer that
    /// prepares payloads.
    /// </summary>
    private readonly IReleasePayloadSource _metadataAndPayloads;

    /// <summary>
    /// Paths are made absolute once, so later combinations and the journal's GameRoot do not depend
    /// on the working directory.
    /// </summary>
    public SelfUpdateCoordinator(string launcherRoot, string gameRoot, TrustPolicy trust, string currentVersion, string sequencePath, IReleasePayloadSource metadataAndPayloads)
    { _launcherRoot = Path.GetFullPath(launcherRoot); _gameRoot = Path.GetFullPath(gameRoot); _trust = trust; _currentVersion = currentVersion; _sequencePath = Path.GetFullPath(sequencePath); _metadataAndPayloads = metadataAndPayloads; }

    /// <summary>
    /// Returns one disposition: Blocked, NoUpdate, DeferredGameRunning or RestartRequired.
    /// Verification failures surface as exceptions rather than results.
    /// </summary>
    public async Task<SelfUpdateCheckResult> CheckAsync(byte[] discoveryBytes, byte[] discoverySignature, IReadOnlyList<string> restartArguments, CancellationToken cancellationToken = default)
    {
        // A pending journal is handled before any new discovery, so a half-finished transaction
        // resumes instead of being replaced by a fresh one.
        SelfUpdateJournal? existing = SelfUpdateStore.ReadJournal(_launcherRoot);
        SelfUpdateJournal? failed = null;
        if (existing is not null)
        {
            // The empty branch is intentional: once a confirmed transaction is finalized, the
            // check falls through to normal discovery. A Failed journal, or one with two attempts,
            // is only remembered for the Blocked comparison below. Any other journal is resumed.
            if (await TryFinalizeCommittedAsync(existing, cancellationToken)) { }
            else if (existing.Phase == SelfUpdatePhase.Failed || existing.Attempts >= SelfUpdateLimits.MaxAttempts) failed = existing;
            else return await ResumeAsync(existing, cancellationToken);
        }
        // One validator serves both verifications, so the discovery notice and the descriptor are
        // checked against the same sequence store and current version.
        var validator = new ContractValidator(_trust, new SequenceStore(_sequencePath), _currentVersion);
        VerifiedDiscovery discovery = validator.VerifyDiscovery(discoveryBytes, discoverySignature, DateTimeOffset.UtcNow);
        // The descriptor may be up to 4 MiB and its signature at most 256 bytes. Anything larger,
        // or empty, throws before verification.
        byte[] descriptorBytes = await ReadBoundedAsync(new Uri(discovery.Discovery.LauncherDescriptorUrl), ReleaseContract.MaxMetadataBytes, cancellationToken);
        byte[] signatureBytes = await ReadBoundedAsync(new Uri(discovery.Discovery.LauncherDescriptorSignatureUrl), ReleaseContract.MaxSignatureBytes, cancellationToken);
        VerifiedRelease verified = validator.VerifyRelease(descriptorBytes, signatureBytes, DateTimeOffset.UtcNow, "launcher");
        // Requiring equal sequences binds the downloaded descriptor to the signed discovery notice
        // that named its URLs.
        if (verified.Descriptor.Sequence != discovery.Discovery.Sequence) throw new InvalidDataException("Launcher discovery and descriptor sequences do not match.");
        // Blocked is returned only when the very descriptor that failed is offered again. A
        // descriptor with a different hash proceeds past this point.
        if (failed is not null && StringComparer.Ordinal.Equals(failed.CandidateDescriptorSha256, verified.DescriptorSha256)) return new(SelfUpdateDisposition.Blocked, "This launcher candidate failed twice. Publish a higher-sequence authenticated launcher and reopen to recover automatically.");
        var installer = new ReleaseInstaller(_launcherRoot, _trust, _metadataAndPayloads, null, targetType: "launcher", currentLauncherVersion: _currentVersion);
        // Recovery establishes which managed generation is active before comparing. Identity is by
        // descriptor hash, not by version text.
        RecoveryResult recovery = await installer.RecoverAsync(cancellationToken);
        InstalledRelease active = recovery.Active ?? throw new InvalidDataException("No verified managed launcher generation is active.");
        if (StringComparer.Ordinal.Equals(active.Release.DescriptorSha256, verified.DescriptorSha256)) return new(SelfUpdateDisposition.NoUpdate, "The launcher is current.");
        IDisposable gameLease;
        // An IOException while taking the game lock is read as the game running. Other exception
        // types propagate to the caller.
        try { gameLease = InstallationLock.AcquireForMutation(_gameRoot); }
        catch (IOException) { return new(SelfUpdateDisposition.DeferredGameRunning, "The game is running. Launcher mutation is deferred until it closes."); }
        // The lease is held through preparation and the journal write, so the game cannot start
        // while the candidate is staged.
        using (gameLease)
        {
            var release = new SignedRelease(verified, descriptorBytes, signatureBytes);
            PreparedRelease prepared = await installer.PrepareAsync(release, cancellationToken: cancellationToken);
            // Both the process ID and its start time are recorded, so the helper can tell this
            // process from a later one that reuses the same ID.
            Process owner = Process.GetCurrentProcess();
            var journal = new SelfUpdateJournal
            {
                TransactionId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), Phase = SelfUpdatePhase.Prepared,
                CandidateGeneration = prepared.Candidate.GenerationId, CandidateDescriptorSha256 = prepared.Candidate.Release.DescriptorSha256,
                GameRoot = _gameRoot, PriorGeneration = active.GenerationId, ConfirmationToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
                OwnerProcessId = Environment.ProcessId, OwnerProcessStartUtcTicks = owner.StartTime.ToUniversalTime().Ticks, RestartArguments = [.. restartArguments]
            };
            // The journal is persisted before returning, so a crash after this point is picked up
            // by ResumeAsync on the next check.
            SelfUpdateStore.WriteJournal(_launcherRoot, journal);
            // The helper comes from the still-active old generation, never from the candidate
            // being installed.
            string helper = active.HelperEntryPointPath ?? throw new InvalidDataException("Active launcher generation has no authenticated helper.");
            return new(SelfUpdateDisposition.RestartRequired, $"Launcher {verified.Descriptor.TargetVersion} is authenticated and staged.", journal.TransactionId, helper, prepared.PayloadBytes);
        }
    }
    /// <summary>
    /// Rebuilds a RestartRequired result from an existing journal without any network access.
    /// </summary>
    private async Task<SelfUpdateCheckResult> ResumeAsync(SelfUpdateJournal journal, CancellationToken cancellationToken)
    {
        if (journal.Phase == SelfUpdatePhase.Failed || journal.Attempts >= SelfUpdateLimits.MaxAttempts) return new(SelfUpdateDisposition.Blocked, "The launcher update failed repeatedly and automatic restart is blocked. Retry remains recoverable after operator review.");
        PublicEntryState entry = SelfUpdateStore.ReadPublicEntry(_launcherRoot);
        // Once the entry was already swapped (AwaitingConfirmation), the candidate's helper is
        // used. Otherwise the helper comes from the generation recorded in the public entry state.
        string generation = journal.Phase == SelfUpdatePhase.AwaitingConfirmation ? journal.CandidateGeneration : entry.ActiveGeneration;
        string helper = (await new ReleaseInstaller(_launcherRoot, _trust, new UnavailablePayloadSource(), targetType: "launcher", currentLauncherVersion: _currentVersion).VerifyGenerationAsync(generation, cancellationToken)
            ?? throw new InvalidDataException("Pending launcher helper generation is untrusted.")).HelperEntryPointPath ?? throw new InvalidDataException("Pending launcher generation has no authenticated helper.");
        return new(SelfUpdateDisposition.RestartRequired, "A verified launcher update transaction will resume.", journal.TransactionId, helper);
    }
    /// <summary>
    /// Returns true only for an AwaitingConfirmation journal whose candidate is now the recovered
    /// active generation and whose stable executable matches the signed inventory. Any mismatch
    /// returns false, and CheckAsync then resumes or blocks.
    /// </summary>
    private async Task<bool> TryFinalizeCommittedAsync(SelfUpdateJournal journal, CancellationToken cancellationToken)
    {
        if (journal.Phase != SelfUpdatePhase.AwaitingConfirmation) return false;
        RecoveryResult recovery = await new ReleaseInstaller(_launcherRoot, _trust, new UnavailablePayloadSource(), targetType: "launcher", currentLauncherVersion: _currentVersion).RecoverAsync(cancellationToken);
        InstalledRelease? active = recovery.Active;
        if (active is null || active.GenerationId != journal.CandidateGeneration || !StringComparer.Ordinal.Equals(active.Release.DescriptorSha256, journal.CandidateDescriptorSha256)) return false;
        // Single throws unless the inventory has exactly one file with the launcher-executable
        // role.
        ReleaseFile launcher = active.Release.Descriptor.Inventory.Files.Single(file => file.Role == "launcher-executable");
        if (!await SafeFileSystem.MatchesAsync(Path.Combine(_launcherRoot, ReleaseContract.StableEntryPoint), launcher, cancellationToken)) return false;
        // The public entry is recorded before the journal is cleared. If the process stops in
        // between, the next check repeats this finalization.
        SelfUpdateStore.WritePublicEntry(_launcherRoot, active.GenerationId);
        SelfUpdateStore.ClearJournal(_launcherRoot, journal.TransactionId);
        return true;
    }
    /// <summary>
    /// Reads the whole stream into memory, enforcing the byte limit as chunks arrive. For example,
    /// with a maximum of 256, reads of 200 and then 100 bytes throw on the second chunk because 300
    /// exceeds 256.
    /// </summary>
    private async Task<byte[]> ReadBoundedAsync(Uri uri, int maximum, CancellationToken cancellationToken)
    {
        await using Stream input = await _metadataAndPayloads.OpenReadAsync(uri, cancellationToken); using var output = new MemoryStream(); byte[] buffer = new byte[32 * 1024]; int count;
        while ((count = await input.ReadAsync(buffer, cancellationToken)) > 0) { if (output.Length + count > maximum) throw new InvalidDataException("Remote launcher metadata exceeds its bound."); output.Write(buffer, 0, count); }
        if (output.Length == 0) throw new InvalidDataException("Remote launcher metadata is empty.");
        return output.ToArray();
    }
    /// <summary>
    /// Makes any attempt to download during pending-transaction verification fail loudly instead of
    /// fetching.
    /// </summary>
    private sealed class UnavailablePayloadSource : IReleasePayloadSource
    {
        public Task<Stream> OpenReadAsync(Uri uri, CancellationToken cancellationToken)
            => throw new InvalidOperationException("Pending update verification never downloads payloads.");
    }
}

/// <summary>Runs from the old managed helper copy, never the version being replaced.</summary>
public sealed class SelfUpdateHelper
{
    private readonly string _launcherRoot;
    private readonly TrustPolicy _trust;
    private readonly ISelfUpdateProcessStarter _starter;
    private readonly string _currentVersion;
    private readonly ISelfUpdateConfirmationProbe _confirmationProbe;
    /// <summary>
    /// Without arguments, the helper uses the live confirmation probe, the default process starter
    /// and a version of "1.0.0".
    /// </summary>
    public SelfUpdateHelper(string launcherRoot, TrustPolicy trust, ISelfUpdateProcessStarter? starter = null, string? currentLauncherVersion = null, ISelfUpdateConfirmationProbe? confirmationProbe = null)
    { _launcherRoot = Path.GetFullPath(launcherRoot); _trust = trust; _starter = starter ?? new DefaultSelfUpdateProcessStarter(); _currentVersion = currentLauncherVersion ?? ReleaseContract.CurrentLauncherVersion; _confirmationProbe = confirmationProbe ?? new LiveSelfUpdateConfirmationProbe(); }

    /// <summary>
    /// Returns true after the candidate confirms startup and is selected. Returns false after a
    /// rollback for the caught exception types. Other exceptions, including cancellation, propagate
    /// with the journal as last written.
    /// </summary>
    public async Task<bool> ApplyAsync(string transactionId, TimeSpan? startupTimeout = null, CancellationToken cancellationToken = default)
    {
        SelfUpdateJournal journal = SelfUpdateStore.ReadJournal(_launcherRoot) ?? throw new InvalidDataException("No self-update transaction is pending.");
        if (!StringComparer.Ordinal.Equals(journal.TransactionId, transactionId)) throw new InvalidDataException("Helper transaction does not match the journal.");
        // These checks run before anything is locked or changed, so a blocked or mismatched
        // transaction throws without rollback.
        if (journal.Phase == SelfUpdatePhase.Failed || journal.Attempts >= SelfUpdateLimits.MaxAttempts) throw new InvalidOperationException("Self-update retry limit has been reached.");
        LauncherInstanceLease? instance = null;
        IDisposable? gameLease = null;
        bool publicEntryChanged = false;
        try
        {
            // Waiting comes first, and the instance lease below reuses the same owner-exit
            // timeout.
            await WaitForOwnerExitAsync(journal, cancellationToken);
            instance = await LauncherInstanceLease.AcquireAsync(_launcherRoot, SelfUpdateLimits.OwnerExitTimeout, cancellationToken);
            // Failing here reaches the rollback before Attempts is incremented, so the attempt
            // count stays unchanged.
            gameLease = InstallationLock.AcquireForMutation(journal.GameRoot);
            var installer = new ReleaseInstaller(_launcherRoot, _trust, new UnavailablePayloadSource(), targetType: "launcher", currentLauncherVersion: _currentVersion);
            InstalledRelease candidate = await installer.VerifyGenerationAsync(journal.CandidateGeneration, cancellationToken) ?? throw new InvalidDataException("Helper rejected the prepared launcher generation.");
            if (!StringComparer.Ordinal.Equals(candidate.Release.DescriptorSha256, journal.CandidateDescriptorSha256)) throw new InvalidDataException("Prepared launcher receipt does not match the transaction.");
            // The prior generation is verified before the swap. If it is untrusted, the helper
            // throws and rolls back with the entry untouched. A journal without a prior generation
            // gives null, and rollback later cannot restore an entry.
            InstalledRelease? prior = journal.PriorGeneration is null ? null : await installer.VerifyGenerationAsync(journal.PriorGeneration, cancellationToken) ?? throw new InvalidDataException("Prior launcher recovery generation is untrusted.");
            // The attempt is counted before the swap. The first failure goes from 0 to 1 and ends
            // AwaitingRestart. The second goes from 1 to 2 and ends Failed.
            journal.Attempts++; journal.Phase = SelfUpdatePhase.AwaitingConfirmation; journal.LastError = null;
            // A leftover confirmation from an earlier attempt with this transaction ID is removed,
            // so only the new start can satisfy the probe.
            SelfUpdateStore.TryDelete(SelfUpdateStore.ConfirmationPath(_launcherRoot, transactionId));
            // The flag is set right after the executable is replaced, so any later failure makes
            // rollback restore the prior entry. The journal is saved last, recording
            // AwaitingConfirmation.
            ReplacePublicEntry(candidate.EntryPointPath); publicEntryChanged = true; SelfUpdateStore.WritePublicEntry(_launcherRoot, candidate.GenerationId); SelfUpdateStore.WriteJournal(_launcherRoot, journal);
            // The lease is set to null so that neither the catch block nor the finally block
            // disposes it a second time.
            instance.Dispose(); instance = null; StartStableEntry(journal);
            DateTime deadline = DateTime.UtcNow + (startupTimeout ?? SelfUpdateLimits.StartupConfirmationTimeout);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_confirmationProbe.IsConfirmed(_launcherRoot, journal))
                {
                    // Confirmation must still hold 250 ms later. If it disappears, an IOException
                    // sends the transaction to rollback.
                    await Task.Delay(250, cancellationToken);
                    if (!_confirmationProbe.IsConfirmed(_launcherRoot, journal)) throw new IOException("Updated launcher exited before startup confirmation was committed.");
                    // Only after confirmation is the candidate selected, with the prior generation
                    // passed along. The journal is then cleared.
                    await installer.SelectPreparedAsync(candidate.GenerationId, prior?.GenerationId, cancellationToken);
                    SelfUpdateStore.ClearJournal(_launcherRoot, transactionId); return true;
                }
                await Task.Delay(50, cancellationToken);
            }
            throw new TimeoutException("Updated launcher did not confirm startup within the bounded interval.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or TimeoutException or CryptographicException or Win32Exception)
        {
            // The instance lease is released before rollback, because rollback may start the
            // restored entry.
            instance?.Dispose(); instance = null; await RollBackAsync(journal, ex.Message, publicEntryChanged, cancellationToken); return false;
        }
        finally { instance?.Dispose(); gameLease?.Dispose(); }
    }
    /// <summary>
    /// Records the failure first, and only then tries to restore the previous executable.
    /// </summary>
    private async Task RollBackAsync(SelfUpdateJournal journal, string error, bool publicEntryChanged, CancellationToken cancellationToken)
    {
        var installer = new ReleaseInstaller(_launcherRoot, _trust, new UnavailablePayloadSource(), targetType: "launcher", currentLauncherVersion: _currentVersion);
        InstalledRelease? prior = null;
        // A prior generation that fails verification leaves prior as null, and the executable is
        // then not restored.
        if (journal.PriorGeneration is not null) prior = await installer.VerifyGenerationAsync(journal.PriorGeneration, cancellationToken);
        // The message is capped at 512 characters. The phase becomes Failed on the second attempt
        // and AwaitingRestart before that.
        journal.LastError = error.Length <= 512 ? error : error[..512]; journal.Phase = journal.Attempts >= SelfUpdateLimits.MaxAttempts ? SelfUpdatePhase.Failed : SelfUpdatePhase.AwaitingRestart;
        // The journal is saved before touching the executable, so the failure is recorded even if
        // the restore below fails.
        SelfUpdateStore.WriteJournal(_launcherRoot, journal);
        if (!publicEntryChanged || prior is null) return;
        try { ReplacePublicEntry(prior.EntryPointPath); SelfUpdateStore.WritePublicEntry(_launcherRoot, prior.GenerationId); StartStableEntry(journal); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // A failed restore is appended to the original error, cut to 512 characters, and the
            // journal is forced to Failed.
            string combined = $"{journal.LastError} Recovery entry replacement also failed: {ex.Message}";
            journal.LastError = combined[..Math.Min(512, combined.Length)]; journal.Phase = SelfUpdatePhase.Failed; SelfUpdateStore.WriteJournal(_launcherRoot, journal);
        }
    }
    /// <summary>
    /// Copies the signed file to a ".new" sibling and then renames it over the stable entry. The
    /// entry changes by a single move instead of an in-place write. A reparse-point entry is
    /// refused.
    /// </summary>
    private void ReplacePublicEntry(string signedSource)
    {
        string entry = Path.Combine(_launcherRoot, ReleaseContract.StableEntryPoint);
        if (SafeFileSystem.IsReparse(entry)) throw new InvalidDataException("Stable launcher entry is a reparse point.");
        string replacement = entry + ".new"; SelfUpdateStore.TryDelete(replacement); File.Copy(signedSource, replacement, true); File.Move(replacement, entry, true);
    }
    /// <summary>
    /// Passes each argument separately through ArgumentList, with the transaction marker last.
    /// Restart arguments ["--silent"] with ID abc become "--silent" followed by
    /// "--self-update-transaction=abc".
    /// </summary>
    private void StartStableEntry(SelfUpdateJournal journal)
    {
        string entry = Path.Combine(_launcherRoot, ReleaseContract.StableEntryPoint);
        var start = new ProcessStartInfo { FileName = entry, WorkingDirectory = _launcherRoot, UseShellExecute = false };
        foreach (string argument in journal.RestartArguments) start.ArgumentList.Add(argument);
        start.ArgumentList.Add("--self-update-transaction=" + journal.TransactionId);
        _starter.Start(start);
    }
    /// <summary>
    /// Returns when the owner is gone: GetProcessById throws, or it throws
    /// InvalidOperationException. It also returns when a different process now holds that ID,
    /// detected by a changed start time, or when the owner has exited. Checks repeat every 50 ms
    /// until the owner-exit timeout throws. An ID of zero or below skips the wait.
    /// </summary>
    private static async Task WaitForOwnerExitAsync(SelfUpdateJournal journal, CancellationToken cancellationToken)
    {
        if (journal.OwnerProcessId <= 0) return; DateTime deadline = DateTime.UtcNow + SelfUpdateLimits.OwnerExitTimeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { using Process owner = Process.GetProcessById(journal.OwnerProcessId); if (owner.StartTime.ToUniversalTime().Ticks != journal.OwnerProcessStartUtcTicks || owner.HasExited) return; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return; }
            await Task.Delay(50, cancellationToken);
        }
        throw new TimeoutException("The owning launcher did not exit before helper handoff.");
    }
    private sealed class UnavailablePayloadSource : IReleasePayloadSource
    {
        public Task<Stream> OpenReadAsync(Uri uri, CancellationToken cancellationToken)
            => throw new InvalidOperationException("Self-update recovery never downloads payloads.");
    }
}

public sealed class LiveSelfUpdateConfirmationProbe : ISelfUpdateConfirmationProbe
{
    public bool IsConfirmed(string launcherRoot, SelfUpdateJournal journal)
        => SelfUpdateStore.IsConfirmed(launcherRoot, journal);
}

/// <summary>
/// A null result from Process.Start becomes an IOException, which ApplyAsync's rollback filter
/// catches. Disposing the Process object releases only the handle, not the started launcher.
/// </summary>
public sealed class DefaultSelfUpdateProcessStarter : ISelfUpdateProcessStarter
{
    public void Start(ProcessStartInfo startInfo)
    {
        using Process process = Process.Start(startInfo) ?? throw new IOException("Stable launcher entry did not restart.");
    }
}

/// <summary>
/// Persists, per scope, the highest signed sequence seen and the descriptor hash bound to it, so
/// older or conflicting metadata is refused.
/// </summary>
public sealed class SequenceStore
{
    private const int MaxStateBytes = 64 * 1024;
    private readonly string _path;

    public SequenceStore(string path)
    {
        _path = Path.GetFullPath(path ?? throw new ArgumentNullException(nameof(path)));
    }

    /// <summary>
    /// The ".lock" file, opened with FileShare.None, serializes updates across processes, and a
    /// concurrent opener gets an IOException. With 5/h1 stored, sequence 4 throws, 5/h1 returns
    /// without writing, 5/h2 throws, and 6 is stored.
    /// </summary>
    public void Observe(string scope, long sequence, string descriptorSha256)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        using var managementLock = new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Dictionary<string, SequenceObservation> observations = Read();

        if (observations.TryGetValue(scope, out SequenceObservation? existing)) {
            if (sequence < existing.Sequence) {
                throw new InvalidDataException("Signed metadata sequence is lower than the highest observed sequence.");
            }

            if (sequence == existing.Sequence) {
                if (!StringComparer.Ordinal.Equals(descriptorSha256, existing.DescriptorSha256)) {
                    throw new InvalidDataException("A different descriptor reused an observed sequence.");
                }

                return;
            }
        }

        observations[scope] = new SequenceObservation {
            Sequence = sequence,
            DescriptorSha256 = descriptorSha256
        };

        // The size is checked before writing, so the file never grows past the bound that Read
        // enforces.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(observations, StrictJson.Options);
        if (bytes.Length > MaxStateBytes) {
            throw new InvalidDataException("Sequence state exceeds its bound.");
        }

        // The new state is written to a uniquely named file, flushed to disk and moved over the
        // old file. Readers therefore see either the whole old state or the whole new state. The
        // finally block removes the temporary file if the move did not happen.
        string temporaryPath = _path + ".pending-" + Guid.NewGuid().ToString("N");
        try {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally {
            if (File.Exists(temporaryPath)) {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// A missing file means nothing has been observed yet. An empty file, or one over 64 KiB, is
    /// rejected instead of being treated as empty.
    /// </summary>
    private Dictionary<string, SequenceObservation> Read()
    {
        if (!File.Exists(_path)) {
            return new Dictionary<string, SequenceObservation>(StringComparer.Ordinal);
        }

        FileInfo info = new(_path);
        if (info.Length <= 0 || info.Length > MaxStateBytes) {
            throw new InvalidDataException("Sequence state is empty or exceeds its bound.");
        }

        var observations = StrictJson.Parse<Dictionary<string, SequenceObservation>>(File.ReadAllBytes(_path));
        foreach (KeyValuePair<string, SequenceObservation> entry in observations)
        {
            // Every entry must have a 1 to 64 character scope, a sequence of at least 1 and a
            // valid SHA-256 descriptor hash. One bad entry rejects the whole state.
            if (entry.Key.Length is < 1 or > 64 || entry.Value is null || entry.Value.Sequence < 1 || !ContractValidator.IsSha256(entry.Value.DescriptorSha256)) {
                throw new InvalidDataException("Sequence state is invalid.");
            }
        }

        // The dictionary is rebuilt with an explicitly ordinal comparer to match the lookups in
        // Observe.
        return new Dictionary<string, SequenceObservation>(observations, StringComparer.Ordinal);
    }

    public sealed class SequenceObservation
    {
        public long Sequence { get; set; }
        public string DescriptorSha256 { get; set; } = "";
    }
}

internal static class StrictJson
{
    /// <summary>
    /// Property names are case-sensitive. Comments and trailing commas are refused, nesting is
    /// limited to 16 levels, and unknown members cause a failure.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new() {
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Duplicate names are scanned by a separate reader pass before deserializing. A literal null
    /// document is rejected. JsonException is rethrown as InvalidDataException, so callers handle a
    /// single exception type.
    /// </summary>
    internal static T Parse<T>(ReadOnlySpan<byte> bytes)
    {
        RejectDuplicateProperties(bytes);
        try {
            return JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new InvalidDataException("Metadata document is null.");
        }
        catch (JsonException ex) {
            throw new InvalidDataException("Metadata JSON is invalid or unsupported.", ex);
        }
    }

    /// <summary>
    /// Keeps one name set per open object and a null placeholder per array. Names are compared
    /// ordinally within their own object: {"a":1,"b":{"a":2}} passes, while {"a":1,"a":2} throws,
    /// and "a" and "A" count as distinct.
    /// </summary>
    private static void RejectDuplicateProperties(ReadOnlySpan<byte> bytes)
    {
        try {
            var reader = new Utf8JsonReader(bytes, new JsonReaderOptions {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16
            });

            var objects = new Stack<HashSet<string>?>();
            while (reader.Read()) {
                switch (reader.TokenType) {
                case JsonTokenType.StartObject:
                    objects.Push(new HashSet<string>(StringComparer.Ordinal));
                    break;
                case JsonTokenType.StartArray:
                    objects.Push(null);
                    break;
                case JsonTokenType.EndObject:
                case JsonTokenType.EndArray:
                    objects.Pop();
                    break;
                case JsonTokenType.PropertyName:
                    HashSet<string> properties = objects.Peek() ?? throw new InvalidDataException("Invalid JSON property placement.");
                    if (!properties.Add(reader.GetString()!)) {
                        throw new InvalidDataException("Duplicate JSON property is forbidden.");
                    }
                    break;
                }
            }
        }
        catch (JsonException ex) {
            throw new InvalidDataException("Metadata JSON is invalid.", ex);
        }
    }
}
