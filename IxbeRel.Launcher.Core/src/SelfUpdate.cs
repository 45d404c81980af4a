/*
 * Defines the self-update state kept on disk and the operations on it: a journal for the pending
 * transaction, a public entry naming the active launcher generation, and a startup confirmation
 * file. All these files sit in a "state" directory under the launcher root, and StateRoot checks
 * that directory for reparse points on every call. Every read is capped at 1 MiB, parsed strictly
 * and validated; every write is validated and then written through WriteDurable. ConfirmStartup
 * accepts only a journal in the AwaitingConfirmation phase with a matching transaction id.
 * ClearJournal deletes the journal only while its id still matches. LauncherInstanceLease holds an
 * exclusive handle on a lock file in the same directory.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxbeRel.Launcher.Core;

public static class SelfUpdateLimits
{
    /// <summary>
    /// Validate rejects a journal with Attempts outside 0..2 on both read and write, so a journal
    /// with Attempts of 3 can never be stored.
    /// </summary>
    public const int MaxAttempts = 2;
    public const int MaxRestartArguments = 32;
    public const int MaxRestartArgumentCharacters = 2048;
    public static readonly TimeSpan OwnerExitTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan StartupConfirmationTimeout = TimeSpan.FromSeconds(15);
}

/// <summary>
/// Serialized with fixed property names. ReadJournal and WriteJournal only ever pass an instance
/// that has gone through Validate.
/// </summary>
public sealed class SelfUpdateJournal
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("phase")] public SelfUpdatePhase Phase { get; set; }
    [JsonPropertyName("transactionId")] public string TransactionId { get; set; } = "";
    [JsonPropertyName("candidateGeneration")] public string CandidateGeneration { get; set; } = "";
    [JsonPropertyName("candidateDescriptorSha256")] public string CandidateDescriptorSha256 { get; set; } = "";
    /// <summary>
    /// May be null; a value that is present must still pass the generation format check.
    /// </summary>
    [JsonPropertyName("priorGeneration")] public string? PriorGeneration { get; set; }
    [JsonPropertyName("gameRoot")] public string GameRoot { get; set; } = "";
    [JsonPropertyName("attempts")] public int Attempts { get; set; }
    /// <summary>
    /// Validate requires only a value of zero or more, so 0 is accepted.
    /// </summary>
    [JsonPropertyName("ownerProcessId")] public int OwnerProcessId { get; set; }
    [JsonPropertyName("ownerProcessStartUtcTicks")] public long OwnerProcessStartUtcTicks { get; set; }
    [JsonPropertyName("confirmationToken")] public string ConfirmationToken { get; set; } = "";
    [JsonPropertyName("restartArguments")] public List<string> RestartArguments { get; set; } = new List<string>();
    [JsonPropertyName("lastError")] public string? LastError { get; set; }
}

public sealed class PublicEntryState
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("activeGeneration")] public string ActiveGeneration { get; set; } = "";
}

/// <summary>
/// Records which process confirmed startup. The process id is paired with its start time, because
/// process ids can be reused.
/// </summary>
public sealed class StartupConfirmation
{
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    [JsonPropertyName("candidateGeneration")] public string CandidateGeneration { get; set; } = "";
    [JsonPropertyName("candidateDescriptorSha256")] public string CandidateDescriptorSha256 { get; set; } = "";
    [JsonPropertyName("executablePath")] public string ExecutablePath { get; set; } = "";
    [JsonPropertyName("processId")] public int ProcessId { get; set; }
    [JsonPropertyName("processStartUtcTicks")] public long ProcessStartUtcTicks { get; set; }
}

public sealed record SelfUpdateCheckResult(
    SelfUpdateDisposition Disposition,
    string Message,
    string? TransactionId = null,
    string? HelperPath = null,
    long PayloadBytes = 0);

/// <summary>Serializes launcher ownership across normally resolved and transaction helper generations.</summary>
public sealed class LauncherInstanceLease : IDisposable
{
    /// <summary>
    /// The lock is this open handle, shared with nobody. It lasts until Dispose and is never
    /// written to.
    /// </summary>
    private readonly FileStream _stream;

    private LauncherInstanceLease(FileStream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// While another instance holds the file, a second open fails with IOException, which is
    /// wrapped with a clearer message. An InvalidDataException from StateRoot, raised for a reparse
    /// point, is not wrapped.
    /// </summary>
    public static LauncherInstanceLease Acquire(string launcherRoot)
    {
        string lockPath = Path.Combine(SelfUpdateStore.StateRoot(launcherRoot), "launcher-instance.lock");
        try
        {
            return new LauncherInstanceLease(new FileStream(
                lockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None));
        }
        catch (IOException cause)
        {
            throw new IOException("Another launcher instance or self-update helper is running.", cause);
        }
    }

    /// <summary>
    /// Tries again every 50 ms until the deadline. Once the deadline has passed, the exception
    /// filter is false and the IOException reaches the caller; a 30-second timeout allows about 600
    /// tries. Cancellation is checked before each try and during each delay.
    /// </summary>
    internal static async Task<LauncherInstanceLease> AcquireAsync(
        string launcherRoot,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return Acquire(launcherRoot);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(50, cancellationToken);
            }
        }
    }

    public void Dispose()
    {
        _stream.Dispose();
    }
}

public static class SelfUpdateStore
{
    /// <summary>
    /// Creates and checks both the launcher root and its "state" child on every call, so every path
    /// built from it has been checked again.
    /// </summary>
    public static string StateRoot(string launcherRoot)
    {
        string full = Path.GetFullPath(launcherRoot);
        SafeFileSystem.EnsureOwnedRoot(full);
        string result = Path.Combine(full, "state");
        SafeFileSystem.EnsureOwnedRoot(result);
        return result;
    }

    public static string JournalPath(string launcherRoot)
    {
        return Path.Combine(StateRoot(launcherRoot), "self-update.json");
    }

    public static string PublicEntryPath(string launcherRoot)
    {
        return Path.Combine(StateRoot(launcherRoot), "public-entry.json");
    }

    public static string ConfirmationPath(string launcherRoot, string transactionId)
    {
        // The id is checked before it becomes part of the file name, so only ASCII letters and
        // digits reach it.
        RequireIdentifier(transactionId, "transaction");
        return Path.Combine(StateRoot(launcherRoot), "confirm-" + transactionId + ".ready");
    }

    /// <summary>
    /// A missing journal returns null, meaning no transaction is pending. A file that exists but is
    /// empty or larger than InstallationLimits.MaxStateBytes (1,048,576) bytes throws.
    /// </summary>
    public static SelfUpdateJournal? ReadJournal(string launcherRoot)
    {
        string path = JournalPath(launcherRoot);
        if (!File.Exists(path))
        {
            return null;
        }
        var info = new FileInfo(path);
        if (info.Length <= 0 || info.Length > InstallationLimits.MaxStateBytes)
        {
            throw new InvalidDataException("Self-update journal is invalid.");
        }
        SelfUpdateJournal journal = StrictJson.Parse<SelfUpdateJournal>(File.ReadAllBytes(path));
        Validate(journal);
        return journal;
    }

    /// <summary>
    /// Unlike the journal, a missing entry file is an error, because an active generation must
    /// always be recorded.
    /// </summary>
    public static PublicEntryState ReadPublicEntry(string launcherRoot)
    {
        string path = PublicEntryPath(launcherRoot);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > InstallationLimits.MaxStateBytes)
        {
            throw new InvalidDataException("Stable launcher entry state is missing or invalid.");
        }
        PublicEntryState state = StrictJson.Parse<PublicEntryState>(File.ReadAllBytes(path));
        if (state.SchemaVersion != 1)
        {
            throw new InvalidDataException("Stable launcher entry state version is unsupported.");
        }
        RequireGeneration(state.ActiveGeneration);
        return state;
    }

    public static void WriteJournal(string launcherRoot, SelfUpdateJournal journal)
    {
        // Validation comes before the write, so an invalid journal never reaches disk.
        Validate(journal);
        SafeFileSystem.WriteDurable(JournalPath(launcherRoot),
            JsonSerializer.SerializeToUtf8Bytes(journal, StrictJson.Options));
    }

    public static void WritePublicEntry(string launcherRoot, string generation)
    {
        // Only ActiveGeneration is set; SchemaVersion keeps its default of 1, the only value
        // ReadPublicEntry accepts.
        RequireGeneration(generation);
        SafeFileSystem.WriteDurable(PublicEntryPath(launcherRoot),
            JsonSerializer.SerializeToUtf8Bytes(
                new PublicEntryState { ActiveGeneration = generation },
                StrictJson.Options));
    }

    public static void ClearJournal(string launcherRoot, string transactionId)
    {
        // Reading validates the current journal. If the journal is missing or belongs to another
        // transaction, this throws and leaves both files in place.
        SelfUpdateJournal? current = ReadJournal(launcherRoot);
        if (current is null || !StringComparer.Ordinal.Equals(current.TransactionId, transactionId))
        {
            throw new InvalidDataException("Self-update transaction changed before completion.");
        }
        // A failure to delete the journal reaches the caller, while the confirmation file is
        // removed on a best-effort basis.
        File.Delete(JournalPath(launcherRoot));
        TryDelete(ConfirmationPath(launcherRoot, transactionId));
    }

    public static void ConfirmStartup(string launcherRoot, string transactionId)
    {
        SelfUpdateJournal journal = ReadJournal(launcherRoot)
            ?? throw new InvalidDataException("Startup confirmation has no pending transaction.");
        // The journal must be waiting for confirmation and carry this exact transaction id, or
        // nothing is written.
        if (journal.Phase != SelfUpdatePhase.AwaitingConfirmation
            || !StringComparer.Ordinal.Equals(journal.TransactionId, transactionId))
        {
            throw new InvalidDataException("Startup confirmation does not match the pending transaction.");
        }
        using Process current = Process.GetCurrentProcess();
        var confirmation = new StartupConfirmation
        {
            Token = journal.ConfirmationToken,
            CandidateGeneration = journal.CandidateGeneration,
            CandidateDescriptorSha256 = journal.CandidateDescriptorSha256,
            ExecutablePath = Path.GetFullPath(Environment.ProcessPath
                ?? throw new InvalidDataException("Startup confirmation process path is unavailable.")),
            ProcessId = Environment.ProcessId,
            ProcessStartUtcTicks = current.StartTime.ToUniversalTime().Ticks
        };
        SafeFileSystem.WriteDurable(ConfirmationPath(launcherRoot, transactionId),
            JsonSerializer.SerializeToUtf8Bytes(confirmation, StrictJson.Options));
    }

    /// <summary>
    /// True only when the confirmation file exists within the MaxStateBytes bound, parses strictly,
    /// carries the journal's token, candidate generation and descriptor hash, and names a
    /// process that still runs with the recorded start time. Every failure reads as not confirmed.
    /// </summary>
    public static bool IsConfirmed(string launcherRoot, SelfUpdateJournal journal)
    {
        try
        {
            string path = ConfirmationPath(launcherRoot, journal.TransactionId);
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= 0 || info.Length > InstallationLimits.MaxStateBytes)
            {
                return false;
            }
            StartupConfirmation confirmation = StrictJson.Parse<StartupConfirmation>(File.ReadAllBytes(path));
            if (!StringComparer.Ordinal.Equals(confirmation.Token, journal.ConfirmationToken)
                || !StringComparer.Ordinal.Equals(confirmation.CandidateGeneration, journal.CandidateGeneration)
                || !StringComparer.Ordinal.Equals(confirmation.CandidateDescriptorSha256, journal.CandidateDescriptorSha256))
            {
                return false;
            }
            using Process process = Process.GetProcessById(confirmation.ProcessId);
            // Linux derives a start time from the boot time, which each process reads with a
            // few milliseconds of drift, so the recorded time need only match within a second.
            return !process.HasExited
                && Math.Abs(process.StartTime.ToUniversalTime().Ticks - confirmation.ProcessStartUtcTicks) < TimeSpan.TicksPerSecond;
        }
        catch (Exception cause) when (cause is IOException or InvalidDataException or ArgumentException
            or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static void Validate(SelfUpdateJournal value)
    {
        string full;
        try
        {
            // GetFullPath runs first so that malformed paths become InvalidDataException and do
            // not escape as other exception types.
            full = Path.GetFullPath(value.GameRoot);
        }
        catch (Exception cause)
            when (cause is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidDataException("Self-update game root is invalid.", cause);
        }
        // GameRoot must already be absolute and normalised. "C:\Games\..\Game" is fully qualified
        // but normalises to "C:\Game", so it is rejected.
        if (value.SchemaVersion != 1
            || !Enum.IsDefined(value.Phase)
            || value.Attempts is < 0 or > SelfUpdateLimits.MaxAttempts
            || value.OwnerProcessId < 0
            || !ContractValidator.IsSha256(value.CandidateDescriptorSha256)
            || string.IsNullOrWhiteSpace(value.GameRoot)
            || !Path.IsPathFullyQualified(value.GameRoot)
            || !StringComparer.OrdinalIgnoreCase.Equals(full, value.GameRoot))
        {
            throw new InvalidDataException("Self-update journal fields are invalid.");
        }
        RequireIdentifier(value.TransactionId, "transaction");
        RequireIdentifier(value.ConfirmationToken, "confirmation token");
        RequireGeneration(value.CandidateGeneration);
        if (value.PriorGeneration is not null)
        {
            RequireGeneration(value.PriorGeneration);
        }
        // At most 32 arguments, each at most 2048 characters, with no NUL. Any argument starting
        // with "--self-update-" is refused, so such a flag never appears among the stored
        // arguments.
        if (value.RestartArguments is null
            || value.RestartArguments.Count > SelfUpdateLimits.MaxRestartArguments
            || value.RestartArguments.Any(argument =>
                argument.Length > SelfUpdateLimits.MaxRestartArgumentCharacters
                || argument.IndexOf('\0') >= 0
                || argument.StartsWith("--self-update-", StringComparison.Ordinal)))
        {
            throw new InvalidDataException("Self-update restart arguments are invalid.");
        }
    }

    internal static void RequireGeneration(string value)
    {
        // Requires 12 to 96 characters from ASCII letters, digits, '-' and '_'; "build-a1" has 8
        // characters and is rejected.
        if (value.Length is < 12 or > 96
            || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            throw new InvalidDataException("Launcher generation identifier is invalid.");
        }
    }

    private static void RequireIdentifier(string value, string field)
    {
        // Requires 16 to 96 ASCII letters or digits only; a 32-character hex string passes, a
        // hyphenated string does not.
        if (value.Length is < 16 or > 96 || !value.All(char.IsAsciiLetterOrDigit))
        {
            throw new InvalidDataException("Self-update " + field + " identifier is invalid.");
        }
    }

    internal static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // The durable transaction phase, not transient helper scratch, determines recovery.
        }
    }
}
