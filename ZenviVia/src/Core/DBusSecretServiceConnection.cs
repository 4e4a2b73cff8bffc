using System.Security.Cryptography;
using Tmds.DBus.Protocol;

namespace ZenviVia.Core;

/// <summary>
/// The calls <see cref="LinuxSecretStore"/> makes on the freedesktop Secret Service. Object paths
/// are passed as strings; the connection owns one open session and closes it on Dispose.
/// </summary>
internal interface ISecretServiceConnection : IDisposable
{
    /// <summary>Items whose attributes match, split into unlocked and locked ones.</summary>
    (string[] Unlocked, string[] Locked) SearchItems(IReadOnlyDictionary<string, string> attributes);

    /// <summary>The item's Created stamp in Unix seconds; 0 when the keyring does not record it.</summary>
    ulong GetItemCreated(string item);

    byte[] GetSecret(string item);

    /// <summary>Creates a new item (never replacing one) and returns its path.</summary>
    string CreateItem(string collection, string label, IReadOnlyDictionary<string, string> attributes,
        byte[] secret, string contentType);

    /// <summary>The collection behind the "default" alias, or null when there is none.</summary>
    string? ReadDefaultCollection();

    bool IsCollectionLocked(string collection);

    void DeleteItem(string item);
}

/// <summary>
/// Thrown by <see cref="DBusSecretServiceConnection.Open"/> only when the Secret Service is proven
/// absent: there is no session bus, or nothing on it owns or can start org.freedesktop.secrets.
/// </summary>
internal sealed class SecretServiceAbsentException : Exception
{
    internal SecretServiceAbsentException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// A Secret Service connection over the D-Bus session bus, with a "plain" session: the secret
/// travels unencrypted over the local bus socket, which only this user can open.
/// </summary>
internal sealed class DBusSecretServiceConnection : ISecretServiceConnection
{
    private const string Destination = "org.freedesktop.secrets";
    private const string ServicePath = "/org/freedesktop/secrets";
    private const string ServiceInterface = "org.freedesktop.Secret.Service";
    private const string CollectionInterface = "org.freedesktop.Secret.Collection";
    private const string ItemInterface = "org.freedesktop.Secret.Item";
    private const string SessionInterface = "org.freedesktop.Secret.Session";
    private const string PropertiesInterface = "org.freedesktop.DBus.Properties";
    private const string NoObject = "/";
    /// <summary>A keyring that does not answer within this time counts as a failed call, never as absent.</summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);

    /// <summary>MessageWriter is a struct: the arguments must be written through a reference to the one writer.</summary>
    private delegate void ArgsWriter(ref MessageWriter writer);

    private readonly DBusConnection _bus;
    private readonly string _session;

    private DBusSecretServiceConnection(DBusConnection bus, string session)
    {
        _bus = bus;
        _session = session;
    }

    internal static ISecretServiceConnection Open()
    {
        string? address = DBusAddress.Session;
        if (string.IsNullOrEmpty(address))
            throw new SecretServiceAbsentException("There is no D-Bus session bus.");
        var bus = new DBusConnection(address);
        try
        {
            try
            {
                Wait(bus.ConnectAsync().AsTask());
            }
            catch (DBusConnectFailedException ex)
            {
                throw new SecretServiceAbsentException("The D-Bus session bus does not accept connections.", ex);
            }
            string session;
            try
            {
                session = Call(bus, Destination, ServicePath, ServiceInterface, "OpenSession", "sv",
                    (ref MessageWriter w) => { w.WriteString("plain"); w.WriteVariantString(""); },
                    static (m, _) =>
                    {
                        var r = m.GetBodyReader();
                        r.ReadVariantValue();
                        return r.ReadObjectPathAsString();
                    });
            }
            catch (DBusErrorReplyException ex) when (ex.ErrorName is "org.freedesktop.DBus.Error.ServiceUnknown"
                or "org.freedesktop.DBus.Error.NameHasNoOwner")
            {
                throw new SecretServiceAbsentException("No Secret Service runs on the session bus.", ex);
            }
            return new DBusSecretServiceConnection(bus, session);
        }
        catch
        {
            bus.Dispose();
            throw;
        }
    }

    public (string[] Unlocked, string[] Locked) SearchItems(IReadOnlyDictionary<string, string> attributes) =>
        Call(ServicePath, ServiceInterface, "SearchItems", "a{ss}",
            (ref MessageWriter w) => WriteAttributes(ref w, attributes),
            static (m, _) =>
            {
                var r = m.GetBodyReader();
                var unlocked = r.ReadArrayOfObjectPath();
                var locked = r.ReadArrayOfObjectPath();
                return (Array.ConvertAll(unlocked, p => p.ToString()), Array.ConvertAll(locked, p => p.ToString()));
            });

