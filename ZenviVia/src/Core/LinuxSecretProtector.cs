using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Core;

/// <summary>The .NET-facing Linux Secret Service protector.</summary>
internal static class LinuxSecretProtector
{
    /// <summary>The store's lock keeps a concurrent save and load from
    /// creating different master keys.</summary>
    private static readonly LinuxSecretStore Store = new(
        DBusSecretServiceConnection.Open, TimeProvider.System, Thread.Sleep);

    /// <summary>False when no keyring service is installed (headless
    /// Linux, a minimal image) or it has no unlocked default collection.</summary>
    internal static bool IsAvailable => Store.IsAvailable;

    /// <summary>Creates the master key on first use (random 32 bytes,
    /// stored base64 in an item labelled "BrimeMex Money master key").
    /// CryptographicException when no keyring is running, a locked
    /// keyring refuses the save, the keyring's state cannot be read, or its item metadata
    /// lacks the creation time needed to choose one master key safely.</summary>
    internal static byte[] Protect(byte[] plaintext) => Store.Protect(plaintext);

    /// <summary>CryptographicException on tampered data or when the keyring
    /// holds no master key; never creates one.</summary>
    internal static byte[] Unprotect(byte[] ciphertext) => Store.Unprotect(ciphertext);

    /// <summary>Returns the plaintext unchanged only when the keyring service
    /// is proven absent; any other failure is reported.</summary>
    internal static byte[] ProtectOrPassThrough(byte[] plaintext) =>
        Store.ProtectOrPassThrough(plaintext);

    /// <summary>Data that is not an envelope passes through while the keyring
    /// cannot be used; everything else must decrypt.</summary>
    internal static byte[] UnprotectOrPassThrough(byte[] blob) =>
        Store.UnprotectOrPassThrough(blob);
}

/// <summary>
/// Linux master-key store backed by the freedesktop
/// Secret Service (GNOME Keyring, KWallet's FDO service, and equivalents). The key
/// lives in the local keyring, never beside the data.
///
/// The keyring is shared with every other process of the desktop session
/// and another copy of BrimeMex may be creating or reading the same
/// application-owned item. The oldest stamped item wins; a key this process
/// created that lost is deleted. A winner that cannot be settled or read
/// fails closed.
/// </summary>
internal sealed class LinuxSecretStore
{
    // Identity of the stored master key.
    internal const string AttrServiceKey = "service";
    internal const string AttrServiceVal = "com.minovo.zenvivia.master-key";
    internal const string AttrAccountKey = "account";
    internal const string AttrAccountVal = "ZenviVia";
    internal const string ItemLabel = "BrimeMex Money master key";
    internal const string ContentType = "text/plain";
    private const int MaxSettleRounds = 3;
    private const int MaxVanishedRetries = 3;

