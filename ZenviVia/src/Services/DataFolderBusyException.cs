namespace ZenviVia.Services;

/// <summary>
/// Thrown when the user's data folder is held by another process.
/// <b>Distinct from a wrong key</b>: the lock stops the write before it
/// starts, so no key check is ever performed; telling the two apart tells the user
/// the password isn't the problem, and saves a doomed prompt.
///
/// <para>
/// <b>Held, not "another BrimeMex is running".</b> The data folder is a real
/// file-lock target (<see cref="Persistence.DataEncryptionCommitment"/>), but not a
/// reliable "is BrimeMex running" signal — any other tool holding the folder
/// (backup, sync, a concurrent CLI) produces exactly the same failure. So the
/// message says "another program is holding your data folder", not "another
/// BrimeMex is running".
/// </para>
///
/// <para>
/// <b>Sibling to <see cref="WrongPasswordException"/>, not a subtype.</b> Both
/// derive from <see cref="IOException"/>, but neither derives from the other: a busy
/// lock is not a key-validation failure, and retagging one as the other would route
/// the UI to the wrong recovery. The distinct type is what lets the UI tell an
/// already-open application ("close BrimeMex first") from a wrong password
/// ("try again").
/// </para>
/// </summary>
public sealed class DataFolderBusyException(string message) : IOException(message);
