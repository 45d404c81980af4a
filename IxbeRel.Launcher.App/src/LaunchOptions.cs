/*
 * Turns command-line switches into an immutable set of launcher settings, then uses those settings
 * to fetch update-discovery bytes and to build the update download source. Parse walks the
 * arguments once and validates how they combine. It then fills unset folders and discovery URLs
 * with defaults and returns a LaunchOptions. ReadDiscoveryAsync picks the local-file or HTTPS
 * route from the parsed fields. Both routes enforce a byte ceiling through the two bounded readers
 * at the end.
 */
using System.Net.Http;

using IxbeRel.Launcher.Core;

namespace IxbeRel.Launcher;

/// <summary>
/// Positional record: Parse fills every constructor parameter, while the three init-only properties
/// below are left for callers to set.
/// </summary>
public sealed record LaunchOptions(
    string DescriptorPath,
    string SignaturePath,
    string SequencePath,
    string InstallationRoot,
    string GameUserDirectory,
    string LauncherRoot,
    bool UseSyntheticTestTrust,
    int? SmokeCloseMilliseconds,
    string? SyntheticPayloadRoot,
    string? SmokeAction,
    int SyntheticPayloadDelayMilliseconds,
    string? LauncherDiscoveryPath,
    string? LauncherDiscoverySignaturePath,
    Uri? LauncherDiscoveryUrl,
    Uri? LauncherDiscoverySignatureUrl,
    string? LauncherFixtureRoot,
    string? SelfUpdateTransaction,
    bool SmokePlay)
{
    /// <summary>
    /// Parse never assigns this, so it stays null unless set through an object initializer or
    /// with-expression.
    /// </summary>
    public string? StartupBlocker { get; init; }

    public string? StartupConfirmationTransaction { get; init; }

    public bool ExitAfterSelfUpdateHandoff { get; init; }

    /// <summary>
    /// True if either the local or the HTTPS discovery source is set; Parse's defaulting makes the
    /// HTTPS one present whenever no other discovery input exists.
    /// </summary>
    public bool HasLauncherDiscovery => LauncherDiscoveryPath is not null || LauncherDiscoveryUrl is not null;

    public string CurrentLauncherVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? ReleaseContract.CurrentLauncherVersion;

    public static LaunchOptions Parse(IEnumerable<string> arguments)
    {
        // These locals mirror the record parameters; those whose switches throw below keep their
        // initial values.
        string? descriptor = null, signature = null, sequence = null, installation = null, user = null, root = null;
        bool synthetic = false;
        int? smoke = null;
        string? fixtureRoot = null, smokeAction = null, launcherDiscovery = null, launcherDiscoverySignature = null;
        string? fixtureLauncher = null, transaction = null;
        bool smokePlay = false;
        int payloadDelay = 0;
        Uri? launcherDiscoveryUrl = null, launcherDiscoverySignatureUrl = null;
        foreach (string argument in arguments)
        {
            // Each slice index equals its prefix length ("--descriptor=" is 13 characters), and
            // prefixes are matched ordinally, first match wins. Paths are made absolute against
            // the current directory, and an empty value makes GetFullPath throw ArgumentException.
            // The transaction value is kept verbatim. A delay or close time that fails to parse or
            // is out of range falls through to the final branch, so "--smoke-close-ms=50" throws
            // as an unsupported argument.
            if (argument.StartsWith("--descriptor=", StringComparison.Ordinal)) descriptor = Path.GetFullPath(argument[13..]);
            else if (argument.StartsWith("--signature=", StringComparison.Ordinal)) signature = Path.GetFullPath(argument[12..]);
            else if (argument.StartsWith("--sequence-store=", StringComparison.Ordinal)) sequence = Path.GetFullPath(argument[17..]);
            else if (argument.StartsWith("--installation-root=", StringComparison.Ordinal)) installation = Path.GetFullPath(argument[20..]);
            else if (argument.StartsWith("--launcher-root=", StringComparison.Ordinal)) throw new ArgumentException("Launcher root override is not compiled into this launcher.");
            else if (argument.StartsWith("--game-user-dir=", StringComparison.Ordinal)) throw new ArgumentException("Game user-directory override is not compiled into this launcher.");
            else if (argument == "--synthetic-test-trust") throw new ArgumentException("Synthetic test trust is not compiled into this launcher.");
            else if (argument.StartsWith("--synthetic-payload-root=", StringComparison.Ordinal)) throw new ArgumentException("Synthetic payload input is not compiled into this launcher.");
            else if (argument.StartsWith("--launcher-discovery=", StringComparison.Ordinal)) throw new ArgumentException("Local discovery input is not compiled into this launcher.");
            else if (argument.StartsWith("--launcher-discovery-signature=", StringComparison.Ordinal)) throw new ArgumentException("Local discovery signature input is not compiled into this launcher.");
            else if (argument.StartsWith("--launcher-fixture-root=", StringComparison.Ordinal)) throw new ArgumentException("Local launcher payload input is not compiled into this launcher.");
            else if (argument.StartsWith("--launcher-discovery-url=", StringComparison.Ordinal)) launcherDiscoveryUrl = ParseHttps(argument[25..]);
            else if (argument.StartsWith("--launcher-discovery-signature-url=", StringComparison.Ordinal)) launcherDiscoverySignatureUrl = ParseHttps(argument[35..]);
            else if (argument.StartsWith("--self-update-transaction=", StringComparison.Ordinal)) transaction = argument[26..];
            else if (argument.StartsWith("--l2-smoke-action=", StringComparison.Ordinal)) throw new ArgumentException("L2 smoke actions are not compiled into this launcher.");
            else if (argument == "--l4-smoke-play") throw new ArgumentException("L4 smoke Play is not compiled into this launcher.");
            else if (argument.StartsWith("--synthetic-payload-delay-ms=", StringComparison.Ordinal) &&
                int.TryParse(argument[29..], out int parsedDelay) && parsedDelay is >= 0 and <= 10000) throw new ArgumentException("Synthetic payload delay is not compiled into this launcher.");
            else if (argument.StartsWith("--smoke-close-ms=", StringComparison.Ordinal) &&
                int.TryParse(argument[17..], out int parsed) && parsed is >= 100 and <= 30000) smoke = parsed;
            else throw new ArgumentException($"Unsupported launcher argument: {argument}");
        }
        // The is-tests bind tighter than !=, so this throws when exactly one of descriptor and
        // signature is given.
        if (descriptor is null != signature is null) throw new ArgumentException("Descriptor and signature must be supplied together.");
        // Requires each pair complete and forbids local and HTTPS discovery together, e.g. a lone
        // --launcher-discovery-url is rejected.
        if ((launcherDiscovery is null != launcherDiscoverySignature is null) || (launcherDiscoveryUrl is null != launcherDiscoverySignatureUrl is null) ||
            (launcherDiscovery is not null && launcherDiscoveryUrl is not null))
            throw new ArgumentException("Launcher discovery and signature inputs must be one complete local or HTTPS pair.");
        // Unset folders default under the per-user local or roaming application-data folders.
        sequence ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "X-Furia", "launcher", "observed-sequences.json");
        root ??= DeriveLauncherRoot();
        installation ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "X-Furia", "launcher", "game");
        user ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "X-Furia", "X-Furia", "X-Furia");
        // Beyond the switch guards, these checks enforce how smoke, fixture and discovery inputs
        // must combine.
        if (smokeAction is not null && smokeAction is not ("install" or "repair" or "cancel"))
            throw new ArgumentException("Unsupported L2 smoke action.");
        if ((fixtureRoot is not null || smokeAction is not null || payloadDelay != 0) &&
            (!synthetic || fixtureRoot is null || descriptor is null))
            throw new ArgumentException("L2 smoke inputs require synthetic trust, payload, descriptor, and signature.");
        if (smokePlay && (!synthetic || smokeAction != "install" || descriptor is null || fixtureRoot is null))
            throw new ArgumentException("L4 smoke Play requires synthetic trust and the complete local install flow.");
        if ((fixtureLauncher is not null || launcherDiscovery is not null) && (!synthetic || fixtureLauncher is null || launcherDiscovery is null))
            throw new ArgumentException("Local launcher discovery requires synthetic trust and a fixture root.");
        // With no discovery input given, both URLs fall back to a fixed stable-channel HTTPS pair.
        if (!synthetic && launcherDiscovery is null && launcherDiscoveryUrl is null)
        {
            launcherDiscoveryUrl = new Uri("https://updates.launcher-host.example/downloads/launcher/stable/launcher-discovery.json");
            launcherDiscoverySignatureUrl = new Uri("https://updates.launcher-host.example/downloads/launcher/stable/launcher-discovery.sig");
        }
        // Arguments follow the record's positional order: fixtureRoot feeds SyntheticPayloadRoot
        // and fixtureLauncher feeds LauncherFixtureRoot.
        return new LaunchOptions(descriptor, signature, sequence, installation, user, root, synthetic, smoke, fixtureRoot, smokeAction,
            payloadDelay, launcherDiscovery, launcherDiscoverySignature, launcherDiscoveryUrl, launcherDiscoverySignatureUrl, fixtureLauncher, transaction, smokePlay);
    }

    /// <summary>
    /// Returns owner trust without consulting any parsed field.
    /// </summary>
    public TrustPolicy ResolveTrust() => TrustPolicy.ForOwner();

    /// <summary>
    /// Discovery data is capped at 4 MiB and its signature at 256 bytes on both routes. Without a
    /// local path, both URLs are dereferenced unchecked, so callers need the HTTPS pair set.
    /// </summary>
    public async Task<(byte[] Discovery, byte[] Signature)> ReadDiscoveryAsync()
    {
        if (LauncherDiscoveryPath is not null)
        {
            byte[] discovery = await ReadBoundedFileAsync(LauncherDiscoveryPath, ReleaseContract.MaxMetadataBytes);
            byte[] signature = await ReadBoundedFileAsync(LauncherDiscoverySignaturePath, ReleaseContract.MaxSignatureBytes);
            return (discovery, signature);
        }
        // One source serves both downloads and is disposed once both are read.
        using var source = new HttpReleasePayloadSource();
        byte[] remote = await ReadBoundedUriAsync(source, LauncherDiscoveryUrl!, ReleaseContract.MaxMetadataBytes);
        byte[] remoteSignature = await ReadBoundedUriAsync(source, LauncherDiscoverySignatureUrl!, ReleaseContract.MaxSignatureBytes);
        return (remote, remoteSignature);
    }

    /// <summary>
    /// The same object comes back twice; the caller owns disposal through the out parameter.
    /// </summary>
    public IReleasePayloadSource CreateLauncherSource(out IDisposable disposable)
    {
        var http = new HttpReleasePayloadSource();
        disposable = http;
        return http;
    }

    /// <summary>
    /// For a base directory &lt;root&gt;\applications\&lt;version&gt;\, the parent name matches
    /// case-insensitively and &lt;root&gt; is returned. Otherwise the base directory itself is
    /// used.
    /// </summary>
    private static string DeriveLauncherRoot()
    {
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        if (current.Parent?.Name.Equals("applications", StringComparison.OrdinalIgnoreCase) == true &&
            current.Parent.Parent is not null)
            return current.Parent.Parent.FullName;
        return AppContext.BaseDirectory;
    }

    private static Uri ParseHttps(string value)
    {
        // Rejects relative URIs, any non-HTTPS scheme, embedded user info such as user:pass@ and
        // any fragment; a query string is allowed.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? parsed) || parsed.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Fragment))
            throw new ArgumentException("Launcher discovery URL must be HTTPS without credentials or fragment.");
        return parsed;
    }

    private static async Task<byte[]> ReadBoundedFileAsync(string? path, int maximum)
    {
        // Size is checked from file metadata before reading, so a zero-length or over-limit file
        // is never loaded.
        var file = new FileInfo(path!);
        if (!file.Exists || file.Length <= 0 || file.Length > maximum)
            throw new InvalidDataException("Local metadata input is missing, empty, or too large.");
        return await File.ReadAllBytesAsync(path!);
    }

    /// <summary>
    /// Streams in 32 KiB chunks and checks the running total before each write, so at most the
    /// maximum is buffered. With a 256-byte cap, a 257th byte throws while exactly 256 bytes pass.
    /// No cancellation is possible.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedUriAsync(IReleasePayloadSource source, Uri uri, int maximum)
    {
        await using Stream input = await source.OpenReadAsync(uri, CancellationToken.None);
        using var output = new MemoryStream();
        byte[] buffer = new byte[32 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            if (output.Length + read > maximum) throw new InvalidDataException("Remote discovery input exceeds its bound.");
            output.Write(buffer, 0, read);
        }
        // An empty response is rejected, just as an empty local file is.
        if (output.Length == 0) throw new InvalidDataException("Remote discovery input is empty.");
        return output.ToArray();
    }
}
