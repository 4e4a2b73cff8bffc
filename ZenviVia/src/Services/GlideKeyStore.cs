using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The user's own Anthropic key for Glide and AI categorization, if they saved one: glide-key.dat in
/// the home data folder, sealed to this computer's user with DataProtector. BrimeMex's server passes it
/// through to Anthropic; without it the server's own key is used.
/// </summary>
public sealed class GlideKeyStore
{
    public const string FileName = "glide-key.dat";
    private readonly DataService _data;

    public GlideKeyStore(DataService data) => _data = data;

    private string KeyPath => Path.Combine(_data.HomeDataFolder, FileName);

    public bool HasKey => ReadKey() is not null;

    /// <summary>The saved key, or null when none is saved or it can't be opened on this computer.</summary>
    public string? ReadKey()
    {
        if (!File.Exists(KeyPath)) return null;
        try
        {
            var key = DataProtector.UnprotectString(DurableFile.ReadAllBytesShared(KeyPath)).Trim();
            return key.Length == 0 ? null : key;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }
}
