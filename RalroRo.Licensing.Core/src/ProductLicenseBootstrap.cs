/*
 * Defines the inputs and outputs of a product license bootstrap. The options carry the required
 * profile, default key and endpoint values, customer contact fields, and optional overrides.
 * EffectiveMachineFingerprint picks between an explicit fingerprint and a default one built from
 * the profile's license scope. The result reports CanRun through its runtime summary, along with
 * flags for which screen or form to show.
 */
namespace RalroRo.Licensing.Core;

public sealed class ProductLicenseBootstrapOptions
{
    /// <summary>
    /// The profile must be set at initialization, and EffectiveMachineFingerprint reads its
    /// LicenseScope.
    /// </summary>
    public required ProductLicenseProfile Profile { get; init; }

    /// <summary>
    /// This is the default application version string, used when the caller does not set one.
    /// </summary>
    public string AppVersion { get; init; } = "5.8.259";

    /// <summary>
    /// This is the default public key in PEM form, and it can be replaced through init.
    /// </summary>
    public string PublicKeyPem { get; init; } =
        "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvkDkOoGQ30vsE0hOoQPl\nCaxEv7c4YnhceV2+GYg+nr2TX8wbR2E3a/fMp8LLw4JLuEGE+yY8zV2XZtvLbb4m\nikaG8AkNsIYOEjM5EDusOxF9afMohJvs53GRgkl2Qb3522MtTgMsgV0gI7Exb9zU\nSB9kw/aMc1vRpQuYq3Njxnm4KIMTIl/ke1OB4PF2Rx0Ws60E6E3SSxQ5Z0iFgfFN\nOU8HahJXYyb/HbK/zbSHFCrNR38kJBBDMndg8HDECALms8MgZAFgHxjpFj1QJxMx\np62GIDAh10W2ZNmpJMMj7hFhEANSED5tcbzThfLuz7BLag/F8j1bJRPNZUvRAPpH\nxQIDAQAB\n-----END PUBLIC KEY-----";

    public string GatewayBaseUrl { get; init; } = "https://licensing.example/license-api/index.php";

    /// <summary>
    /// This flag defaults to false.
    /// </summary>
    public bool AllowUnsignedLicenseForDevelopment { get; init; }

    public string AdminToken { get; init; } = string.Empty;

    public string MachineFingerprint { get; init; } = string.Empty;

    public DeviceIdentityEvidence? DeviceIdentityOverride { get; init; }

    public IProductLicenseCommitParticipant? CommitParticipant { get; init; }

    public string CompanyName { get; init; } = string.Empty;

    public string ContactName { get; init; } = string.Empty;

    public string ContactPhone { get; init; } = string.Empty;

    public string ContactEmail { get; init; } = string.Empty;

    /// <summary>
    /// The value is recomputed on every read. An explicit fingerprint is trimmed and uppercased, so
    /// " ab12 " becomes "AB12", and otherwise the default for the profile's license scope is used.
    /// </summary>
    public string EffectiveMachineFingerprint
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(MachineFingerprint))
            {
                return MachineFingerprint.Trim().ToUpperInvariant();
            }
            return MachineFingerprintProvider.CreateDefaultFingerprint(Profile.LicenseScope);
        }
    }
}

public sealed class ProductLicenseBootstrapResult
{
    /// <summary>
    /// CanRun is delegated to Runtime, which starts as an empty summary rather than null.
    /// </summary>
    public bool CanRun => Runtime.CanRun;

    public LicensePayload? License { get; init; }

    public LicenseRuntimeSummary Runtime { get; init; } = new();

    public ActivationRequestPayload? Request { get; init; }

    public bool ActivationAcknowledged { get; init; }

    public CustomerProfileSnapshot? CustomerProfile { get; init; }

    public string LicensePath { get; init; } = string.Empty;

    public string RequestPath { get; init; } = string.Empty;

    /// <summary>
    /// These flags default to false until the producer sets them.
    /// </summary>
    public bool ShouldShowInitialForm { get; init; }

    public bool ShouldShowRenewalForm { get; init; }

    public bool ShouldShowConnectionScreen { get; init; }

    public bool DeviceVerificationRequired { get; init; }

    public string Message { get; init; } = string.Empty;

    public string RecoveryStatus { get; init; } = string.Empty;

    public bool LocalCommitCoordinated { get; init; }
}
