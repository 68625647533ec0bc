/*
 * Exercises the licence chain: verifier, startup gate, runtime print guard, install transaction,
 * activation request store, gateway client and end-to-end probe. Everything works under the base
 * class's Root folder. MadeUpLicense builds a licence that matches this machine's fingerprint and
 * the product scope, so a test changes one field to reach a chosen failure reason. The gateway
 * tests run a loopback HTTP server that answers each path with canned JSON and records the paths
 * in the order they were hit. This lets a test check what the client sent and how it reads
 * confirmed, pending, malformed and unreachable replies.
 */
using System.Net.Sockets;
using System.Text.Json;
using RalroRo.Printing.Zebra.Licensing;

namespace RalroRo.Tests;

/// <summary>005 licensing: every path here refuses; no licence can pass (no key exists).</summary>
public class ZebraLicensingTests : LicensingTempFolder
{
    /// <summary>
    /// This is computed once from the real fingerprint service, so the made-up licences and
    /// requests carry the same value the verifier computes.
    /// </summary>
    private static readonly string Fingerprint = new MachineFingerprintService().GetFingerprint();

    /// <summary>A licence for this machine and product whose only fault is its signature.</summary>
    private static LicenseFile MadeUpLicense(string signature) => new()
    {
        LicenseId = "LIC-MADE-UP-0001",
        CustomerName = "Test Müşteri",
        IntendedUse = "ETIKET_YAZDIRMA",
        ProductName = "RalroRo",
        ProductEdition = "Zebra ZT411 Etiket Yazdırma",
        ProductRole = "ZebraLabelEditor",
        DeploymentMode = "WindowsStandalone",
        UsageType = "ETIKET_YAZDIRMA",
        LicenseScope = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA",
        MachineFingerprint = Fingerprint,
        IsLifetimeLicense = true,
        IssuedUtc = DateTimeOffset.UtcNow.AddDays(-1),
        Features = new LicenseFeatures { AllowPrint = true, AllowTemplateEditor = true, AllowUpdates = true },
        Signature = signature,
    };

