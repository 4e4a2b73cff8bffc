/*
 * Copies a verification's fields into a new stored verdict, then seals it with a hash computed
 * over those fields.
 */
namespace ZenviVia.Services;

public sealed partial class AccountStatementStoredVerdict
{
    /// <summary>Stores a verification, sealing it with the verdict hash DataService validates on load.</summary>
    public static AccountStatementStoredVerdict FromVerification(AccountStatementVerification verification)
    {
        // A verification with no ReconciledAtUtc is stored as DateTime's default value, and
        // Differences is copied into a new list.
        var verdict = new AccountStatementStoredVerdict
        {
            Status = verification.Status,
            VerificationValue = verification.VerificationValue,
            Reason = verification.Reason,
            InputHash = verification.InputHash,
            OverlapFingerprint = verification.OverlapFingerprint,
            IsChecked = verification.IsChecked,
            RepairCount = verification.RepairCount,
            ReconciledAtUtc = verification.ReconciledAtUtc.GetValueOrDefault(),
            Differences = verification.Differences.ToList()
        };
        // Computed last, once every field is set: changing a field after this would leave a hash
        // that no longer matches.
        verdict.VerdictHash = DataService.ComputeAccountStatementVerdictHash(verdict);
        return verdict;
    }
}
