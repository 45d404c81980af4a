/*
 * Starts the launcher app as a console program. Main parses the switches and holds the
 * single-instance lease while the app runs. A restart that carries a self-update transaction
 * confirms startup for the helper; otherwise the signed discovery pair is read and the self-update
 * check runs, handing off to the old generation's helper when a restart is required. The game is
 * then installed or repaired from a given descriptor, and the Play check is reported. Each step
 * prints its outcome; a failed step is printed and the app goes on. Exit codes are 0 closed or
 * handed off, 2 a refused switch, and 3 another instance running.
 */
using System.Diagnostics;
using IxbeRel.Launcher.Core;

namespace IxbeRel.Launcher;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        LaunchOptions options;
        try
        {
            options = LaunchOptions.Parse(args);
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 2;
        }
        LauncherInstanceLease lease;
        try
        {
            lease = LauncherInstanceLease.Acquire(options.LauncherRoot);
        }
        catch (IOException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 3;
        }
        using (lease)
        {
            // The helper completes a confirmed transaction, so that run skips the self-update
            // check.
            if (options.SelfUpdateTransaction is { } transaction)
            {
                await ReportAsync("Startup confirmation", () =>
                {
                    SelfUpdateStore.ConfirmStartup(options.LauncherRoot, transaction);
                    options = options with { StartupConfirmationTransaction = transaction };
                    Console.WriteLine("Startup confirmed for self-update transaction " + transaction + ".");
                    return Task.CompletedTask;
                });
            }
            else if (options.HasLauncherDiscovery)
            {
                await ReportAsync("Self-update check", async () => options = await CheckForSelfUpdateAsync(options, args));
                if (options.ExitAfterSelfUpdateHandoff) return 0;
            }
            using var payloads = new HttpReleasePayloadSource();
            var installer = new ReleaseInstaller(options.InstallationRoot, options.ResolveTrust(), payloads, currentLauncherVersion: options.CurrentLauncherVersion);
            if (options.DescriptorPath is not null) await ReportAsync("Install", () => InstallAsync(options, installer));
            await ReportAsync("Play check", async () =>
            {
                var play = await installer.CheckForPlayAsync();
                Console.WriteLine(play.Active is null ? "Play: no verified game generation is installed." : "Play: ready with generation " + play.Active.GenerationId + ".");
                foreach (var warning in play.Warnings) Console.WriteLine("Warning: " + warning);
            });
            if (options.SmokeCloseMilliseconds is int closeAfter) await Task.Delay(closeAfter);
            else
            {
                Console.WriteLine("Press Enter to close.");
                Console.ReadLine();
            }
            return 0;
        }
    }

    /// <summary>
    /// Restart arguments are the app's own, less any --self-update- switch, which the journal
    /// refuses. RestartRequired starts the helper with the transaction and marks the hand-off;
    /// Blocked keeps its message as the startup blocker.
    /// </summary>
    private static async Task<LaunchOptions> CheckForSelfUpdateAsync(LaunchOptions options, string[] args)
    {
        var (discovery, signature) = await options.ReadDiscoveryAsync();
        var source = options.CreateLauncherSource(out var disposable);
        using (disposable)
        {
            var restartArguments = args.Where(argument => !argument.StartsWith("--self-update-", StringComparison.Ordinal)).ToList();
            var result = await new SelfUpdateCoordinator(options.LauncherRoot, options.InstallationRoot, options.ResolveTrust(), options.CurrentLauncherVersion, options.SequencePath, source)
                .CheckAsync(discovery, signature, restartArguments);
            Console.WriteLine("Self-update: " + result.Disposition + ". " + result.Message);
            if (result.Disposition == SelfUpdateDisposition.Blocked) return options with { StartupBlocker = result.Message };
            if (result.Disposition != SelfUpdateDisposition.RestartRequired) return options;
            var start = new ProcessStartInfo(result.HelperPath!) { UseShellExecute = false };
            start.ArgumentList.Add("--transaction=" + result.TransactionId);
            using var helper = Process.Start(start) ?? throw new IOException("The self-update helper did not start.");
            return options with { ExitAfterSelfUpdateHandoff = true };
        }
    }

    /// <summary>
    /// Verifies the descriptor as a game release, then installs or repairs it into the
    /// installation root, printing progress and the result.
    /// </summary>
    private static async Task InstallAsync(LaunchOptions options, ReleaseInstaller installer)
    {
        byte[] descriptor = await File.ReadAllBytesAsync(options.DescriptorPath);
        byte[] signature = await File.ReadAllBytesAsync(options.SignaturePath);
        var verified = new ContractValidator(options.ResolveTrust(), new SequenceStore(options.SequencePath), options.CurrentLauncherVersion)
            .VerifyRelease(descriptor, signature, DateTimeOffset.UtcNow, "game");
        var progress = new Progress<InstallProgress>(step =>
            Console.WriteLine($"  {step.CompletedFiles}/{step.TotalFiles} files, {step.CompletedBytes}/{step.TotalBytes} bytes: {step.CurrentPath}"));
        var result = await installer.InstallOrRepairAsync(new SignedRelease(verified, descriptor, signature), progress);
        Console.WriteLine($"Installed generation {result.Active.GenerationId}: {result.PayloadBytes} bytes downloaded, {result.ReusedBytes} bytes reused.");
        foreach (var warning in result.Warnings) Console.WriteLine("Warning: " + warning);
    }

    private static async Task ReportAsync(string step, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            Console.WriteLine(step + " failed: " + exception.Message);
        }
    }
}
