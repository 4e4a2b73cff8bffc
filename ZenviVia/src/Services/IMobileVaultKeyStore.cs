namespace ZenviVia.Services;

/// <summary>Holds the current mobile vault key of each household (ProtectedMobileVaultKeyStore).</summary>
public interface IMobileVaultKeyStore
{
    MobileVaultKeyRecord? Load(string householdId);
    void Save(string householdId, MobileVaultKeyRecord record);
}
