/*
 * Shared constants and contracts for releases and installs. They cover size, count and path limits
 * for release metadata and files, install concurrency and retention caps, and enums for launcher,
 * activation and self-update states. Two interfaces provide hooks for starting a process and for
 * checking self-update confirmation.
 */
namespace IxbeRel.Launcher.Core;

public static class ReleaseContract
{
    public const int FormatVersion = 1;
    public const int DiscoveryFormatVersion = 1;
    /// <summary>
    /// This is 4 MiB, or 4,194,304 bytes.
    /// </summary>
    public const int MaxMetadataBytes = 4 * 1024 * 1024;
    public const int MaxSignatureBytes = 256;
    public const int MaxFiles = 20_000;
    /// <summary>
    /// The L suffix keeps the product in long, since 16 GiB is 17,179,869,184 and beyond the int
    /// range.
    /// </summary>
    public const long MaxFileBytes = 16L * 1024 * 1024 * 1024;
    /// <summary>
    /// This is 64 GiB, equal to four files of the maximum size.
    /// </summary>
    public const long MaxReleaseBytes = 64L * 1024 * 1024 * 1024;
    /// <summary>
    /// Counted in UTF-8 bytes, so a non-ASCII character uses more than one byte of this limit.
    /// </summary>
    public const int MaxPathUtf8Bytes = 240;
    public const int MaxUrlCharacters = 2048;
    public const string Platform = "windows-x64";
    public const string SignatureAlgorithm = "ecdsa-p256-sha256";
    public const string CurrentLauncherVersion = "1.0.0";
    public const string OldestSupportedLauncherVersion = "1.0.0";
    public const int MaximumCompatibilityBridgeHops = 1;
    public const string StableEntryPoint = "IxbeRel.Launcher.exe";
    public const string ApplicationEntryPoint = "IxbeRel.Launcher.App.exe";
    public const string HelperEntryPoint = "IxbeRel.Launcher.Helper.exe";
}

public static class InstallationLimits
{
    public const int MaxConcurrency = 8;
    public const int MaxRetries = 5;
    public const int MaxRetainedGenerations = 2;
    public const int MaxRetainedStagingTrees = 2;
    public const int MaxStateBytes = 1024 * 1024;
    /// <summary>
    /// This is 1 MiB, or 1,048,576 bytes.
    /// </summary>
    public const long DiskSafetyBytes = 1024L * 1024;
    /// <summary>
    /// This is 64 KiB, or 65,536 bytes.
    /// </summary>
    public const long ConservativeAllocationUnitBytes = 64L * 1024;
}

public enum LauncherState
{
    NotInstalled,
    Checking,
    UpdateAvailable,
    Downloading,
    Verifying,
    Ready,
    Error
}

public enum ActivationCheckpoint
{
    /// <summary>
    /// Declaration order gives the values 0 to 4, from StagingComplete through
    /// StableStatePersisted.
    /// </summary>
    StagingComplete,
    ActivatingStatePersisted,
    CandidateReceiptPersisted,
    GenerationPromoted,
    StableStatePersisted
}

public enum ActivationPhase
{
    Stable,
    Activating
}

public enum SelfUpdateDisposition
{
    NoUpdate,
    RestartRequired,
    DeferredGameRunning,
    Blocked
}

public enum SelfUpdatePhase
{
    Prepared,
    AwaitingConfirmation,
    Failed,
    AwaitingRestart
}

public interface ISelfUpdateProcessStarter
{
    void Start(System.Diagnostics.ProcessStartInfo startInfo);
}

public interface ISelfUpdateConfirmationProbe
{
    bool IsConfirmed(string launcherRoot, SelfUpdateJournal journal);
}
