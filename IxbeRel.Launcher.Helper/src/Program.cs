/*
 * Reads one --transaction= argument, takes the grandparent of the helper's folder (which must be
 * named applications) as the install root, and applies the self-update under the owner trust
 * policy. Exit codes are 0 applied, 33 not applied, 34 on exception, 35 bad layout, and 30–32
 * argument errors.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using IxbeRel.Launcher.Core;

/// <summary>
/// Represents the Program.
/// </summary>
internal class Program
{
    /// <summary>
    /// Main.
    /// </summary>
    /// <param name="args">The args.</param>
    /// <returns>A task.</returns>
    private static async Task<int> Main(string[] args)
    {
        string? transactionId = null;

        foreach (var arg in args)
        {
            if (arg.StartsWith("--transaction=", StringComparison.Ordinal))
            {
                // 14 is the length of the prefix, and a repeated flag keeps the last value.
                transactionId = arg.Substring(14);
            }
            else
            {
                // Any other argument stops parsing at once.
                if (arg == "--synthetic-test-trust")
                {
                    return 30;
                }

                return 31;
            }
        }

        if (transactionId is null)
        {
            return 32;
        }

        try
        {
            var helperDir = new DirectoryInfo(AppContext.BaseDirectory);
            var appsDir = helperDir.Parent;
            // null != true, so a missing parent also fails.
            if (appsDir?.Name.Equals("applications", StringComparison.OrdinalIgnoreCase) != true)
            {
                return 35;
            }

            var installRoot = appsDir.Parent?.FullName;
            if (installRoot is null)
            {
                return 35;
            }

            var trust = TrustPolicy.ForOwner();
            var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? ReleaseContract.CurrentLauncherVersion;
            var helper = new SelfUpdateHelper(installRoot, trust, null, appVersion, null);

            return await helper.ApplyAsync(transactionId).ConfigureAwait(false) ? 0 : 33;
        }
        catch
        {
            return 34;
        }
    }
}
