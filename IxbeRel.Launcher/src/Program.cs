/*
 * Verifies the launcher generation that the self-update store marks as active and, when
 * verification succeeds, starts the app executable from that verified root with the caller's
 * arguments. Main reads the pointer and passes its active generation to ReleaseInstaller, whose
 * payload source throws on any download. It then checks the journal to forward a transaction
 * that awaits startup confirmation. Any exception ends with exit code 21; a successful start
 * returns 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IxbeRel.Launcher.Core;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            var launcherRoot = Path.GetFullPath(AppContext.BaseDirectory);
            foreach (var arg in args)
            {
                if (arg == "--synthetic-test-trust")
                {
                    return 20;
                }
            }

            var trust = TrustPolicy.ForOwner();
            var launcherVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? ReleaseContract.CurrentLauncherVersion;
            var pointer = SelfUpdateStore.ReadPublicEntry(launcherRoot);
            // A null result is treated as rejection, and the catch turns the throw into exit code
            // 21.
            var verified = await new ReleaseInstaller(
                    launcherRoot,
                    trust,
                    new BootstrapPayloadSource(),
                    null,
                    targetType: "launcher",
                    currentLauncherVersion: launcherVersion)
                .VerifyGenerationAsync(pointer.ActiveGeneration)
                ?? throw new InvalidDataException("Stable launcher entry rejected the active signed generation.");
            var executable = Path.Combine(verified.RootPath, ReleaseContract.ApplicationEntryPoint);
            var forwarded = args.ToList();
            // A transaction argument already supplied by the caller is kept as is, so the
            // journal's id is never added a second time.
            if (!forwarded.Any(argument => argument.StartsWith(
                    "--self-update-transaction=",
                    StringComparison.Ordinal)))
            {
                var journal = SelfUpdateStore.ReadJournal(launcherRoot);
                // The id is forwarded only when the journal's candidate is exactly the generation
                // just verified, compared ordinally.
                if (journal is not null
                    && journal.Phase == SelfUpdatePhase.AwaitingConfirmation
                    && string.Equals(
                        journal.CandidateGeneration,
                        pointer.ActiveGeneration,
                        StringComparison.Ordinal))
                {
                    forwarded.Add("--self-update-transaction=" + journal.TransactionId);
                }
            }
            var info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = verified.RootPath,
                UseShellExecute = false
            };
            // ArgumentList passes each argument separately, so values with spaces keep their
            // boundaries.
            foreach (var argument in forwarded)
            {
                info.ArgumentList.Add(argument);
            }
            // Disposing releases only this process handle; the started app keeps running.
            using var launched = System.Diagnostics.Process.Start(info)
                ?? throw new IOException("Verified launcher application did not start.");
            return 0;
        }
        catch
        {
            return 21;
        }
    }
}

internal sealed class BootstrapPayloadSource : IReleasePayloadSource
{
    /// <summary>
    /// Verification gets no way to fetch payloads; any such call throws here instead.
    /// </summary>
    public Task<Stream> OpenReadAsync(Uri uri, CancellationToken cancellationToken)
    {
        throw new InvalidOperationException("Bootstrap verification never downloads payloads.");
    }
}