    /// <summary>
    /// The server callback uses this to keep the exact JSON the client posted, so tests can search
    /// it for fields.
    /// </summary>
    private static string ReadBody(System.Net.HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream);
        return reader.ReadToEnd();
    }

    // Job: LicenseVerifier refuses a missing, an unsigned and a tampered licence.
    [Fact]
    public void Verifier_RefusesMissingUnsignedAndTamperedLicences()
    {
        // The verifier uses the real fingerprint service, so MadeUpLicense's fingerprint matches
        // and only the tested field decides the outcome.
        var verifier = new LicenseVerifier(new MachineFingerprintService());

        Assert.Equal(LicenseFailureReason.MissingLicense, verifier.Verify(null).FailureReason);
        Assert.Equal(LicenseFailureReason.MissingSignature, verifier.Verify(MadeUpLicense("")).FailureReason);
        // A well-formed 256-byte base64 signature that does not verify gives InvalidSignature, and
        // the failed result carries no licence object.
        var tampered = verifier.Verify(MadeUpLicense(Convert.ToBase64String(new byte[256])));
        Assert.False(tampered.Success);
        Assert.Equal(LicenseFailureReason.InvalidSignature, tampered.FailureReason);
        Assert.Null(tampered.License);
    }

    [Fact]
    public void Verifier_ChecksScopeAndMachineBeforeTheSignature()
    {
        var verifier = new LicenseVerifier(new MachineFingerprintService());
        var otherProduct = MadeUpLicense(Convert.ToBase64String(new byte[256]));
        // Only the product part of the scope changes; deployment mode and usage type stay valid.
        otherProduct.LicenseScope = "Other:WindowsStandalone:ETIKET_YAZDIRMA";
        var otherMachine = MadeUpLicense(Convert.ToBase64String(new byte[256]));
        otherMachine.MachineFingerprint = new string('0', 64);

        // Both licences also carry a signature that does not verify. Getting ProductMismatch or
        // MachineMismatch instead of InvalidSignature shows that these checks come first.
        Assert.Equal(LicenseFailureReason.ProductMismatch, verifier.Verify(otherProduct).FailureReason);
        Assert.Equal(LicenseFailureReason.MachineMismatch, verifier.Verify(otherMachine).FailureReason);
    }

    // Job: LicenseStartupGate with no licence refuses, and writes its report.
    [Fact]
    public async Task StartupGate_WithNoLicence_RefusesAndReportsIt()
    {
        var verifier = new LicenseVerifier(new MachineFingerprintService());
        // Storage and reports share Root, and nothing is installed there, so the gate has no
        // licence to read.
        var reports = new LicenseValidationReportStore(Root);
        var gate = new LicenseStartupGate(new LicenseStorageService(Root), verifier, reports);

        var result = await gate.CheckCurrentLicenseAsync();

        Assert.False(result.Success);
        Assert.Null(result.License);
        // A report is written even for a refusal, and it records the failure.
        var report = await reports.LoadLatestAsync();
        Assert.NotNull(report);
        Assert.False(report!.Success);
    }

    // Job: the print guard refuses without a licence (MainForm throws on this result before sending).
    [Fact]
    public async Task RuntimeGuard_WithNoLicence_RefusesPrinting()
    {
        var verifier = new LicenseVerifier(new MachineFingerprintService());
        // The gate is built here without a report store, and the guard is given a five-minute
        // window.
        var guard = new ZebraRuntimeLicenseGuard(new LicenseStartupGate(new LicenseStorageService(Root), verifier), TimeSpan.FromMinutes(5));

        // Two calls in a row check that the second does not reuse the first refusal.
        var first = await guard.EnsureCanPrintAsync();
        var second = await guard.EnsureCanPrintAsync();

        Assert.False(first.Success);
        Assert.False(second.Success);
        Assert.NotSame(first, second); // a refusal is never cached
    }

    // Job: installing a made-up licence file is refused and leaves no licence files.
    [Fact]
    public async Task InstallTransaction_RefusesMadeUpLicenceFileAndWritesNothing()
    {
        var fingerprints = new MachineFingerprintService();
        // The licence files live in their own subfolder, so the later GetFiles on storage.Root
        // sees only what the install wrote.
        var storage = new LicenseStorageService(Path.Combine(Root, "licence"));
        var source = Path.Combine(Root, "made-up.lic");
        File.WriteAllText(source, JsonSerializer.Serialize(MadeUpLicense(Convert.ToBase64String(new byte[256]))));
        // The import only reads the file back, so an invalid licence still comes out of it;
        // refusing it is left to the install.
        var license = await storage.ImportFromFileAsync(source);

        // The install verifies first and throws InvalidDataException on the bad signature.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            ZebraLicenseInstallTransaction.InstallAsync(storage, new LicenseVerifier(fingerprints), fingerprints, license!));

        // The folder must be empty afterwards: no licence file and no leftover from the attempt.
        Assert.Empty(Directory.GetFiles(storage.Root));
        Assert.Null(await storage.LoadAsync());
    }

    // Job: a manual request is kept as a pending file and in the request history.
    [Fact]
    public async Task RequestStore_SavesPendingRequestAndHistory()
    {
        var store = new LicenseActivationRequestStore(Root);
        // Every field is deliberately off: a foreign scope, a lowercase fingerprint and a short
        // proof. The saved file shows which ones the store replaces.
        var request = new ActivationRequest { CustomerName = "Test Müşteri", MachineFingerprint = Fingerprint.ToLowerInvariant(), LicenseScope = "Other", RequestProof = "short" };

        var path = await store.SavePendingFileAsync(request);
        try
        {
            Assert.StartsWith(store.PendingFolder, path);
            // Web defaults read camelCase names case-insensitively, matching the JSON the store
            // wrote.
            var saved = JsonSerializer.Deserialize<ActivationRequest>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            Assert.Equal("ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA", saved.LicenseScope);
            Assert.Equal(Fingerprint.ToUpperInvariant(), saved.MachineFingerprint);
            // The short proof is replaced by 64 uppercase hex characters, and a RequestId with the
            // product prefix is generated.
            Assert.Matches("^[0-9A-F]{64}$", saved.RequestProof);
            Assert.StartsWith("REQ-ZEBRALABELEDITOR-", saved.RequestId);

            // The history entry is tied to the saved file by the same RequestId and keeps the
            // local status given here.
            await store.AddAsync(request, "QueuedLocal", "test");
            var item = Assert.Single((await store.LoadAsync())!.Items);
            Assert.Equal(saved.RequestId, item.Request.RequestId);
            Assert.Equal("QueuedLocal", item.LocalStatus);
        }
        finally
        {
            // The finally removes the pending file even when an assert fails.
            File.Delete(path);
        }
    }

    [Fact]
    public async Task RequestStore_RebindRefusesShortIdAndFilesOutsidePending()
    {
        var store = new LicenseActivationRequestStore(Root);
        var request = new ActivationRequest { MachineFingerprint = Fingerprint };
        var outside = Path.Combine(Root, "request.json");
        File.WriteAllText(outside, "{}");
        var path = await store.SavePendingFileAsync(request);
        try
        {
            // An identifier as short as "short" is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.RebindPendingRequestIdAsync(path, request, "short"));
            // A file outside the pending folder is refused even with a well-formed identifier.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.RebindPendingRequestIdAsync(outside, request, "REQ-GATEWAY-0001"));
            // A valid rebind returns the same path and writes the new id into the request object
            // too.
            Assert.Equal(path, await store.RebindPendingRequestIdAsync(path, request, "REQ-GATEWAY-0001"));
            Assert.Equal("REQ-GATEWAY-0001", request.RequestId);
        }
        finally
        {
            File.Delete(path);
            // File.Delete does not throw for a missing file, so the possible .bak sibling is
            // removed either way.
            File.Delete(path + ".bak");
        }
    }

    // Job: the Zebra gateway client against a server on 127.0.0.1 - request sent, status pending, health.
    [Fact]
    public async Task GatewayClient_SubmitsRequestReadsPendingStatusAndHealth()
    {
        // The lock is there because the server callback may run on another thread than the test.
        var bodies = new Dictionary<string, string>();
        var (baseUrl, paths, listener) = StartJsonServer(http =>
        {
            lock (bodies) bodies[http.Url!.AbsolutePath] = ReadBody(http);
            return http.Url!.AbsolutePath switch
            {
                "/api/license/requests" => "{\"ok\":true,\"received\":true,\"requestId\":\"REQ-STANDIN-00000001\",\"status\":\"pending\"}",
                "/api/license/status" => "{\"ok\":true,\"known\":true,\"active\":false,\"revoked\":false,\"status\":\"pending\",\"message\":\"Onay bekliyor.\"}",
                "/api/license/health" => "{\"ok\":true,\"service\":\"test-gateway\",\"version\":\"1\",\"timeUtc\":\"2026-01-01T00:00:00Z\"}",
                _ => "{\"ok\":false}"
            };
        });
        using var server = listener;
        var client = new LicenseGatewayClient(Root);
        var request = new ActivationRequest { MachineFingerprint = Fingerprint, RequestProof = new string('A', 64), LicenseServerUrl = baseUrl };

        var submitted = await client.SubmitRequestAsync(request);
        // The id from the reply is copied into the request before it goes into history. The status
        // reply is then expected to name the same request.
        request.RequestId = submitted.RequestId;
        await new LicenseActivationRequestStore(Root).AddAsync(request, "Submitted", submitted.Message);
        // The base URL has a trailing slash and the fingerprint is lowercase; the call must still
        // reach /api/license/status and return the pending state.
        var status = await client.FetchApprovedLicenseByFingerprintAsync(baseUrl + "/", Fingerprint.ToLowerInvariant());
        var health = await client.CheckHealthAsync(baseUrl);

        Assert.True(submitted.Success);
        Assert.Equal("pending", submitted.Status);
        // The endpoint reported back is the base URL joined with the request path, with no doubled
        // slash.
        Assert.Equal(baseUrl + "/api/license/requests", submitted.Endpoint);
        Assert.Contains("\"machineFingerprint\":\"" + Fingerprint + "\"", bodies["/api/license/requests"]);
        Assert.NotNull(status);
        Assert.True(status!.Known);
        Assert.False(status.Active);
        Assert.Null(status.License);
        Assert.Equal("pending", status.Status);
        Assert.Equal("REQ-STANDIN-00000001", status.RequestId); // tied to the request sent before
        // The status call carries the proof of the earlier request, not only the fingerprint.
        Assert.Contains("\"requestProof\":\"" + new string('A', 64) + "\"", bodies["/api/license/status"]);
        Assert.True(health.Success);
        Assert.Equal("test-gateway", health.Service);
        // The server saw exactly these three paths in this order, so no call was retried or added.
        Assert.Equal(new[] { "/api/license/requests", "/api/license/status", "/api/license/health" }, paths);
    }

    [Fact]
    public async Task GatewayClient_RefusesUnconfirmedRequestAndUnknownReply()
    {
        // The request reply has no requestId, and every other path returns HTML instead of JSON.
        var (baseUrl, _, listener) = StartJsonServer(http => http.Url!.AbsolutePath == "/api/license/requests"
            ? "{\"ok\":true,\"received\":true,\"status\":\"pending\"}"
            : "<html>not json</html>");
        using var server = listener;
        var client = new LicenseGatewayClient(Root);

        var submitted = await client.SubmitRequestAsync(new ActivationRequest { MachineFingerprint = Fingerprint, LicenseServerUrl = baseUrl });

        Assert.False(submitted.Success); // no request id: not confirmed
        // An HTML reply to the status call gives null rather than an exception.
        Assert.Null(await client.FetchApprovedLicenseByFingerprintAsync(baseUrl, Fingerprint));
        Assert.False((await client.CheckHealthAsync(baseUrl)).Success);
    }

    // Job: with nothing listening, status is null (no throw), health and request fail.
    [Fact]
    public async Task GatewayClient_Unreachable_GivesNullStatusAndFailures()
    {
        // Binding to port 0 gets a free port from the system; stopping the listener leaves that
        // port with nothing behind it.
        var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var baseUrl = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var client = new LicenseGatewayClient(Root);

        Assert.Null(await client.FetchApprovedLicenseByFingerprintAsync(baseUrl, Fingerprint));
        Assert.False((await client.CheckHealthAsync(baseUrl)).Success);
        Assert.False((await client.SubmitRequestAsync(new ActivationRequest { MachineFingerprint = Fingerprint, LicenseServerUrl = baseUrl })).Success);
    }

    // Job: the read-only end-to-end report against a server on 127.0.0.1, with no licence installed.
    [Fact]
    public async Task EndToEndProbe_WithNoLicence_ReportsFailureAndWritesNothingElse()
    {
        // Health is OK, and status reports the fingerprint as unknown ("not_found").
        var (baseUrl, paths, listener) = StartJsonServer(http => http.Url!.AbsolutePath == "/api/license/health"
            ? "{\"ok\":true,\"service\":\"test-gateway\"}"
            : "{\"ok\":true,\"known\":false,\"status\":\"not_found\"}");
        using var server = listener;
        var fingerprints = new MachineFingerprintService();
        var reports = new LicenseValidationReportStore(Root);
        var probe = new LicenseEndToEndProbe(new LicenseGatewayClient(Root), new LicenseVerifier(fingerprints), fingerprints, reports);

        // No licence is passed, so the probe can only report a failure.
        var report = await probe.RunReadOnlyProbeAsync(baseUrl, null);

        Assert.False(report.Success);
        Assert.Contains("GatewayHealth=OK", report.Checks);
        Assert.Contains("OnlineStatusReached=True", report.Checks);
        // Only health and status were called; the probe submits no request.
        Assert.Equal(new[] { "/api/license/health", "/api/license/status" }, paths);
        Assert.False((await reports.LoadLatestAsync())!.Success);
        // The probe writes only its report; no licence.lic appears in Root.
        Assert.False(File.Exists(Path.Combine(Root, "license.lic")));
    }
}
