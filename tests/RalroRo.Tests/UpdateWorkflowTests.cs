/*
 * Tests the update path in two layers: a static contract that reads a verified latest-version
 * answer and checks role, deployment mode, usage type, scope, file name and download URL, and a
 * workflow that downloads the package through an injected HttpClient, compares its SHA-256 with
 * the request and writes a status file under a temp root. The fake handler serves the package only
 * for the one expected URL and counts every send. That count lets a test prove that a rejected
 * request never reached the network. Each test instance gets its own root, which Dispose deletes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using RalroRo.UpdateClient;

namespace RalroRo.Tests;

/// <summary>
/// The verified update answer (UpdatePackageContract) and the staging of its package
/// (VerifiedUpdateWorkflow). The package comes from an in-process handler: no host is called.
/// </summary>
public sealed class UpdateWorkflowTests : IDisposable
{
    private const string Role = UpdatePackageContract.ZebraChannelRole;
    private const string Scope = "ZebraZT411:Standalone:YAZICI";
    private const string File = UpdatePackageContract.ZebraSetupFileName;
    /// <summary>
    /// The only address the handler answers with OK; the contract test shows that plain http or
    /// another host is refused.
    /// </summary>
    private const string Url = "https://www.ralroro.example/downloads/installers/" + File;
    /// <summary>
    /// The staged file must equal these bytes exactly, and the good request's hash is computed from
    /// them.
    /// </summary>
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("MZ setup paketi 2.4.1");
    /// <summary>
    /// xUnit builds one instance per test, so the GUID gives each test an empty tree of its own.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ralroro-update-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The existence check covers a test that failed before anything was created.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Contract_accepts_a_verified_answer_for_the_zebra_channel_and_refuses_other_hosts_files_and_answers()
    {
        // A leading "v" is accepted and stripped, as the next assert shows with "2.4.1".
        Assert.True(UpdatePackageContract.TryReadVerifiedLatestVersion("{\"ok\":true,\"knownChannel\":true,\"latestVersion\":\"v2.4.1\"}", out var latest));
        Assert.Equal("2.4.1", latest);
        Assert.False(UpdatePackageContract.TryReadVerifiedLatestVersion("{\"ok\":true,\"knownChannel\":false,\"latestVersion\":\"2.4.1\"}", out _));
        // The same answer with an extra key that differs only in case ("OK") is refused.
        Assert.False(UpdatePackageContract.TryReadVerifiedLatestVersion("{\"ok\":true,\"OK\":true,\"knownChannel\":true,\"latestVersion\":\"2.4.1\"}", out _));
        Assert.False(UpdatePackageContract.TryReadVerifiedLatestVersion("{\"ok\":true,\"knownChannel\":true,\"latestVersion\":\"2.4\"}", out _));

        // Lowercase "yazıcı" with dotless ı still matches the "YAZICI" scope, and failure becomes
        // the assert message if it does not.
        Assert.True(UpdatePackageContract.TryValidate(Role, "Standalone", "yazıcı", Scope, File, Url, out var failure), failure);
        Assert.False(UpdatePackageContract.TryValidate(Role, "Standalone", "YAZICI", Scope, File, "https://downloads.other.example/downloads/installers/" + File, out _));
        Assert.False(UpdatePackageContract.TryValidate(Role, "Standalone", "YAZICI", Scope, File, "http://www.ralroro.example/downloads/installers/" + File, out _));
        // The deprecated combined setup name is refused, and the failure text names the expected
        // file.
        Assert.False(UpdatePackageContract.TryValidate(Role, "Standalone", "YAZICI", Scope, UpdatePackageContract.DeprecatedCombinedSetupFileName, Url.Replace(File, UpdatePackageContract.DeprecatedCombinedSetupFileName), out failure));
        Assert.Contains(File, failure);
        Assert.False(UpdatePackageContract.TryValidate(Role, "LanServer", "YAZICI", "ZebraZT411:LanServer:YAZICI", File, Url, out _));
    }

    [Fact]
    public async Task Workflow_stages_only_a_package_whose_sha256_matches_the_verified_answer()
    {
        var handler = new PackageHandler();
        // The coordinator path names a file that is never created, so InstallAsync has nothing to
        // start.
        var workflow = new VerifiedUpdateWorkflow(_root, new HttpClient(handler), Path.Combine(_root, "missing-coordinator.exe"));

        var staged = await workflow.StageAsync(Request(Sha256Hex(Package)));
        Assert.True(staged.Success, staged.Message);
        Assert.Equal(VerifiedUpdateWorkflow.ReadyToInstallState, staged.State);
        Assert.Equal(Package, System.IO.File.ReadAllBytes(staged.PackagePath));
        Assert.Equal(VerifiedUpdateWorkflow.ReadyToInstallState, (await workflow.ReadStatusAsync(staged.StatusPath))!.State);
        Assert.Equal(staged.OperationId, (await workflow.FindPreparedAsync(Request(Sha256Hex(Package))))!.OperationId);
        // Without the coordinator the prepared package stays where it is and nothing starts.
        var install = await workflow.InstallAsync(Request(Sha256Hex(Package)), staged.OperationId);
        Assert.False(install.CoordinatorStarted);
        Assert.True(System.IO.File.Exists(staged.PackagePath));

        // The handler still returns Package, so the download succeeds and only the hash comparison
        // fails.
        var otherHash = Sha256Hex(Encoding.UTF8.GetBytes("başka paket"));
        var mismatch = await workflow.StageAsync(Request(otherHash));
        Assert.False(mismatch.Success);
        Assert.Equal("Failed", mismatch.State);
        // No file starting with the package name is left beside the status file after a mismatch.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(mismatch.StatusPath)!, File + "*"));
        Assert.Equal("Failed", (await workflow.ReadStatusByOperationIdAsync(mismatch.OperationId))!.State);
        Assert.Null(await workflow.FindPreparedAsync(Request(otherHash)));

        // This is a snapshot of the send count, taken before two requests that must be refused
        // before any download.
        var calls = handler.Calls;
        // "abc123" is not a 64-character hex digest, so the request is rejected outright.
        var malformed = await workflow.StageAsync(Request("abc123"));
        Assert.Equal("Rejected", malformed.State);
        var foreignHost = await workflow.StageAsync(Request(Sha256Hex(Package), "https://cdn.other.example/downloads/installers/" + File));
        Assert.Equal("Rejected", foreignHost.State);
        // An unchanged count shows that neither rejected request called the handler.
        Assert.Equal(calls, handler.Calls);
    }

    private static VerifiedUpdateRequest Request(string sha256, string url = Url) => new()
    {
        ProductRole = Role,
        DeploymentMode = "Standalone",
        UsageType = "YAZICI",
        LicenseScope = Scope,
        CurrentVersion = "2.3.0",
        LatestVersion = "2.4.1",
        DownloadUrl = url,
        Sha256 = sha256,
        PackageFileName = File
    };

    /// <summary>
    /// For example, BitConverter gives "AB-CD-…" and removing the dashes leaves 64 uppercase hex
    /// characters, the form placed in Sha256.
    /// </summary>
    private static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
    }

    private sealed class PackageHandler : HttpMessageHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Interlocked keeps the count exact even if sends overlap.
            Interlocked.Increment(ref Calls);
            // The whole AbsoluteUri is compared, so any other URL gets 404 with an empty body.
            var found = request.RequestUri!.AbsoluteUri == Url;
            return Task.FromResult(new HttpResponseMessage(found ? HttpStatusCode.OK : HttpStatusCode.NotFound) { Content = new ByteArrayContent(found ? Package : Array.Empty<byte>()) });
        }
    }
}