    internal static readonly IReadOnlyDictionary<string, string> Attributes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [AttrServiceKey] = AttrServiceVal,
            [AttrAccountKey] = AttrAccountVal,
        };

    /// <summary>
    /// Added past the next second boundary so a search after the sleep falls clearly in a later
    /// second than the stamp.
    /// </summary>
    private static readonly TimeSpan SettleMargin = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// A settle wait longer than this means the keyring stamp is well ahead of this clock, so the
    /// wait is reported as a clock disagreement.
    /// </summary>
    private static readonly TimeSpan MaxSettleWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting characters, so corrupted secret bytes fail
    /// as malformed instead of decoding to a different key.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    private readonly Func<ISecretServiceConnection> _connect;
    private readonly TimeProvider _time;
    private readonly Action<TimeSpan> _sleep;
    private readonly object _gate = new();
    private byte[]? _key;
    // Set once the keyring holds a readable key or has an unlocked default
    // collection to save one in. The key itself is created on demand.
    private bool _usable;

    internal LinuxSecretStore(
        Func<ISecretServiceConnection> connect, TimeProvider time, Action<TimeSpan> sleep)
    {
        _connect = connect;
        _time = time;
        _sleep = sleep;
    }

    /// <summary>
    /// False only when the keyring service is proven absent or has no
    /// unlocked default collection. Other failures count as a possible key.
    /// </summary>
    internal bool IsAvailable => Probe() != KeyringState.Unavailable;

    private enum KeyringState
    {
        Usable,
        /// <summary>The keyring service is confirmed absent, or it has no
        /// unlocked default collection and no key.</summary>
        Unavailable,
        /// <summary>Any failure that cannot prove absence (denied, a locked
        /// collection, a failed request).</summary>
        KeyMayExist,
    }

    /// <summary>
    /// Distinguishes "provably absent" from every failure that merely
    /// means "can't prove it". A key found on the way is cached.
    /// </summary>
    private KeyringState Probe()
    {
        lock (_gate)
        {
            // A cached key or an earlier successful probe settles the state; the keyring is not
            // contacted again.
            if (_key is not null || _usable)
                return KeyringState.Usable;

            ISecretServiceConnection keyring;
            try
            {
                keyring = _connect();
            }
            catch (SecretServiceAbsentException)
            {
                // Only this exception proves the service is absent, and that proof is what allows
                // data to pass through unencrypted.
                return KeyringState.Unavailable;
            }
            catch (Exception)
            {
                return KeyringState.KeyMayExist;
            }

            using (keyring)
            {
                // A master key already living in the keyring is cached for
                // later use.
                byte[]? existing;
                try
                {
                    existing = ReadWinningKey(keyring);
                }
                catch (Exception)
                {
                    // Failing to read a key that may exist must never be taken as absence, or data
                    // could be saved unprotected next to a real key.
                    return KeyringState.KeyMayExist;
                }
                if (existing is not null)
                {
                    _key = existing;
                    _usable = true;
                    return KeyringState.Usable;
                }

                // No key yet: the keyring is usable only if its default
                // collection is unlocked.
                try
                {
                    // No key and no unlocked default collection means nothing could be read or
                    // created, so pass-through is allowed.
                    if (WritableDefaultCollection(keyring) is null)
                        return KeyringState.Unavailable;
                }
                catch (Exception)
                {
                    return KeyringState.KeyMayExist;
                }
                _usable = true;
                return KeyringState.Usable;
            }
        }
    }

    internal byte[] Protect(byte[] plaintext) =>
        AesGcmEnvelope.Encrypt(GetKey(allowCreate: true), plaintext);

    internal byte[] Unprotect(byte[] ciphertext) =>
        AesGcmEnvelope.Decrypt(GetKey(allowCreate: false), ciphertext);

    internal byte[] ProtectOrPassThrough(byte[] plaintext) =>
        Probe() == KeyringState.Unavailable ? plaintext : Protect(plaintext);

    internal byte[] UnprotectOrPassThrough(byte[] blob)
    {
        // Data that is not an envelope is returned as is unless the keyring
        // is usable; everything else must decrypt.
        if (!AesGcmEnvelope.LooksEnveloped(blob) &&
            Probe() != KeyringState.Usable)
            return blob;
        return Unprotect(blob);
    }

    private byte[] GetKey(bool allowCreate)
    {
        lock (_gate)
        {
            if (_key is not null)
                return _key;

            try
            {
                using ISecretServiceConnection keyring = _connect();
                byte[]? existing = ReadWinningKey(keyring);
                if (existing is not null)
                {
                    _usable = true;
                    return _key = existing;
                }
                // Unprotect never creates a key: a new key could not decrypt data written under
                // the old one.
                if (!allowCreate)
                    throw new CryptographicException(
                        "The Linux keyring holds no BrimeMex master key. Data " +
                        "protected under the original key needs that key; " +
                        "BrimeMex did not create a new one.");

                // Create in an unlocked default collection so it
                // follows the user's login keyring.
                string collection = WritableDefaultCollection(keyring)
                    ?? throw new CryptographicException(
                        "The Linux keyring has no unlocked default collection, so " +
                        "BrimeMex cannot save a master key. Unlock the keyring, " +
                        "then try again.");
                _usable = true;
                return _key = CreateAndConverge(keyring, collection);
            }
            catch (CryptographicException)
            {
                // Keeps the specific keyring messages instead of wrapping them in the generic
                // unavailable one below.
                throw;
            }
            catch (Exception ex)
            {
                throw new CryptographicException(
                    "The Linux keyring is unavailable right now (" + ex.Message + "). " +
                    "Nothing was created or replaced; BrimeMex will try again " +
                    "next time.", ex);
            }
        }
    }

    /// <summary>
    /// Any failure after the keyring listed a matching item is reported
    /// as UnusableKeyException.
    /// </summary>
    private byte[]? ReadWinningKey(ISecretServiceConnection keyring)
    {
        bool listedAny = false;
        try
        {
            return ReadWinningKey(keyring, ref listedAny);
        }
        catch (Exception ex) when (listedAny && ex is not UnusableKeyException)
        {
            throw new UnusableKeyException(ex.Message, ex);
        }
    }

    /// <summary>
    /// The winner is the OLDEST stamped item. A search is trusted only once
    /// it started after the winner's stamp second; until then the store
    /// waits and searches again. Items that vanish between calls cause a
    /// bounded number of fresh passes. Returns null when no item exists.
    /// </summary>
    private byte[]? ReadWinningKey(ISecretServiceConnection keyring, ref bool listedAny)
    {
        int settles = 0;
        int vanished = 0;
        while (true)
        {
            DateTimeOffset searchingAt = _time.GetUtcNow();
            (string[] unlocked, string[] locked) = keyring.SearchItems(Attributes);
            // Recorded before the throws below so the wrapper knows a key exists even when the
            // locked branch fails.
            if (unlocked.Length + locked.Length > 0) listedAny = true;
            // A locked match could be the winner, so reading or creating past it could split the
            // master key.
            if (locked.Length > 0)
                throw LockedKey();
            if (unlocked.Length == 0)
                return null;

            // Null means an item vanished between Search and
            // GetItemCreated: search again.
            List<(string Path, ulong Created)>? candidates = WithCreated(keyring, unlocked);
            if (candidates is null)
            {
                VanishedRetry(ref vanished);
                continue;
            }

            // Unstamped items cannot be ordered against the others; with no stamped item at all no
            // winner can be chosen.
            var stamped = candidates.FindAll(static c => c.Created != 0);
            if (stamped.Count == 0)
                throw UnusableKey();

            var winner = Winner(stamped);
            // Stamps have one-second resolution, so an item committed later in the winner's second
            // could be older by path order and not yet listed.
            if (!SearchCovers(searchingAt, winner.Created))
            {
                // The search may have finished before a concurrent
                // CreateItem committed in the same second. Waiting until
                // the next second makes a subsequent search authoritative
                // for that stamp.
                WaitUntilSettled(winner.Created, settles++);
                continue;
            }

            byte[]? winningKey = ReadKey(keyring, winner.Path);
            if (winningKey is null)
            {
                // The winner vanished between the search and the read.
                VanishedRetry(ref vanished);
                continue;
            }

            return winningKey;
        }
    }

    /// <summary>
    /// Saves a new key, then settles on the oldest stamped item the same
    /// way a read does: another copy's creation may have won the race.
    /// Our item is deleted when it loses, and also when the keyring cannot
    /// stamp it, in which case nothing is used.
    /// </summary>
    private byte[] CreateAndConverge(ISecretServiceConnection keyring, string collection)
    {
        // Stored as base64 ASCII with a text/plain content type; ReadKey reverses this and
        // requires exactly 32 decoded bytes.
        var createdKey = new byte[32];
        RandomNumberGenerator.Fill(createdKey);
        var createdSecret = Encoding.ASCII.GetBytes(
            Convert.ToBase64String(createdKey));
        string own;
        try
        {
            own = keyring.CreateItem(
                collection, ItemLabel, Attributes, createdSecret, ContentType);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(createdKey);
            CryptographicOperations.ZeroMemory(createdSecret);
        }
        int settles = 0;
        int vanished = 0;
        while (true)
        {
            DateTimeOffset searchingAt = _time.GetUtcNow();
            (string[] unlocked, string[] locked) = keyring.SearchItems(Attributes);
            if (locked.Length > 0) throw LockedKey();
            // Our item must show up in our own search, or the stamps cannot be compared and the
            // new key is not trusted.
            if (!Array.Exists(unlocked, p => string.Equals(p, own, StringComparison.Ordinal)))
                throw new CryptographicException(
                    "The keyring did not list the master key BrimeMex just saved, " +
                    "so it was not used.");
            List<(string Path, ulong Created)>? candidates = WithCreated(keyring, unlocked);
            if (candidates is null)
            {
                VanishedRetry(ref vanished);
                continue;
            }
            // First cannot fail: the check above proved own is among the listed paths.
            if (candidates.First(c => string.Equals(c.Path, own, StringComparison.Ordinal)).Created == 0)
            {
                // Without a creation stamp no copy can agree on which key
                // wins, so the new item is removed and not used.
                TryDelete(keyring, own);
                throw new CryptographicException(
                    "This keyring does not record when items were created, so " +
                    "BrimeMex cannot safely agree on one master key. Nothing was " +
                    "encrypted with a new key; use passphrase encryption on this " +
                    "computer.");
            }
            var stamped = candidates.FindAll(static c => c.Created != 0);

            var winner = Winner(stamped);
            if (!SearchCovers(searchingAt, winner.Created))
            {
                WaitUntilSettled(winner.Created, settles++);
                continue;
            }

            byte[]? winningKey = ReadKey(keyring, winner.Path);
            if (winningKey is null)
            {
                VanishedRetry(ref vanished);
                continue;
            }

            // Deleted only once the winner's key has been read, so a failed read never leaves the
            // keyring without our item.
            if (!string.Equals(winner.Path, own, StringComparison.Ordinal))
                TryDelete(keyring, own);

            return winningKey;
        }
    }

    /// <summary>
    /// The collection to create in, but only when it is readable: a
    /// locked one refuses both the save and any later read of it.
    /// </summary>
    private static string? WritableDefaultCollection(ISecretServiceConnection keyring)
    {
        string? collection = keyring.ReadDefaultCollection();
        // A locked default collection counts as unwritable, because a key saved there could not be
        // read back later.
        return collection is not null && !keyring.IsCollectionLocked(collection)
            ? collection
            : null;
    }

    /// <summary>
    /// Pairs every candidate with its creation stamp; null means at
    /// least one named item vanished before its stamp could be read.
    /// </summary>
    private static List<(string Path, ulong Created)>? WithCreated(
        ISecretServiceConnection keyring, string[] paths)
    {
        var candidates = new List<(string Path, ulong Created)>(paths.Length);
        foreach (string path in paths)
        {
            try
            {
                candidates.Add((path, keyring.GetItemCreated(path)));
            }
            catch (Exception)
            {
                // Confirm absence directly before reporting a vanish; an
                // item that is still listed reports the failure.
                if (StillListed(keyring, path))
                    throw;
                return null;
            }
        }
        return candidates;
    }

    private static bool StillListed(ISecretServiceConnection keyring, string path)
    {
        (string[] unlocked, string[] locked) = keyring.SearchItems(Attributes);
        return Array.Exists(
                   unlocked, p => string.Equals(p, path, StringComparison.Ordinal))
               || Array.Exists(
                   locked, p => string.Equals(p, path, StringComparison.Ordinal));
    }

    private static void VanishedRetry(ref int vanished)
    {
        // Allows three fresh passes; the fourth vanish throws.
        if (++vanished > MaxVanishedRetries)
            throw new CryptographicException(
                "The keyring kept changing while BrimeMex read its " +
                "master key, so none was used. Try again in a moment.");
    }

    /// <summary>
    /// Oldest stamp wins; object paths are unique, so the ordinal
    /// comparison decides exact ties lexically.
    /// </summary>
    private static (string Path, ulong Created) Winner(List<(string Path, ulong Created)> candidates)
    {
        var winner = candidates[0];
        foreach (var c in candidates)
        {
            // Ties on the stamp are broken by the lower ordinal path, so every process picks the
            // same winner from the same list.
            if (c.Created < winner.Created ||
                (c.Created == winner.Created &&
                 string.CompareOrdinal(c.Path, winner.Path) < 0))
                winner = c;
        }
        return winner;
    }

    /// <summary>
    /// True once the search started in a later second than the stamp, so
    /// an item created within the stamp's second would have been listed.
    /// </summary>
    private static bool SearchCovers(DateTimeOffset searchedAt, ulong created)
    {
        long searchSecond = searchedAt.ToUnixTimeSeconds();
        // A clock at or before the epoch never covers a stamp, so the store waits instead of
        // trusting the search.
        return searchSecond > 0 && (ulong)searchSecond > created;
    }

    private void WaitUntilSettled(ulong created, int round)
    {
        // The second check keeps created + 1 from overflowing when converted to a DateTimeOffset.
        if (round >= MaxSettleRounds || created >= (ulong)DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            throw ClockDisagrees();

        // Example: stamp 1000 with the clock at 1000.3 s gives a wait of 0.7 s plus the 50 ms
        // margin.
        TimeSpan wait = DateTimeOffset.FromUnixTimeSeconds((long)created + 1) -
            _time.GetUtcNow() + SettleMargin;
        if (wait > MaxSettleWait)
            throw ClockDisagrees();
        // A wait of zero or less means the next second has already started, so the store searches
        // again without sleeping.
        if (wait > TimeSpan.Zero)
            _sleep(wait);
    }

    /// <summary>
    /// Reads and decodes one stored key. Null when the item vanished before
    /// the read; a failed read of an item that is still listed is reported.
    /// A malformed or wrong-length key fails closed and is never replaced.
    /// </summary>
    private static byte[]? ReadKey(ISecretServiceConnection keyring, string path)
    {
        byte[] secret;
        try
        {
            secret = keyring.GetSecret(path);
        }
        catch (Exception)
        {
            if (StillListed(keyring, path))
                throw;
            return null;
        }

        try
        {
            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(
                    StrictUtf8.GetString(secret).Trim());
            }
            catch (Exception ex) when (
                ex is FormatException or DecoderFallbackException)
            {
                throw new CryptographicException(
                    "The BrimeMex master key in the keyring is malformed. " +
                    "It has not been replaced.");
            }

            if (decoded.Length != 32)
            {
                CryptographicOperations.ZeroMemory(decoded);
                throw new CryptographicException(
                    "The BrimeMex master key in the keyring has the wrong " +
                    "length. It has not been replaced.");
            }

            return decoded;
        }
        finally
        {
            // The raw secret bytes are zeroed on every path; only the decoded key is kept.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    private static void TryDelete(ISecretServiceConnection keyring, string path)
    {
        try
        {
            keyring.DeleteItem(path);
        }
        catch (Exception)
        {
            // Best effort, like every keyring cleanup.
        }
    }

    private static CryptographicException LockedKey() =>
        new(
            "The BrimeMex master key is in a locked keyring. Unlock the " +
            "keyring (signing in to the desktop usually does), then try again.");

    private static UnusableKeyException UnusableKey() =>
        new(
            "The keyring lists a BrimeMex master key but does not record when it " +
            "was created, so BrimeMex cannot confirm it is the right one. Nothing " +
            "was used, created or replaced, and nothing was saved unprotected. If " +
            "another BrimeMex window is setting up its key, try again in a moment. " +
            "This keyring does not record when items were created, so a new setup " +
            "on this computer can use passphrase encryption instead.");

    private static CryptographicException ClockDisagrees() =>
        new(
            "The keyring and this computer disagree about the time, so BrimeMex " +
            "cannot confirm which master key to use. Check the computer's clock, " +
            "then try again.");
}

/// <summary>
/// The keyring lists a master key but cannot settle which one to use.
/// </summary>
internal sealed class UnusableKeyException : CryptographicException
{
    internal UnusableKeyException(string message) : base(message) { }

    internal UnusableKeyException(string message, Exception inner) : base(message, inner) { }
}
