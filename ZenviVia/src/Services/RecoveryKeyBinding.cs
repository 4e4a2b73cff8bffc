namespace ZenviVia.Services;

/// <summary>
/// Public identifiers of an encrypted-folder recovery marker: the data folder, which data key
/// it belongs to, and the marker's fingerprint.
/// </summary>
public sealed record RecoveryKeyBinding(
    string DataFolder,
    string DataKeyId,
    string MarkerFingerprint);
