/*
 * Exercises the central licence client, its on-disk storage and its signature and revocation
 * checks. Each test builds options bound to a product code unique to the instance, writes licence
 * and state bytes straight to storage through RestoreSnapshotAsync, then reads the verdict back
 * through EvaluateLocalAsync or the storage loaders. The verifier tests sign with a freshly
 * generated RSA key that is not the gateway key, so each path must be refused with its own error
 * code. The health ping test serves a canned JSON reply from a local listener and checks the
 * request path, the posted body and the saved state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRo.MerkeziLisans;

namespace RalroRo.Tests;

/// <summary>
/// Root comes from LicensingTempFolder, and the extra artifact path in Options points inside it, so
/// a test can drop a legacy file there without touching shared folders.
/// </summary>
public class MerkeziLisansTests : LicensingTempFolder
{
    private const string Company = "RalroRoTest";
    /// <summary>
    /// A new value per instance, "P" plus the first 12 hex digits of a Guid, gives every test its
    /// own product code and scope.
    /// </summary>
    private readonly string _product = "P" + Guid.NewGuid().ToString("N").Substring(0, 12);

    /// <summary>
    /// The gateway URL is empty unless a test passes one, and the fingerprint and device id
    /// factories return fixed values that match Document's MachineFingerprint and the revocation
    /// command's 64-character device id.
    /// </summary>
    private MerkeziLisansOptions Options(string gateway = "") => new()
    {
        ProductId = "06b35ad0-678a-4aeb-a7f8-e700f793b307",
        ProductCode = _product,
        ProductScope = _product + ":WindowsStandalone:ETIKET_YAZDIRMA",
        AppDataCompanyName = Company,
        PublicKeyPem = new RalroRo.Licensing.Core.LicenseGatewayOptions().PublicKeyPem,
        GatewayBaseUrl = gateway,
        MachineFingerprintFactory = () => "FP-1",
        CanonicalDeviceIdFactory = () => new string('A', 64),
        AdditionalLicenseArtifactPathsFactory = () => new[] { Path.Combine(Root, "legacy.lic") },
    };

    /// <summary>
    /// Valid from one day ago to thirty days ahead, with the same product, scope and fingerprint as
    /// Options.
    /// </summary>
    private MerkeziLisansDocument Document() => new()
    {
        LicenseId = "LIC-1",
        ProductId = "06b35ad0-678a-4aeb-a7f8-e700f793b307",
        ProductCode = _product,
        ProductScope = _product + ":WindowsStandalone:ETIKET_YAZDIRMA",
        MachineFingerprint = "FP-1",
        ValidFromUtc = DateTimeOffset.UtcNow.AddDays(-1),
        ValidUntilUtc = DateTimeOffset.UtcNow.AddDays(30),
        Signature = Convert.ToBase64String(new byte[256]),
    };

    /// <summary>
    /// Produces UTF-8 bytes, the form RestoreSnapshotAsync writes as file contents.
    /// </summary>
    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    public override void Dispose()
    {
        // The Company folder is removed from both the common and the local application data roots.
        foreach (var folder in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            // Tests of this class run one after another, so the whole test company folder can go.
            var path = Path.Combine(Environment.GetFolderPath(folder), Company);
            // An IOException, such as a file still held open, is ignored so a leftover folder does
            // not fail the test; other exceptions still propagate.
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (IOException) { }
        }

        // Runs after the folder removal, so the base class's own cleanup comes last.
        base.Dispose();
    }

    // Job: central licence evaluation.
    [Fact]
    public async Task EvaluateLocal_NoLicenceIsMissingLicense()
    {
        var result = await new MerkeziLisansClient(Options()).EvaluateLocalAsync();
        // With no stored licence and no legacy file, the verdict is MissingLicense and CanRun is
        // false.
        Assert.Equal(MerkeziLisansStatus.MissingLicense, result.Status);
        Assert.False(result.CanRun);
    }

    [Fact]
    public async Task EvaluateLocal_NoCentralLicenceButLegacyFileLeavesDecisionUnknown()
    {
        // Any file at the extra artifact path, even one holding only empty JSON, turns
        // MissingLicense into Unknown; CanRun still stays false.
        File.WriteAllText(Path.Combine(Root, "legacy.lic"), "{}");
        var result = await new MerkeziLisansClient(Options()).EvaluateLocalAsync();
        Assert.Equal(MerkeziLisansStatus.Unknown, result.Status);
        Assert.False(result.CanRun);
    }

    [Fact]
    public async Task EvaluateLocal_TamperedLicenceFileIsInvalidSignature()
    {
        var options = Options();
        var bytes = Json(Document());
        // Primary and mirror get identical bytes and there are no state files, so the copies agree
        // and the signature check alone decides the verdict.
        await new MerkeziLisansStorage(options).RestoreSnapshotAsync(new MerkeziLisansStorageSnapshot(bytes, bytes, null, null));
        var result = await new MerkeziLisansClient(options).EvaluateLocalAsync();
        Assert.Equal(MerkeziLisansStatus.InvalidSignature, result.Status);
        Assert.False(result.CanRun);
        // The licence id is still reported even though the document failed verification.
        Assert.Equal("LIC-1", result.LicenseId);
    }

    [Fact]
    public async Task EvaluateLocal_UnsignedLicenceIsRefusedEvenWhenOptionAllowsIt()
    {
        var options = Options();
        // Even with the development option set, an empty signature must come back as
        // InvalidSignature.
        options.AllowUnsignedLicenseForDevelopment = true;
        var unsigned = Document();
        unsigned.Signature = string.Empty;
        var bytes = Json(unsigned);
        await new MerkeziLisansStorage(options).RestoreSnapshotAsync(new MerkeziLisansStorageSnapshot(bytes, bytes, null, null));
        Assert.Equal(MerkeziLisansStatus.InvalidSignature, (await new MerkeziLisansClient(options).EvaluateLocalAsync()).Status);
    }

    [Fact]
    public async Task EvaluateLocal_BrokenOrDivergentCopiesAreStorageTampered()
    {
        var options = Options();
        var storage = new MerkeziLisansStorage(options);
        var client = new MerkeziLisansClient(options);
        // An unparseable primary with no mirror counts as storage tampering.
        await storage.RestoreSnapshotAsync(new MerkeziLisansStorageSnapshot(Encoding.UTF8.GetBytes("{bozuk"), null, null, null));
        Assert.Equal(MerkeziLisansStatus.StorageTampered, (await client.EvaluateLocalAsync()).Status);

        var other = Document();
        other.CustomerName = "Başka";
        // Two parseable copies whose contents differ, here in CustomerName, give the same
        // StorageTampered verdict.
        await storage.RestoreSnapshotAsync(new MerkeziLisansStorageSnapshot(Json(Document()), Json(other), null, null));
        Assert.Equal(MerkeziLisansStatus.StorageTampered, (await client.EvaluateLocalAsync()).Status);
    }

    [Fact]
    public async Task EvaluateLocal_BrokenStateAndBackupIsStateTampered()
    {
        var options = Options();
        var bytes = Json(Document());
        var broken = Encoding.UTF8.GetBytes("{x");
        await new MerkeziLisansStorage(options).RestoreSnapshotAsync(new MerkeziLisansStorageSnapshot(bytes, bytes, broken, broken));
        Assert.Equal(MerkeziLisansStatus.StateTampered, (await new MerkeziLisansClient(options).EvaluateLocalAsync()).Status);
    }

    [Fact]
    public async Task SavePulledLicense_RefusesUnverifiedDocumentAndWritesNothing()
    {
        var options = Options();
        var client = new MerkeziLisansClient(options);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.SavePulledLicenseAsync(Document()));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.SavePulledLicenseAndAcknowledgeAsync(Document(), "REQ-1", new string('A', 64)));
        // Both save paths threw, and storage still has no licence, so a refused document leaves
        // nothing on disk.
        Assert.Null(await new MerkeziLisansStorage(options).LoadLicenseAsync());
    }

    // Job: storage snapshot/restore.
    [Fact]
    public async Task Storage_SnapshotRestoresExactBytesAndRemovesNewFiles()
    {
        var options = Options();
        var storage = new MerkeziLisansStorage(options);
        var empty = await storage.CaptureSnapshotAsync();
        var state = Json(new MerkeziLisansState { LastValidatedLicenseId = "LIC-1" });
        var written = new MerkeziLisansStorageSnapshot(Json(Document()), Json(Document()), state, state);
        await storage.RestoreSnapshotAsync(written);

        var captured = await storage.CaptureSnapshotAsync();
        Assert.Equal(written.PrimaryLicense, captured.PrimaryLicense);
        Assert.Equal(written.RuntimeStateBackup, captured.RuntimeStateBackup);
        Assert.Equal("LIC-1", (await storage.LoadLicenseAsync())!.LicenseId);
        Assert.Equal("LIC-1", (await storage.LoadStateAsync())!.LastValidatedLicenseId);

        // Restoring the all-null snapshot removes the primary, mirror and state files, and
        // LoadStateAsync then returns null.
        await storage.RestoreSnapshotAsync(empty);
        var restored = await storage.CaptureSnapshotAsync();
        Assert.Null(restored.PrimaryLicense);
        Assert.Null(restored.MirrorLicense);
        Assert.Null(restored.RuntimeState);
        Assert.Null(await storage.LoadStateAsync());
    }

    [Fact]
    public async Task Storage_BrokenStateFallsBackToBackup()
    {
        var storage = new MerkeziLisansStorage(Options());
        var backup = Json(new MerkeziLisansState { LastValidatedLicenseId = "LIC-B" });
        // The state bytes are unparseable while the backup is valid, so LoadStateAsync returns the
        // backup's LicenseId, "LIC-B".
        await storage.RestoreSnapshotAsync(new MerkeziLisansStorageSnapshot(null, null, Encoding.UTF8.GetBytes("{x"), backup));
        Assert.Equal("LIC-B", (await storage.LoadStateAsync())!.LastValidatedLicenseId);
    }

    // Job: revocation command verification.
    private static MerkeziLisansRevocationCommand Command() => new()
    {
        SchemaVersion = MerkeziLisansRevocationVerifier.LegacySchema,
        CommandId = "CMD-1",
        SequenceNumber = 1,
        Action = MerkeziLisansRevocationVerifier.Action,
        LicenseId = "LIC-1",
        ProductId = "06b35ad0-678a-4aeb-a7f8-e700f793b307",
        CanonicalDeviceId = new string('A', 64),
        IssuedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
        EffectiveAtUtc = DateTimeOffset.UtcNow.ToString("O"),
        KeyId = MerkeziLisansRevocationVerifier.AuthorityKeyId,
    };

    [Fact]
    public void RevocationVerifier_RefusesUnsignedForeignAndMalformedCommands()
    {
        var key = new RalroRo.Licensing.Core.LicenseGatewayOptions().PublicKeyPem;
        var now = DateTimeOffset.UtcNow;
        var command = Command();
        // The contract is valid and there is no signature, so the missing signature is reported
        // before any hash check.
        Assert.False(MerkeziLisansRevocationVerifier.VerifyAuthoritySignature(command, key, now, out var error));
        Assert.Equal("revocation_signature_missing", error);

        var canonical = MerkeziLisansRevocationVerifier.ToCanonicalJson(command);
        // Uppercase hex SHA-256 of the UTF-8 canonical JSON, so the hash matches and only the
        // foreign-key signature is wrong.
        command.CanonicalSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        using (var rsa = RSA.Create(2048))
            command.DigitalSignature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.False(MerkeziLisansRevocationVerifier.VerifyAuthoritySignature(command, key, now, out error));
        Assert.Equal("revocation_signature_invalid", error);

        command.Reason = "changed after hashing";
        // The signature is still foreign, yet a hash mismatch is reported, so the hash is checked
        // before the signature.
        Assert.False(MerkeziLisansRevocationVerifier.VerifyAuthoritySignature(command, key, now, out error));
        Assert.Equal("revocation_canonical_hash_mismatch", error);

        command.SequenceNumber = 0;
        // Both the hash and the signature are now wrong, yet the contract error wins, so with
        // SequenceNumber 0 the contract check comes first.
        Assert.False(MerkeziLisansRevocationVerifier.VerifyAuthoritySignature(command, key, now, out error));
        Assert.Equal("revocation_command_contract_invalid", error);
    }

    [Fact]
    public void ReactivationPolicy_NeedsCommandAndDifferentVerifiedLicence()
    {
        // The checks run in this order: command present, replacement verified, then licence id
        // reuse.
        Assert.False(MerkeziLisansReactivationPolicy.TryValidate(null, true, "LIC-2", out var error));
        Assert.Equal("verified_revocation_command_missing", error);
        Assert.False(MerkeziLisansReactivationPolicy.TryValidate(Command(), false, "LIC-2", out error));
        Assert.Equal("replacement_license_not_verified", error);
        // " lic-1 " matches the command's "LIC-1", so the comparison trims spaces and ignores
        // case.
        Assert.False(MerkeziLisansReactivationPolicy.TryValidate(Command(), true, " lic-1 ", out error));
        Assert.Equal("revoked_license_identity_reused", error);
    }

    [Fact]
    public void CentralSignatureVerifier_RefusesUnsignedAndForeignKeySignatures()
    {
        var key = new RalroRo.Licensing.Core.LicenseGatewayOptions().PublicKeyPem;
        var document = Document();
        document.Signature = string.Empty;
        // An empty signature returns false rather than throwing.
        Assert.False(RalroRo.MerkeziLisans.LicenseSignatureVerifier.Verify(document, key));
        using (var rsa = RSA.Create(2048))
            document.Signature = Convert.ToBase64String(rsa.SignData(
                Encoding.UTF8.GetBytes(RalroRo.MerkeziLisans.LicenseSignatureVerifier.ToCanonicalJsonWithoutSignature(document)),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The signature is over the canonical JSON without the signature field, as the verifier
        // expects, but it is made with a key other than the gateway's.
        Assert.False(RalroRo.MerkeziLisans.LicenseSignatureVerifier.Verify(document, key));
        // An empty public key also yields false rather than an exception.
        Assert.False(RalroRo.MerkeziLisans.LicenseSignatureVerifier.Verify(document, string.Empty));
    }

    // Health ping against a local server: an unsigned revocation command changes nothing.
    [Fact]
    public async Task HealthPing_PostsTelemetryAndIgnoresUnsignedRevocation()
    {
        // Unsigned: CanonicalSha256 and DigitalSignature are unset, so the reply's revocation must
        // be rejected.
        var command = JsonSerializer.Serialize(Command());
        string? posted = null;
        var (baseUrl, paths, listener) = StartJsonServer(request =>
        {
            // Keeps the raw request body so the telemetry fields can be checked.
            posted = new StreamReader(request.InputStream).ReadToEnd();
            return "{\"ok\":true,\"revoked\":true,\"revocationCommand\":" + command + "}";
        });
        // Disposing the listener at the end of the test stops the local server.
        using var _ = listener;
        // Only the script path is configured; the client adds the health-ping route as a query
        // string.
        var options = Options(baseUrl + "/license-api/index.php");
        var result = await new MerkeziLisansClient(options).TrySendHealthPingAsync("5.8.259");

        // The reply says revoked, but because the command fails verification the decision is
        // ContinueUnchanged and the message carries the verifier's error.
        Assert.Equal(MerkeziLisansOnlineDecision.ContinueUnchanged, result.Decision);
        Assert.Equal("revocation_signature_missing", result.Message);
        Assert.Equal(new[] { "/license-api/index.php?route=health-ping" }, paths);
        // No licence is stored, so the ping reports the local MissingLicense status.
        Assert.Contains("\"runtimeStatus\":\"MissingLicense\"", posted);
        var state = await new MerkeziLisansStorage(options).LoadStateAsync();
        // The ping time is saved, but RevokedAtUtc stays null because the unsigned revocation was
        // not applied.
        Assert.NotNull(state!.LastHealthPingUtc);
        Assert.Null(state.RevokedAtUtc);
        // A second ping right away is skipped as not yet due, based on the saved
        // LastHealthPingUtc.
        Assert.Equal("health_ping_not_due", (await new MerkeziLisansClient(options).TrySendHealthPingAsync("5.8.259")).Message);
    }
}
