namespace ZenviVia.Services;

/// <summary>
/// The recovery key offered with a backup. Keying can be off, in which case
/// no key is offered.
/// </summary>
/// <param name="KeyId">
/// The <c>key_id</c> of the current public key. Null when there is no key.
/// </param>
public sealed record BackupRecoveryKeyOffer(string? KeyId);
