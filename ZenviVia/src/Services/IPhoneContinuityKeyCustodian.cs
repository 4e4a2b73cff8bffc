namespace ZenviVia.Services;

/// <summary>The continuity keys the Phone inbox opens (ProtectedPhoneContinuityKeyCustodian).</summary>
public interface IPhoneContinuityKeyCustodian
{
    /// <summary>Decrypts this exact confirmed enrollment to its private roles in memory.</summary>
    ContinuityDesktopKeys Open(string household, string device, string pairing);

    /// <summary>Retires every enrollment this desktop holds.</summary>
    void RetireAllEnrollments();
}
