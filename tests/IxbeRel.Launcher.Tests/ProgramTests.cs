/*
 * The three built programs run as a user runs them, the app's switch refusals, and the HTTP
 * payload source the app downloads through.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IxbeRel.Launcher.Core;
using Xunit;

namespace IxbeRel.Launcher.Tests;

/// <summary>
/// The built executables are found next to the test project, so the app, entry and helper projects
/// must be built in the same configuration as the tests.
/// </summary>
public sealed class ProgramTests
{
    /// <summary>The build output folder of a numbered project, in this test build's configuration.</summary>
    private static string Output(string project)
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory);
        // The base directory ends in the configuration and framework folders; five levels up from
        // it is the folder that holds the project folders, and the same two folder names are then
        // added under the named project's bin folder.
        return Path.GetFullPath(Path.Combine(testOutput.FullName, "../../../../..", project, "bin", testOutput.Parent!.Name, testOutput.Name));
    }

    private static (int ExitCode, string Output) Run(string executable, params string[] arguments)
    {
        // Standard input is redirected and closed at once, so a program waiting for Enter reads
        // end of input and returns instead of hanging.
        var start = new ProcessStartInfo(executable) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        // Both streams are read at the same time before the wait, so a full pipe on either one
        // cannot block the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // A run longer than 60 seconds fails the test instead of hanging it.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output.Result + error.Result);
    }

    [Fact]
    public void Stable_entry_refuses_a_generation_signed_by_another_key_and_starts_nothing()
    {
        var root = TestPublisher.TempDirectory();
        // The stable entry and its files are copied into a fresh root, so it runs against the
        // installation layout this test builds.
        foreach (var file in Directory.GetFiles(Output("IxbeRel.Launcher"))) File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
        var publisher = new TestPublisher();
        var generation = "generation-0123456789abcdef-01234567";
        var generationRoot = Directory.CreateDirectory(Path.Combine(root, "applications", generation)).FullName;
        var marker = Path.Combine(root, "app-started");
        foreach (var (path, _, _) in TestPublisher.LauncherFiles("entry"))
            File.WriteAllText(Path.Combine(generationRoot, path), "#!/bin/sh\ntouch '" + marker + "'\n");
        // On Unix the app entry point needs the execute bit set, or it could not be started at
        // all.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(generationRoot, ReleaseContract.ApplicationEntryPoint), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The release is signed by a fresh publisher, whose key differs from every other
        // publisher's key.
        var signed = publisher.Sign(publisher.Descriptor("launcher", 1, TestPublisher.LauncherFiles("entry")));
        Directory.CreateDirectory(Path.Combine(root, "state", "receipts"));
        // The receipt uses GenerationReceipt's JSON names and holds the signed pair in Base64.
        File.WriteAllText(Path.Combine(root, "state", "receipts", generation + ".json"),
            $"{{\"schemaVersion\":1,\"descriptorBase64\":\"{Convert.ToBase64String(signed.Descriptor)}\",\"signatureBase64\":\"{Convert.ToBase64String(signed.Signature)}\"}}");
        SelfUpdateStore.WritePublicEntry(root, generation);

        var entry = Path.Combine(root, ReleaseContract.StableEntryPoint);
        // The run with default trust and the run with synthetic test trust end with different exit
        // codes, and the marker file shows that neither run started the generation.
        Assert.Equal(21, Run(entry).ExitCode);
        Assert.Equal(20, Run(entry, "--synthetic-test-trust").ExitCode);
        Assert.False(File.Exists(marker));
    }

    [Theory]
    [InlineData(32)]
    [InlineData(35, "--transaction=0123456789abcdef")]
    public void Helper_refuses_a_missing_transaction_and_a_folder_outside_applications(int exitCode, params string[] arguments)
    {
        // The helper is run straight from its build output folder, and each argument set gives its
        // expected exit code.
        Assert.Equal(exitCode, Run(Path.Combine(Output("IxbeRel.Launcher.Helper"), ReleaseContract.HelperEntryPoint), arguments).ExitCode);
    }

    [Fact]
    public void App_reports_each_step_and_refuses_a_release_signed_by_another_key()
    {
        var work = TestPublisher.TempDirectory();
        var publisher = new TestPublisher();
        // The game release is signed by a fresh publisher key that the app's trust does not hold,
        // so the Install step must fail.
        var signed = publisher.Sign(publisher.Descriptor("game", 1, TestPublisher.GameFiles()));
        File.WriteAllBytes(Path.Combine(work, "release.json"), signed.Descriptor);
        File.WriteAllBytes(Path.Combine(work, "release.sig"), signed.Signature);
        // Nothing listens on port 1 of this machine, so the update host refuses the connection.
        var (exitCode, output) = Run(Path.Combine(Output("IxbeRel.Launcher.App"), ReleaseContract.ApplicationEntryPoint),
            "--descriptor=" + Path.Combine(work, "release.json"), "--signature=" + Path.Combine(work, "release.sig"),
            "--installation-root=" + Path.Combine(work, "game"), "--sequence-store=" + Path.Combine(work, "sequences.json"),
            "--launcher-discovery-url=https://localhost:1/discovery.json", "--launcher-discovery-signature-url=https://localhost:1/discovery.sig",
            "--smoke-close-ms=100");
        // Failed steps are only printed, so the app still exits 0 once the smoke delay ends.
        Assert.Equal(0, exitCode);
        Assert.Contains("Self-update check failed:", output);
        Assert.Contains("Install failed: Metadata selected an unavailable trust root or algorithm.", output);
        // With the install refused, the installation root holds no generation for the Play check
        // to find.
        Assert.Contains("Play: no verified game generation is installed.", output);
    }

    [Theory]
    [InlineData("--synthetic-test-trust", "Synthetic test trust is not compiled")]
    [InlineData("--descriptor=release.json", "Descriptor and signature must be supplied together.")]
    [InlineData("--launcher-discovery-url=https://localhost/d.json", "one complete local or HTTPS pair")]
    [InlineData("--launcher-discovery-url=http://localhost/d.json", "must be HTTPS")]
    [InlineData("--smoke-close-ms=50", "Unsupported launcher argument")]
    public void App_switches_are_refused(string argument, string message)
    {
        // Parse alone refuses each switch, and the assertion checks the message fragment that the
        // refusal carries.
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => LaunchOptions.Parse([argument])).Message);
    }

    [Fact]
    public async Task Http_payload_source_returns_the_body_and_raises_on_an_error_status()
    {
        // Binding to port 0 lets the system choose a free port, and the listener is stopped at
        // once so that HttpListener can take the port.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var prefix = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add(prefix);
        server.Start();
        var serving = Task.Run(async () =>
        {
            // The server answers exactly two requests, one for each call below, so awaiting it at
            // the end shows that both requests arrived.
            for (var request = 0; request < 2; request++)
            {
                var context = await server.GetContextAsync();
                // Only /payload.bin gets 200, and any other path gets 404 with the same body, so
                // the error must come from the status and not from the body.
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/payload.bin" ? 200 : 404;
                await context.Response.OutputStream.WriteAsync("payload"u8.ToArray());
                context.Response.Close();
            }
        });
        using var source = new HttpReleasePayloadSource();
        await using (var body = await source.OpenReadAsync(new Uri(prefix + "payload.bin"), CancellationToken.None))
            Assert.Equal("payload", await new StreamReader(body).ReadToEndAsync());
        // The 404 response raises HttpRequestException before any body stream is returned.
        await Assert.ThrowsAsync<HttpRequestException>(() => source.OpenReadAsync(new Uri(prefix + "missing.bin"), CancellationToken.None));
        await serving;
    }
}
