/*
 * Positional record with value equality, grouping a license, an activation request,
 * acknowledgement ID and proof, and whether acknowledgement is required.
 */
namespace RalroRo.Licensing.Core;

public sealed record ProductLicenseCommitContext(
    LicensePayload License,
    ActivationRequestPayload ActivationRequest,
    string AcknowledgementRequestId,
    string AcknowledgementRequestProof,
    bool RequiresActivationAcknowledgement);
