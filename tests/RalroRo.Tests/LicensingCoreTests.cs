/*
 * Tests the licensing core library: licence signatures and runtime refusal rules, the product
 * catalog, identity and fingerprint, offline activation and the import pipeline with rollback, the
 * gateway client and presence probe, offline password reset, ROOT recovery receipts, credential
 * bootstrap, purpose-bound password hashes and the professional registry migration.
 * LicensingTempFolder gives each test its own folder under the temp path and a loopback HTTP
 * helper that answers with JSON and records every path asked for. Network tests point the gateway
 * code at that helper, so no outside service is contacted. ZebraLicense builds an unsigned payload
 * whose dates are valid, and Zebra points the catalog profile at the test folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRo.Licensing.Core;

namespace RalroRo.Tests;

/// <summary>Temporary folder per test, removed afterwards.</summary>
public abstract class LicensingTempFolder : IDisposable
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits with no hyphens; xUnit builds a new class instance
    /// for each test, so each test gets its own folder.
    /// </summary>
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "jt-lic-" + Guid.NewGuid().ToString("N"));

    protected LicensingTempFolder() => Directory.CreateDirectory(Root);

    /// <summary>
    /// Virtual so derived test classes can add their own cleanup and then call this.
    /// </summary>
    public virtual void Dispose()
    {
        // Only IOException is swallowed, such as a file still held open; other errors from the
        // delete fail the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>Serves each request with the given JSON body on 127.0.0.1 and records the paths asked for.</summary>
    internal static (string BaseUrl, List<string> Paths, HttpListener Listener) StartJsonServer(Func<HttpListenerRequest, string> respond)
    {
        // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        // HttpListener prefixes must end with a slash; the returned base URL has none, so callers
        // append paths starting with one.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var paths = new List<string>();
        // The serving loop runs in the background and is never awaited; it ends when the listener
        // is closed.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes the pending GetContextAsync throw, which is the
                // loop's way out.
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                // Paths are recorded with their query string, so tests can check routes such as
                // "?route=request"; the lock guards against the test thread reading the list
                // concurrently.
                lock (paths) paths.Add(context.Request.Url!.PathAndQuery);
                var body = Encoding.UTF8.GetBytes(respond(context.Request));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                // Closing the response sends it to the client; each request gets exactly one body
                // from respond.
                context.Response.Close();
            }
        });
        return ($"http://127.0.0.1:{port}", paths, listener);
    }
}

public class LicensingCoreTests : LicensingTempFolder
{
    /// <summary>
    /// The with-expression copies the catalog profile and changes only its ProgramData licence
    /// path, so files the library writes for that path land in Root.
    /// </summary>
    private static ProductLicenseProfile Zebra(string root) => ProductCatalog.ZebraLabelEditor() with { ProgramDataLicensePath = root };

    /// <summary>
    /// No Signature is set, so every payload built here is unsigned; its validity runs from 10 days
    /// ago to 100 days ahead, so dates alone never refuse it.
    /// </summary>
    private static LicensePayload ZebraLicense(string fingerprint) => new()
    {
        LicenseId = "LIC-TEST-1",
        CustomerName = "Test Müşteri",
        ProductRole = "ZebraLabelEditor",
        DeploymentMode = "WindowsStandalone",
        UsageType = "ETIKET_YAZDIRMA",
        LicenseScope = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA",
        MachineFingerprint = fingerprint,
        ValidFromUtc = DateTimeOffset.UtcNow.AddDays(-10),
        ValidUntilUtc = DateTimeOffset.UtcNow.AddDays(100),
    };

    // Job: signature and payload verification refuse the licence.
    [Fact]
    public void SignatureVerifier_RefusesUnsignedTamperedAndForeignKeyLicences()
    {
        var unsigned = ZebraLicense("ABC");
        Assert.False(LicenseSignatureVerifier.Verify(unsigned).Success);
        // An unsigned licence is refused both with the default arguments and with development
        // leniency switched off explicitly.
        Assert.False(LicenseSignatureVerifier.Verify(ZebraLicense("ABC"), allowUnsignedForDevelopment: false).Success);

        var tampered = ZebraLicense("ABC");
        // The signature decodes to 256 bytes, the length of a 2048-bit RSA signature, but it was
        // not produced from this payload.
        tampered.Signature = Convert.ToBase64String(new byte[256]);
        Assert.False(LicenseSignatureVerifier.Verify(tampered).Success);

        // Signed by a throwaway key: the built-in key must refuse it.
        var foreign = ZebraLicense("ABC");
        using (var rsa = RSA.Create(2048))
        {
            var canonical = LicenseSignatureVerifier.CanonicalizeForLocalSignature(foreign);
            // The signature is well-formed SHA-256 PKCS#1 v1.5 over the same canonical text the
            // verifier uses, so only the key differs from a genuine one.
            foreign.Signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        Assert.False(LicenseSignatureVerifier.Verify(foreign).Success);
    }

    [Fact]
    public void RuntimeEvaluator_UnverifiedLicenceFromPayloadIsSignatureInvalid()
    {
        var profile = Zebra(Root);
        var license = ZebraLicense("ABC");
        // The unsigned payload yields false here, and that flag is carried into the runtime input.
        var signatureOk = LicenseSignatureVerifier.Verify(license).Success;
        var summary = LicenseRuntimeEvaluator.Evaluate(license.ToRuntimeInput(profile, signatureOk, "ABC"));
        // Machine "ABC" matches and the dates are valid, so SignatureInvalid comes from the
        // signature flag alone.
        Assert.Equal(LicenseRuntimeStatus.SignatureInvalid, summary.Status);
        Assert.False(summary.CanRun);
    }

    [Theory]
    [InlineData("revoked", LicenseRuntimeStatus.Revoked)]
    [InlineData("expired", LicenseRuntimeStatus.Expired)]
    [InlineData("machine", LicenseRuntimeStatus.MachineMismatch)]
    [InlineData("scope", LicenseRuntimeStatus.ScopeMismatch)]
    [InlineData("none", LicenseRuntimeStatus.NoLicense)]
    [InlineData("pending", LicenseRuntimeStatus.PendingApproval)]
    [InlineData("clock", LicenseRuntimeStatus.ClockTamperSuspected)]
    [InlineData("nodate", LicenseRuntimeStatus.SignatureInvalid)]
    public void RuntimeEvaluator_RefusalBranches(string fault, LicenseRuntimeStatus expected)
    {
        var now = DateTimeOffset.UtcNow;
        // Each fault flips one field away from a passing baseline; for example "clock" puts the
        // last-seen time two hours after NowUtc, and "nodate" drops the end date, which the
        // evaluator is expected to report as SignatureInvalid.
        var input = new LicenseRuntimeEvaluationInput
        {
            HasLicense = fault is not ("none" or "pending"),
            PendingApproval = fault == "pending",
            LicenseId = "LIC-1",
            NowUtc = now,
            ValidFromUtc = now.AddDays(-30),
            ValidUntilUtc = fault == "expired" ? now.AddSeconds(-1) : fault == "nodate" ? null : now.AddDays(90),
            Revoked = fault == "revoked",
            MachineMatch = fault != "machine",
            ScopeMatch = fault != "scope",
            State = fault == "clock" ? new LicenseStateDocument { LastSeenLocalTimeUtc = now.AddHours(2) } : null,
        };
        var summary = LicenseRuntimeEvaluator.Evaluate(input);
        Assert.Equal(expected, summary.Status);
        // Every refusal branch must also block running.
        Assert.False(summary.CanRun);
    }

    [Fact]
    public void RuntimeInput_WrongMachineAndWrongScopeAreDetectedFromPayload()
    {
        var profile = Zebra(Root);
        // The payload names machine "ABC" while the current machine is given as "OTHER", so
        // MachineMatch must be false.
        var input = ZebraLicense("ABC").ToRuntimeInput(profile, false, "OTHER");
        Assert.False(input.MachineMatch);
        var otherScope = ZebraLicense("ABC");
        // A scope from another product and deployment must not match the Zebra profile.
        otherScope.LicenseScope = "ServerPanel:VpsServer:ETIKETLEME";
        Assert.False(otherScope.ToRuntimeInput(profile, false, "ABC").ScopeMatch);
    }

    // Job: product catalog, identity, fingerprint.
    [Fact]
    public void ProductCatalog_ResolvesZebraAndRefusesUnknownProduct()
    {
        var zebra = ProductCatalog.ResolveOrThrow("ZebraLabelEditor", "WindowsStandalone", "ETIKET_YAZDIRMA");
        // The scope is role, deployment mode and usage type joined by colons.
        Assert.Equal("ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA", zebra.LicenseScope);
        var error = Assert.Throws<InvalidOperationException>(() => ProductCatalog.ResolveOrThrow("Nope", "X", "Y"));
        Assert.Contains("Ürün kataloğunda kayıt yok", error.Message);
    }

    [Fact]
    public void ApplicationProductInfo_TextsCarryProfileIdentity()
    {
        // The version string is passed through to the about text as given.
        var info = ApplicationProductInfo.FromProfile(Zebra(Root), "5.8.259");
        Assert.Contains("5.8.259", info.ToAboutSummaryText());
        var details = info.ToTechnicalDetailsText();
        Assert.Contains("LicenseScope     : ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA", details);
        Assert.Contains("ProgramData yolu : " + Root, details);
    }

    [Fact]
    public void ProductIdentityService_KeepsInstallationIdAndDerivesStableDeviceId()
    {
        var profile = Zebra(Root);
        var first = ProductIdentityService.LoadOrCreate(profile);
        // A second LoadOrCreate must return the same InstallationId, so the first call stored it
        // under the profile's path in Root, which TryLoad then finds.
        Assert.Equal(first.InstallationId, ProductIdentityService.LoadOrCreate(profile).InstallationId);
        Assert.True(ProductIdentityService.TryLoad(profile, out var loaded));
        Assert.Equal(first.InstallationId, loaded.InstallationId);
        // " abc " and "ABC" give the same device id, so surrounding spaces and letter case do not
        // change it.
        Assert.Equal(
            ProductIdentityService.CreateProductDeviceId(profile.ProductId, " abc "),
            ProductIdentityService.CreateProductDeviceId(profile.ProductId, "ABC"));
    }

    [Fact]
    public void MachineFingerprint_OnLinuxIsStableAndRefusesEmptySources()
    {
        var id = MachineFingerprintProvider.CreateComputerId();
        // The computer id is expected to be 64 characters and the same on every call.
        Assert.Equal(64, id.Length);
        Assert.Equal(id, MachineFingerprintProvider.CreateComputerId());
        // Changing only the third source from null to "install-2" must change the id.
        Assert.NotEqual(
            MachineFingerprintProvider.ComputeLinuxComputerId("m", "", null),
            MachineFingerprintProvider.ComputeLinuxComputerId("m", "", "install-2"));
        // A blank first source is refused with InvalidOperationException instead of producing an
        // id.
        Assert.Throws<InvalidOperationException>(() => MachineFingerprintProvider.ComputeLinuxComputerId(" ", "", "x"));
        Assert.True(MachineFingerprintProvider.CreateIdentityEvidence().HasSufficientEvidence);
    }

    // Job: offline activation request, import pipeline with rollback.
    [Fact]
    public async Task OfflineActivation_CreatesAndSavesPendingRequest()
    {
        var service = new OfflineActivationService(new OfflineActivationPaths(Root));
        // The fingerprint "abc123" is stored upper-cased as "ABC123", as the saved file shows
        // below.
        var request = service.CreateRequest(Zebra(Root), "abc123", "5.8.259", companyName: "Firma");
        Assert.Equal(64, request.RequestProof.Length);
        var path = await service.SavePendingAsync(request);
        // The request is saved under the product's pending-requests folder.
        Assert.StartsWith(service.Paths.PendingRequests("ZebraLabelEditor"), path);
        var saved = JsonSerializer.Deserialize<ActivationRequestPayload>(File.ReadAllText(path), LicenseJson.Options)!;
        Assert.Equal("ABC123", saved.MachineFingerprint);
        Assert.Equal("ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA", saved.LicenseScope);
    }

    [Fact]
    public async Task ImportPipeline_RejectedLicenceLeavesNoFiles()
    {
        var paths = new OfflineActivationPaths(Root);
        var source = Path.Combine(Root, "in.lic");
        File.WriteAllText(source, JsonSerializer.Serialize(ZebraLicense("ABC"), LicenseJson.Options));
        var pipeline = new LicenseImportPipeline<LicensePayload>(paths);
        // The validator accepts only signed licences, so the unsigned payload fails and neither
        // the licence file nor the state file may be written.
        var result = await pipeline.ImportAsync(source, "ZebraLabelEditor",
            license => LicenseSignatureVerifier.Verify(license).Success ? LicenseImportValidationResult.Ok() : LicenseImportValidationResult.Fail("imza yok"));
        Assert.False(result.Success);
        Assert.False(File.Exists(paths.LicenseFile("ZebraLabelEditor")));
        Assert.False(File.Exists(paths.StateFile("ZebraLabelEditor")));
    }

    [Fact]
    public async Task ImportPipeline_FailedVerificationRollsBackPreviousFiles()
    {
        var paths = new OfflineActivationPaths(Root);
        Directory.CreateDirectory(paths.ProductLicenses("ZebraLabelEditor"));
        // An existing licence file with the text "previous" is what the rollback must bring back.
        File.WriteAllText(paths.LicenseFile("ZebraLabelEditor"), "previous");
        var source = Path.Combine(Root, "in.lic");
        File.WriteAllText(source, JsonSerializer.Serialize(ZebraLicense("ABC"), LicenseJson.Options));
        var calls = 0;
        // The check passes before the write and fails on the read-back, forcing the rollback.
        var result = await new LicenseImportPipeline<LicensePayload>(paths).ImportAsync(source, "ZebraLabelEditor",
            _ => ++calls == 1 ? LicenseImportValidationResult.Ok() : LicenseImportValidationResult.Fail("değişti"));
        Assert.False(result.Success);
        Assert.Equal("previous", File.ReadAllText(paths.LicenseFile("ZebraLabelEditor")));
        // After the rollback the old licence text is back and no state file is left.
        Assert.False(File.Exists(paths.StateFile("ZebraLabelEditor")));
    }

    // Job: gateway client 009 against a local listener.
    [Fact]
    public async Task GatewayClient_SendsRequestAndReadsStatusFromLocalServer()
    {
        // Requests whose query holds route=status get a pending status; every other request gets a
        // confirmation with a request id.
        var (baseUrl, paths, listener) = StartJsonServer(request => request.Url!.Query.Contains("route=status")
            ? "{\"ok\":true,\"known\":true,\"status\":\"Pending\",\"active\":false}"
            : "{\"ok\":true,\"received\":true,\"requestId\":\"REQ-SRV-1\"}");
        using var _ = listener;
        var request = new OfflineActivationService(new OfflineActivationPaths(Root)).CreateRequest(Zebra(Root), "ABC", "5.8.259");
        // The base URL ends in index.php; the recorded paths show the client choosing routes
        // through the query string.
        var client = new LicenseGatewayClient(new LicenseGatewayOptions { GatewayBaseUrl = baseUrl + "/license-api/index.php" });

        var sent = await client.SendActivationRequestAsync(request);
        Assert.True(sent.Ok);
        Assert.Equal("REQ-SRV-1", sent.RequestId);
        var status = await client.GetStatusAsync(request);
        Assert.True(status.Ok && status.Known);
        // A pending, inactive status carries no licence.
        Assert.Null(status.License);
        Assert.Contains("/license-api/index.php?route=request", paths);
    }

    [Fact]
    public async Task GatewayClient_UnconfirmedRequestIsNotOk()
    {
        // The answer says received but gives no request id, which the client must treat as an
        // unconfirmed send.
        var (baseUrl, _, listener) = StartJsonServer(_ => "{\"ok\":true,\"received\":true}");
        using var _l = listener;
        var request = new OfflineActivationService(new OfflineActivationPaths(Root)).CreateRequest(Zebra(Root), "ABC", "5.8.259");
        var sent = await new LicenseGatewayClient(new LicenseGatewayOptions { GatewayBaseUrl = baseUrl }).SendActivationRequestAsync(request);
        Assert.False(sent.Ok);
        Assert.Equal("gateway_confirmation_missing", sent.Error);
    }

    /// <summary>
    /// A known request with a status is Known; known false, or found with the status "Re-voked", is
    /// Missing; ok false is Indeterminate; a body that is not JSON is NotVerified.
    /// </summary>
    [Theory]
    [InlineData("{\"ok\":true,\"known\":true,\"status\":\"Pending\"}", GatewayRequestPresence.Known)]
    [InlineData("{\"ok\":true,\"known\":false}", GatewayRequestPresence.Missing)]
    [InlineData("{\"ok\":true,\"found\":true,\"status\":\"Re-voked\"}", GatewayRequestPresence.Missing)]
    [InlineData("{\"ok\":false,\"known\":true}", GatewayRequestPresence.Indeterminate)]
    [InlineData("not json", GatewayRequestPresence.NotVerified)]
    public async Task PresenceProbe_ClassifiesServerAnswers(string body, GatewayRequestPresence expected)
    {
        var (baseUrl, paths, listener) = StartJsonServer(_ => body);
        using var _ = listener;
        Assert.Equal(expected, await GatewayRequestPresenceProbe.CheckAsync(baseUrl + "/api/license", "{\"requestId\":\"R1\"}"));
        // The probe adds "/status" to the base and sends exactly one request.
        Assert.Equal(new[] { "/api/license/status" }, paths);
    }

    [Fact]
    public async Task PresenceProbe_UnreachableOrNonHttpIsIndeterminate()
    {
        Assert.Equal(GatewayRequestPresence.Indeterminate, await GatewayRequestPresenceProbe.CheckAsync("ftp://127.0.0.1", "{}"));
        // A non-HTTP scheme and a loopback address on port 1 that no server answers both give
        // Indeterminate rather than Missing.
        Assert.Equal(GatewayRequestPresence.Indeterminate, await GatewayRequestPresenceProbe.CheckAsync("http://127.0.0.1:1", "{}"));
    }

    // Job: offline password reset, ROOT recovery, credential bootstrap, password hash, migration.
    [Fact]
    public void PasswordReset_UnsignedDocumentIsRefusedAndNothingApplied()
    {
        var applier = new OfflinePasswordResetApplier(Root);
        applier.EnsureInbox();
        // The document has every field but a signature, so it must not be applied.
        var document = new OfflinePasswordResetDocument
        {
            DocumentId = "DOC-1", ProductCode = "P", AccountId = "a", AccountType = "Root", UserName = "root",
            Purpose = "p", HashScheme = "JT-SERVICE-ROOT-v1", PasswordHash = "x",
            DeviceHash = RootRecoveryApprovalProtocol.DeviceHash("dev-1"),
            IssuedAtUtc = RootRecoveryApprovalProtocol.FormatUtc(DateTimeOffset.UtcNow),
            ExpiresAtUtc = RootRecoveryApprovalProtocol.FormatUtc(DateTimeOffset.UtcNow.AddHours(1)),
        };
        var file = Path.Combine(applier.InboxDirectory, "reset.jtreset.json");
        File.WriteAllText(file, JsonSerializer.Serialize(document));
        var applied = false;
        // The callback only flips a flag, so any attempt to apply the reset would show up below.
        var result = applier.TryApply("P", "a", "Root", "root", "p", "JT-SERVICE-ROOT-v1", "dev-1", _ => applied = true);
        Assert.True(result.Attempted);
        Assert.False(result.Applied);
        Assert.False(applied);
        // The refused document is attempted but not applied, the callback never runs and the file
        // stays in the inbox.
        Assert.True(File.Exists(file));
        // An applier over a folder with no inbox returns the NotAttempted message.
        Assert.Equal(OfflinePasswordResetApplyResult.NotAttempted().Message, new OfflinePasswordResetApplier(Path.Combine(Root, "empty")).TryApply("P", "a", "Root", "root", "p", "s", "d", _ => { }).Message);
    }

    [Fact]
    public void PasswordResetLedger_ConsumedDocumentStaysConsumed()
    {
        new OfflinePasswordResetLedger(Root).MarkConsumed("DOC-7", "LIC-1", "ab");
        // A new ledger over the same folder reads the consumed mark back from disk, and "doc-7"
        // still matches "DOC-7" despite the different case.
        var reopened = new OfflinePasswordResetLedger(Root);
        Assert.True(reopened.IsConsumed("doc-7"));
        Assert.False(reopened.IsConsumed("DOC-8"));
    }

    [Fact]
    public void RootRecovery_ChallengeValidatesAndUnsignedOrForeignReceiptIsRefused()
    {
        var now = DateTimeOffset.UtcNow;
        // The challenge is valid for five minutes from now.
        var challenge = RootRecoveryApprovalProtocol.CreateChallenge(Guid.NewGuid().ToString("N"), new string('A', 48), "device-1", now, now.AddMinutes(5));
        Assert.True(RootRecoveryApprovalProtocol.ValidateChallenge(challenge, now).Success);
        // Six minutes later the same challenge is out of date and refused.
        Assert.False(RootRecoveryApprovalProtocol.ValidateChallenge(challenge, now.AddMinutes(6)).Success);

        var receipt = new RootRecoveryApprovalReceipt
        {
            ReceiptId = "R-1", RequestId = challenge.RequestId, ChallengeHash = challenge.ChallengeHash, DeviceHash = challenge.DeviceHash,
            AuthorityId = RootRecoveryApprovalProtocol.GatewayAuthorityId,
            ApprovedAtUtc = RootRecoveryApprovalProtocol.FormatUtc(now), ExpiresAtUtc = RootRecoveryApprovalProtocol.FormatUtc(now.AddMinutes(4)),
        };
        var canonical = RootRecoveryApprovalProtocol.BuildReceiptCanonical(receipt);
        // The receipt carries the hash of its own canonical text but no signature, so refusal must
        // mention the missing signature ("imza").
        receipt.CanonicalSha256 = RootRecoveryApprovalProtocol.Sha256Hex(canonical);
        Assert.Contains("imza", RootRecoveryApprovalProtocol.VerifyReceipt(receipt, challenge, now).Message);
        using (var rsa = RSA.Create(2048))
            receipt.Signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // A signature from a throwaway key over the same canonical text is still refused.
        Assert.False(RootRecoveryApprovalProtocol.VerifyReceipt(receipt, challenge, now).Success);
        receipt.DeviceHash = RootRecoveryApprovalProtocol.DeviceHash("device-2");
        // A receipt whose device hash differs from the challenge's is refused with a mismatch
        // message.
        Assert.Contains("eşleşmiyor", RootRecoveryApprovalProtocol.VerifyReceipt(receipt, challenge, now).Message);
    }

    [Fact]
    public void CredentialBootstrap_MissingOrUntrustedArtifactsAreRefused()
    {
        var certificate = Path.Combine(Root, ProductCredentialBootstrapStore.PublicCertificateFileName);
        var store = new ProductCredentialBootstrapStore(Root, certificate);
        var account = ProductCredentialAccountIds.ServerPanelAdmin;
        // Neither the bootstrap file nor the certificate exists yet; ReadRequired throws
        // FileNotFoundException and TryRead returns null.
        Assert.Throws<FileNotFoundException>(() => store.ReadRequired(account, "RalroRo.SunucuPanel", "Admin", "p"));
        Assert.Null(store.TryRead(account, "RalroRo.SunucuPanel", "Admin", "p"));

        var document = new ProductCredentialBootstrapDocument
        {
            AccountId = account, ProductCode = "RalroRo.SunucuPanel", AccountType = "Admin", UserName = "admin", Purpose = "p",
            HashScheme = "JT-SERVICE-ROOT-v1", PasswordHash = "x", IssuedAtUtc = "2026-01-01T00:00:00.000Z", KeyId = "K",
        };
        File.WriteAllText(Path.Combine(Root, account + ".bootstrap.json"), JsonSerializer.Serialize(document));
        // Three bytes cannot form a certificate, so reading with this file must fail with some
        // exception.
        File.WriteAllBytes(certificate, new byte[] { 1, 2, 3 });
        Assert.ThrowsAny<Exception>(() => store.ReadRequired(account, "RalroRo.SunucuPanel", "Admin", "p"));
        // An account id outside the known set is refused as well.
        Assert.ThrowsAny<Exception>(() => store.ReadRequired("unknown-account", "RalroRo.SunucuPanel", "Admin", "p"));
    }

    [Fact]
    public void PurposeBoundPasswordHash_VerifiesOnlySamePasswordAndPurpose()
    {
        var hash = PurposeBoundPasswordHash.Create("Dogru-Parola-1", "JT-SERVICE-ROOT-v1", "RalroRo.SunucuPanel/ServiceRoot", 300_000);
        Assert.True(PurposeBoundPasswordHash.IsValidFormat(hash, "JT-SERVICE-ROOT-v1"));
        // The right password with the same scheme and purpose verifies, and the out flag asks for
        // a rehash.
        Assert.True(PurposeBoundPasswordHash.Verify("Dogru-Parola-1", hash, "JT-SERVICE-ROOT-v1", "RalroRo.SunucuPanel/ServiceRoot", out var rehash));
        Assert.True(rehash);
        Assert.False(PurposeBoundPasswordHash.Verify("Yanlis-Parola", hash, "JT-SERVICE-ROOT-v1", "RalroRo.SunucuPanel/ServiceRoot", out _));
        // The right password under a different purpose fails, so the hash is tied to its purpose.
        Assert.False(PurposeBoundPasswordHash.Verify("Dogru-Parola-1", hash, "JT-SERVICE-ROOT-v1", "Baska/Amac", out _));
    }

    [Fact]
    public async Task ProfessionalMigration_BuildsValidRegistryThatRoundTrips()
    {
        // The first record is a full active licence with a request id; the second is a revoked
        // licence with few fields.
        var records = new[]
        {
            new LegacyLicenseSourceRecord { SourceReference = "old-1", CustomerName = "Ali", ProductId = "P", ProductRole = "ZebraLabelEditor", LicenseId = "L-1", RequestId = "REQ-1", Status = "active", ValidUntilUtc = DateTimeOffset.UtcNow.AddDays(30) },
            new LegacyLicenseSourceRecord { SourceReference = "old-2", CustomerName = "Veli", LicenseId = "L-2", Status = "revoked" },
        };
        var registry = ProfessionalLicenseMigration.Migrate(records);
        Assert.Empty(registry.Validate());
        // Each legacy record yields one customer and one review-queue entry.
        Assert.Equal(2, registry.Customers.Count);
        Assert.Equal(2, registry.MigrationReviewQueue.Count);
        Assert.Contains(registry.Licenses, x => x.Status == LicenseGrantStatus.Active);
        Assert.Contains(registry.Licenses, x => x.Status == LicenseGrantStatus.Revoked);
        // The revoked licence leads to a cancelled entitlement, and every migrated device needs
        // review.
        Assert.Contains(registry.Entitlements, x => x.Status == EntitlementStatus.Cancelled);
        Assert.All(registry.Devices, x => Assert.Equal(DeviceProfileStatus.NeedsReview, x.Status));
        // Only the first record has a request id, so exactly one activation request results and it
        // is marked Completed.
        Assert.Equal(ActivationRequestStatus.Completed, Assert.Single(registry.ActivationRequests).Status);

        var store = new ProfessionalLicenseRegistryStore(Path.Combine(Root, "registry.json"));
        await store.SaveAsync(registry);
        var loaded = store.Load();
        // Licence ids read back from the saved file in the same order.
        Assert.Equal(registry.Licenses.Select(x => x.LicenseId), loaded.Licenses.Select(x => x.LicenseId));
    }

    [Fact]
    public async Task ProfessionalRegistry_InvalidRegistryIsNotWritten()
    {
        var registry = ProfessionalLicenseMigration.Migrate(new[] { new LegacyLicenseSourceRecord { SourceReference = "x", LicenseId = "L" } });
        // The licence's entitlement reference is overwritten after migration, so SaveAsync is
        // expected to throw InvalidDataException and leave no file.
        registry.Licenses[0].EntitlementId = "ENT-000000000000000000000000";
        var path = Path.Combine(Root, "registry.json");
        await Assert.ThrowsAsync<InvalidDataException>(() => new ProfessionalLicenseRegistryStore(path).SaveAsync(registry));
        Assert.False(File.Exists(path));
    }
}
