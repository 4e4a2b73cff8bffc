/*
 * Declares immutable records with no logic of their own: an identifier binding, a balance
 * proposal, an envelope carrying the binding beside string-encoded crypto fields, per-device trust
 * data, and a binding-plus-proposal pair.
 */
namespace ZenviVia.Core;

public sealed record ContinuityBinding(
    string SourceHouseholdId,
    string TargetHouseholdHash,
    string DeviceId,
    string PairingId,
    string PhoneKeyHash,
    string RecipientKeyHash,
    string HandoffId,
    long LogicalClock,
    string CreatedAtUtc,
    string PacketId);

public sealed record ContinuityBalanceProposal(
    string Kind,
    int AccountId,
    string AsOf,
    string Amount);

public sealed record ContinuityEnvelope(
    int SchemaVersion,
    ContinuityBinding Binding,
    string EphemeralPublicKey,
    string Nonce,
    string Ciphertext,
    string Signature);

/// <summary>
/// The byte[] key members make record equality compare array references, not key contents.
/// </summary>
public sealed record ContinuityTrust(
    string SourceHouseholdId,
    string TargetHouseholdHash,
    string DeviceId,
    string PairingId,
    byte[] PhonePublicKey,
    byte[] RecipientPublicKey,
    byte[] ReceiptPublicKey,
    bool Revoked,
    string Scope,
    bool CanWriteOfficialRecords);

public sealed record ContinuityVerifiedProposal(
    ContinuityBinding Binding,
    ContinuityBalanceProposal Proposal);