    public ulong GetItemCreated(string item) =>
        GetProperty(item, ItemInterface, "Created").GetUInt64();

    public byte[] GetSecret(string item) =>
        Call(item, ItemInterface, "GetSecret", "o",
            (ref MessageWriter w) => w.WriteObjectPath(_session),
            static (m, _) =>
            {
                // Secret struct (oayays): session, parameters, value, content type.
                var r = m.GetBodyReader();
                r.AlignStruct();
                r.ReadObjectPathAsString();
                r.ReadArrayOfByte();
                var value = r.ReadArrayOfByte();
                r.ReadString();
                return value;
            });

    public string CreateItem(string collection, string label, IReadOnlyDictionary<string, string> attributes,
        byte[] secret, string contentType)
    {
        var (item, prompt) = Call(collection, CollectionInterface, "CreateItem", "a{sv}(oayays)b",
            (ref MessageWriter w) =>
            {
                var properties = w.WriteDictionaryStart();
                w.WriteDictionaryEntryStart();
                w.WriteString("org.freedesktop.Secret.Item.Label");
                w.WriteVariantString(label);
                w.WriteDictionaryEntryStart();
                w.WriteString("org.freedesktop.Secret.Item.Attributes");
                w.WriteVariant(new Dict<string, string>(new Dictionary<string, string>(attributes)).AsVariantValue());
                w.WriteDictionaryEnd(properties);
                w.WriteStructureStart();
                w.WriteObjectPath(_session);
                w.WriteArray(Array.Empty<byte>());
                w.WriteArray(secret);
                w.WriteString(contentType);
                // Never replace: concurrent copies each create their own item and settle on the oldest.
                w.WriteBool(false);
            },
            static (m, _) =>
            {
                var r = m.GetBodyReader();
                return (r.ReadObjectPathAsString(), r.ReadObjectPathAsString());
            });
        // A prompt means the keyring wants the user to confirm; nothing was created yet.
        if (prompt != NoObject || item == NoObject)
            throw new CryptographicException("The keyring asked for confirmation before saving the master key.");
        return item;
    }

    public string? ReadDefaultCollection()
    {
        string path = Call(ServicePath, ServiceInterface, "ReadAlias", "s",
            (ref MessageWriter w) => w.WriteString("default"),
            static (m, _) => m.GetBodyReader().ReadObjectPathAsString());
        return path == NoObject ? null : path;
    }

    public bool IsCollectionLocked(string collection) =>
        GetProperty(collection, CollectionInterface, "Locked").GetBool();

    public void DeleteItem(string item)
    {
        string prompt = Call(item, ItemInterface, "Delete", null, null,
            static (m, _) => m.GetBodyReader().ReadObjectPathAsString());
        if (prompt != NoObject)
            throw new CryptographicException("The keyring asked for confirmation before deleting an item.");
    }

    public void Dispose()
    {
        try
        {
            Call(_session, SessionInterface, "Close", null, null, static (_, _) => true);
        }
        catch (Exception)
        {
            // Closing the bus ends the session as well.
        }
        _bus.Dispose();
    }

    private VariantValue GetProperty(string path, string @interface, string name) =>
        Call(path, PropertiesInterface, "Get", "ss",
            (ref MessageWriter w) => { w.WriteString(@interface); w.WriteString(name); },
            static (m, _) => m.GetBodyReader().ReadVariantValue());

    private T Call<T>(string path, string @interface, string member, string? signature,
        ArgsWriter? writeArgs, MessageValueReader<T> read) =>
        Call(_bus, Destination, path, @interface, member, signature, writeArgs, read);

    private static T Call<T>(DBusConnection bus, string destination, string path, string @interface, string member,
        string? signature, ArgsWriter? writeArgs, MessageValueReader<T> read)
    {
        MessageBuffer message;
        var writer = bus.GetMessageWriter();
        try
        {
            writer.WriteMethodCallHeader(destination: destination, path: path, @interface: @interface,
                member: member, signature: signature);
            writeArgs?.Invoke(ref writer);
            message = writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }
        return Wait(bus.CallMethodAsync(message, read));
    }

    private static void WriteAttributes(ref MessageWriter writer, IReadOnlyDictionary<string, string> attributes)
    {
        var dict = writer.WriteDictionaryStart();
        foreach (var (key, value) in attributes)
        {
            writer.WriteDictionaryEntryStart();
            writer.WriteString(key);
            writer.WriteString(value);
        }
        writer.WriteDictionaryEnd(dict);
    }

    private static void Wait(Task task) => task.WaitAsync(CallTimeout).GetAwaiter().GetResult();

    private static T Wait<T>(Task<T> task) => task.WaitAsync(CallTimeout).GetAwaiter().GetResult();
}
