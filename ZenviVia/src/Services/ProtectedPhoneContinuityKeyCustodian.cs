/*
 * Keeps this desktop's phone continuity enrollments. It creates P-256 key pairs for each offer,
 * stores them in a data-protected JSON key ring, records the phone's signed response and later
 * reopens the private keys in memory. Each enrollment carries a desktop epoch that must keep
 * rising, so the highest epoch issued is also kept as plain text in a separate floor file, and
 * Begin writes that floor before it saves the ring. Every public instance method takes the data
 * write lease and loads the ring from disk under it. The usual order is Begin, then
 * InspectResponse and Confirm on the phone's reply, then Open. Revoke and RetireAllEnrollments
 * clear the private keys but keep the entries, whose epochs still count when the next floor is
 * worked out.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed partial class ProtectedPhoneContinuityKeyCustodian : IPhoneContinuityKeyCustodian
{
    /// <summary>
    /// Supplies the write lease that every public instance method holds, and the home data folder
    /// where both files live.
    /// </summary>
    private DataService gse;

    /// <summary>
    /// Consulted by ActiveDevice so that only paired, unrevoked phones with no pending relay state
    /// can be enrolled or opened.
    /// </summary>
    private MobilePairedDeviceRegistry gsf;

    /// <summary>
    /// Shared by Serialize, Parse, Load and Save. Unknown JSON members are rejected and nesting is
    /// limited to depth 8, so a stored ring or a response carrying extra fields fails instead of
    /// being silently accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8
    };

    /// <summary>
    /// The data-protected key ring file in the home data folder. RetireAllEnrollments moves it
    /// aside if it can't be read.
    /// </summary>
    public const string FileName = "mobile-continuity-keys.dat";

    /// <summary>
    /// Plain-text decimal epoch floor kept beside the key ring. It is deliberately left in place
    /// when the key ring is retired.
    /// </summary>
    public const string EpochFloorFileName = "mobile-continuity-epoch-floor.dat";

    /// <summary>
    /// The desktop epoch is capped at 2^53 - 1 because the phone's JSON number
    /// state cannot represent larger integers losslessly, and the key ring carries
    /// it as a JSON number. Past that cap no valid epoch exists, so the floor must
    /// stop accepting raises rather than persist a value that cannot round-trip.
    /// </summary>
    private const long ProtocolMaxDesktopEpoch = 9_007_199_254_740_991L;

    /// <summary>
    /// NeverWritten reads as floor 0 and allows enrollment. Unreadable blocks enrollment instead of
    /// guessing a value.
    /// </summary>
    private enum FloorKind
    {
        NeverWritten,
        Recorded,
        Unreadable
    }

    /// <summary>
    /// ReadOnly is set only for a Recorded floor on Windows, where the file's read-only attribute
    /// means Begin could not raise it.
    /// </summary>
    private readonly record struct FloorState(FloorKind Kind, long Value, bool ReadOnly);

    /// <summary>
    /// The notice texts are composed from shared fragments. EnrollmentUnavailableReason returns the
    /// Notice forms, and the Refusal forms, which prefix that no enrollment was made, go into
    /// thrown exceptions.
    /// </summary>
    private const string NumberedBy = "It numbers each phone enrollment with a count kept in your data folder, and ";

    private const string NotYourRecords = " The count problem doesn't affect your desktop financial records.";

    private const string FloorUnreadableNotice =
        "BrimeMex can't create a new phone enrollment on this computer. " + NumberedBy +
        "that count can't be read. Without it, a new enrollment could reuse a number your phone has " +
        "already accepted, and your phone would reject it." + NotYourRecords;

    private const string FloorUnwritableNotice =
        "BrimeMex can't create a new phone enrollment on this computer. " + NumberedBy +
        "that count can't be updated, which has to happen before a new enrollment is created." + NotYourRecords;

    private const string CeilingNotice =
        "BrimeMex can't create another phone enrollment on this computer. " + NumberedBy +
        "that count has reached the highest number a phone accepts." + NotYourRecords;

    private const string FloorUnreadableRefusal =
        "No new enrollment was created. " + FloorUnreadableNotice;

    private const string FloorUnwritableRefusal =
        "No new enrollment was created. " + FloorUnwritableNotice;

    private const string CeilingRefusal =
        "No new enrollment was created. " + CeilingNotice;

    /// <summary>
    /// Both dependencies are kept for the object's lifetime; no work happens until a method is
    /// called.
    /// </summary>
    public ProtectedPhoneContinuityKeyCustodian(DataService data, MobilePairedDeviceRegistry devices)
    {
        gse = data;
        gsf = devices;
    }

    /// <summary>
    /// Reads the durable epoch floor, or <c>0</c> on a desktop with no floor
    /// written yet. An unreadable floor throws rather than reading as zero.
    /// </summary>
    public static long ReadEpochFloor(string homeDataFolder)
    {
        long floor;
        // A NeverWritten floor comes back as success with value 0, so only an Unreadable floor
        // reaches the throw.
        if (!TryReadEpochFloor(homeDataFolder, out floor))
        {
            throw new ContinuityEnrollmentUnavailableException(FloorUnreadableRefusal);
        }

        return floor;
    }

    private static bool TryReadEpochFloor(string homeDataFolder, out long floor)
    {
        FloorState state = ReadFloor(homeDataFolder);
        floor = state.Value;
        // Value is 0 for both NeverWritten and Unreadable, so callers must check the result and
        // not the value.
        return state.Kind != FloorKind.Unreadable;
    }

    /// <summary>
    /// Classifies the current desktop's ability to number a new enrollment,
    /// from the epoch floor's state only. A null result means this desktop
    /// can number a new enrollment.
    /// </summary>
    public static string? EnrollmentUnavailableReason(string homeDataFolder)
    {
        // Checks run in a fixed order: unreadable first, then the ceiling, then read-only. A floor
        // at the cap reports the ceiling even when the file is also read-only.
        FloorState floor = ReadFloor(homeDataFolder);
        if (floor.Kind == FloorKind.Unreadable)
        {
            return FloorUnreadableNotice;
        }

        // A floor equal to the cap already blocks enrollment, because Begin would compute an epoch
        // one past it.
        if (floor.Value >= ProtocolMaxDesktopEpoch)
        {
            return CeilingNotice;
        }

        return floor.ReadOnly ? FloorUnwritableNotice : null;
    }

    private static FloorState ReadFloor(string homeDataFolder)
    {
        // Returned for every failure below: an I/O or access error, a directory in place of the
        // file, an oversize file or text that does not parse.
        var unreadable = new FloorState(FloorKind.Unreadable, 0L, ReadOnly: false);
        string path = Path.Combine(homeDataFolder, EpochFloorFileName);
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or missing folder means no floor was ever written, which is treated
            // as 0 and does not block enrollment.
            return new FloorState(FloorKind.NeverWritten, 0L, ReadOnly: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return unreadable;
        }

        if (attributes.HasFlag(FileAttributes.Directory))
        {
            return unreadable;
        }

        try
        {
            // A valid floor is at most 16 digits plus a newline, so anything over 64 bytes is
            // rejected before it is read.
            if (new FileInfo(path).Length > 64)
            {
                return unreadable;
            }

            // Trim removes the trailing newline that WriteEpochFloor adds. NumberStyles.None then
            // accepts digits only, so signs, separators and inner spaces make the floor
            // unreadable.
            string text = Encoding.UTF8.GetString(DurableFile.ReadAllBytesShared(path)).Trim();
            return long.TryParse(
                       text,
                       NumberStyles.None,
                       CultureInfo.InvariantCulture,
                       out long value)
                   && value >= 0 && value <= ProtocolMaxDesktopEpoch
                ? new FloorState(
                    FloorKind.Recorded,
                    value,
                    OperatingSystem.IsWindows() && attributes.HasFlag(FileAttributes.ReadOnly))
                : unreadable;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return unreadable;
        }
    }

    private static void WriteEpochFloor(string homeDataFolder, long floor)
    {
        // Clamping to the cap lets RaiseEpochFloor pass the maximum directly. The atomic write
        // means a reader sees either the old value or the new one.
        DurableFile.WriteAllTextAtomic(
            Path.Combine(homeDataFolder, EpochFloorFileName),
            Math.Min(floor, ProtocolMaxDesktopEpoch)
                .ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
    }

    /// <summary>
    /// Raises the floor as far as it goes, for a key store whose epochs can no longer be read.
    /// </summary>
    private static void RaiseEpochFloor(string homeDataFolder)
    {
        // Once the floor sits at the cap, Begin refuses every later enrollment and
        // EnrollmentUnavailableReason reports the ceiling notice.
        WriteEpochFloor(homeDataFolder, ProtocolMaxDesktopEpoch);
    }

    public static string Serialize<T>(T value)
    {
        return JsonSerializer.Serialize(value, Json);
    }

    /// <summary>
    /// Fails closed if any JSON object repeats a property name.
    /// </summary>
    public static T Parse<T>(ReadOnlySpan<byte> bytes)
    {
        // Inputs larger than 16 KiB, or empty, are refused before any parsing starts.
        if (bytes.Length > 16 * 1024 || bytes.Length == 0)
        {
            throw new InvalidDataException("Enrollment file exceeds limit.");
        }

        using JsonDocument document = JsonDocument.Parse(bytes.ToArray());
        // The span is parsed twice. JsonDocument is used only to scan for repeated names, because
        // the deserializer would otherwise quietly keep one of the duplicates.
        CheckProperties(document.RootElement);
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Invalid enrollment file.");
    }

    private static void CheckProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Names are compared ordinally, so "key" and "Key" count as different fields here.
            // Unmapped-member rejection in the options deals with the extra one.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidDataException("Duplicate enrollment field.");
                }

                // Recursing into every property value and array element applies the duplicate
                // check at every nesting level, not just the root.
                CheckProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement value in element.EnumerateArray())
            {
                CheckProperties(value);
            }
        }
    }

    public ContinuityEnrollmentOffer CurrentOffer(string household, string device)
    {
        using IDisposable lease = gse.AcquireDataWriteLease();
        ActiveDevice(household, device);
        // Revoked entries are skipped. SingleOrDefault cannot find two matches because Load
        // rejects rings that repeat a household and device pair.
        ContinuityEnrollmentOffer? offer = Load().Entries.SingleOrDefault(e =>
            e.HouseholdId == household && e.Offer.DeviceId == device && !e.Revoked)?.Offer;
        if (offer == null)
        {
            throw new InvalidOperationException("Create a new continuity enrollment first.");
        }

        return offer;
    }

    public ContinuityEnrollmentOffer Begin(string household, string device, string source)
    {
        using IDisposable lease = gse.AcquireDataWriteLease();
        ActiveDevice(household, device);
        RequireId(source);
        ContinuityEnrollmentRing ring = Load();
        // Revoked entries also match here, so a revoked device's last epoch still pushes the new
        // epoch higher.
        ContinuityEnrollmentEntry? current = ring.Entries.SingleOrDefault(e =>
            e.HouseholdId == household && e.Offer.DeviceId == device);
        long floor = ReadEpochFloor(gse.HomeDataFolder);
        // The new epoch exceeds both this device's last epoch and the floor. For example, last
        // epoch 4 and floor 6 give epoch 7.
        long epoch = Math.Max(current?.Offer.DesktopEpoch ?? 0, floor) + 1;
        if (epoch > ProtocolMaxDesktopEpoch)
        {
            // The epoch must stream as an exact JSON number, and the phone's
            // numeric state cannot represent larger values losslessly, so no
            // valid epoch exists past this cap; this stops a new enrollment
            // from being persisted.
            throw new ContinuityEnrollmentUnavailableException(CeilingRefusal);
        }

        // Two independent key pairs are created for the recipient and receipt roles.
        // ValidateResponse later requires them to differ from each other and from the phone key.
        using var recipientPair = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var receiptPair = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] recipientPublic = ContinuityFileV1.PublicKey(recipientPair);
        byte[] receiptPublic = ContinuityFileV1.PublicKey(receiptPair);
        var offer = new ContinuityEnrollmentOffer(
            1,
            source,
            PhoneReviewInboxService.TargetHouseholdHash(household),
            device,
            Guid.NewGuid().ToString("D"),
            epoch,
            DateTimeOffset.UtcNow.AddMinutes(15).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            "desktop-recipient:" + ContinuityFileV1.Hash(recipientPublic),
            Convert.ToBase64String(recipientPublic),
            "desktop-receipt:" + ContinuityFileV1.Hash(receiptPublic),
            Convert.ToBase64String(receiptPublic));
        byte[] recipientKey = recipientPair.ExportPkcs8PrivateKey();
        byte[] receiptKey = receiptPair.ExportPkcs8PrivateKey();
        try
        {
            var entry = new ContinuityEnrollmentEntry(
                household,
                offer,
                Convert.ToBase64String(recipientKey),
                Convert.ToBase64String(receiptKey),
                null,
                false);
            // The device's previous entry, revoked or not, is replaced so the ring keeps one entry
            // per household and device.
            if (current != null)
            {
                ring.Entries.Remove(current);
            }

            // The floor must also cover every other entry's epoch. With a new epoch of 7 and
            // another device at 9, the floor becomes 9, and it is never written lower.
            long nextFloor = Math.Max(
                offer.DesktopEpoch,
                ring.Entries.Select(e => e.Offer.DesktopEpoch).DefaultIfEmpty().Max());
            if (floor < nextFloor)
            {
                try
                {
                    // The floor is written before the ring is saved. If this write fails, no entry
                    // carries an epoch the floor does not cover.
                    WriteEpochFloor(gse.HomeDataFolder, nextFloor);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new ContinuityEnrollmentUnavailableException(FloorUnwritableRefusal);
                }
            }

            ring.Entries.Add(entry);
            // If Save throws because the ring already holds 100 entries, the floor raise above has
            // already been written.
            Save(ring);
            return offer;
        }
        finally
        {
            // The exported private key bytes are zeroed on both success and failure. Only their
            // Base64 copies stay inside the entry.
            CryptographicOperations.ZeroMemory(recipientKey);
            CryptographicOperations.ZeroMemory(receiptKey);
        }
    }

    public ContinuityEnrollmentResponse InspectResponse(string household, ReadOnlySpan<byte> bytes)
    {
        using IDisposable lease = gse.AcquireDataWriteLease();
        // Nothing is saved here. The response is only checked against a pending, unexpired offer
        // and its signature verified, so the caller can show the fingerprint before Confirm.
        var response = Parse<ContinuityEnrollmentResponse>(bytes);
        Pending(household, response);
        ValidateResponse(response);
        return response;
    }

    public void Confirm(string household, ContinuityEnrollmentResponse response, string comparedFingerprint)
    {
        using IDisposable lease = gse.AcquireDataWriteLease();
        ContinuityEnrollmentRing ring = Load();
        // Passing the loaded ring lets Pending return an entry from the same list that is updated
        // and saved below.
        ContinuityEnrollmentEntry entry = Pending(household, response, ring);
        ValidateResponse(response);
        // A digit-only comparison cannot bind two distinct keys: the complete
        // response fingerprint has to match.
        if (!string.Equals(comparedFingerprint, ResponseFingerprint(response), StringComparison.Ordinal))
        {
            throw new CryptographicException(
                "Compare the complete fingerprint shown on the phone.");
        }

        // A response already stored is compared with the incoming one using !=. A differing one is
        // refused and a matching one returns without writing.
        if (entry.Response != null)
        {
            if (entry.Response != response)
            {
                throw new CryptographicException("Enrollment already confirmed with different proof.");
            }

            return;
        }

        // The entry is replaced at its own index, so the ring keeps its order and its single entry
        // for this device.
        ring.Entries[ring.Entries.IndexOf(entry)] = entry with { Response = response };
        Save(ring);
    }

    public void Revoke(string household, string device)
    {
        using IDisposable lease = gse.AcquireDataWriteLease();
        ContinuityEnrollmentRing ring = Load();
        // No paired-device check runs here, so an enrollment can be revoked after its phone has
        // been unpaired.
        ContinuityEnrollmentEntry entry = ring.Entries.SingleOrDefault(e =>
                                          e.HouseholdId == household && e.Offer.DeviceId == device)
                                      ?? throw new InvalidOperationException("No enrollment.");
        // The entry stays in the ring with its offer and epoch, so Begin still counts that epoch.
        // Only its private keys are blanked.
        ring.Entries[ring.Entries.IndexOf(entry)] = entry with
        {
            Revoked = true,
            RecipientPrivate = "",
            ReceiptPrivate = ""
        };
        Save(ring);
    }

    /// <summary>
    /// Retires every enrollment this desktop may hold, so privately held keys
    /// do not survive as live enrollments. An unreadable key file is moved
    /// aside after the epoch floor is raised.
    /// The epoch floor outlives the key file by design: the keys are retired
    /// but proof that they once numbered continuity is not, and that proof
    /// is what keeps the next enrollment's epoch strictly above any a phone
    /// once acknowledged. <see cref="Begin"/> reads it before the epoch is
    /// assigned.
    /// </summary>
    public void RetireAllEnrollments()
    {
        using IDisposable lease = gse.AcquireDataWriteLease();
        string path = Path.Combine(gse.HomeDataFolder, FileName);
        // A directory at the key file path can't be read, so no epochs are known. The floor is
        // raised to the cap before the directory is moved aside.
        if (Directory.Exists(path))
        {
            RaiseEpochFloor(gse.HomeDataFolder);
            Directory.Move(
                path,
                path + ".bad-" + DateTime.UtcNow.ToString(
                    "yyyyMMdd'T'HHmmssfffffff'Z'", CultureInfo.InvariantCulture));
            return;
        }

        // With no key file there are no keys to retire, and the floor is left as it is.
        if (!File.Exists(path))
        {
            return;
        }

        ContinuityEnrollmentRing ring;
        try
        {
            ring = Load();
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException
                                       or JsonException or FormatException or NotSupportedException
                                       or UnauthorizedAccessException or IOException)
        {
            // The floor goes to the cap before the file is moved. If the move then fails, the file
            // stays but enrollment is already blocked, since the lost epochs can't be ruled out.
            RaiseEpochFloor(gse.HomeDataFolder);
            File.Move(
                path,
                path + ".bad-" + DateTime.UtcNow.ToString(
                    "yyyyMMdd'T'HHmmssfffffff'Z'", CultureInfo.InvariantCulture),
                overwrite: false);
            return;
        }

        // If every entry is already revoked with blank keys, returning here skips a rewrite that
        // would change nothing.
        if (ring.Entries.All(e =>
                e.Revoked && e.RecipientPrivate.Length == 0 && e.ReceiptPrivate.Length == 0))
        {
            return;
        }

        Save(ring with
        {
            Entries = [.. ring.Entries.Select(e =>
                e with { Revoked = true, RecipientPrivate = "", ReceiptPrivate = "" })]
        });
    }

    /// <summary>
    /// Decrypts this exact enrollment to its private roles in memory.
    /// </summary>
    public ContinuityDesktopKeys Open(string household, string device, string pairing)
    {
        using IDisposable lease = gse.AcquireDataWriteLease();
        ActiveDevice(household, device);
        ContinuityEnrollmentEntry? entry = Load().Entries.SingleOrDefault(e =>
            e.HouseholdId == household && e.Offer.DeviceId == device && e.Offer.PairingId == pairing);
        // Only a confirmed, unrevoked entry opens. An offer still waiting for Confirm has no
        // Response and is refused.
        if (entry == null || entry.Revoked || entry.Response == null)
        {
            throw new CryptographicException("Continuity enrollment is missing, stale, or revoked.");
        }

        // The stored response is checked again on every open, so a changed ring entry is caught
        // before its keys are used.
        ValidateResponse(entry.Response);
        byte[] recipientDer = Convert.FromBase64String(entry.RecipientPrivate);
        byte[] receiptDer = Convert.FromBase64String(entry.ReceiptPrivate);
        var recipient = ECDiffieHellman.Create();
        var receipt = ECDsa.Create();
        try
        {
            recipient.ImportPkcs8PrivateKey(recipientDer, out int recipientRead);
            receipt.ImportPkcs8PrivateKey(receiptDer, out int receiptRead);
            // The bytes read must equal the whole buffer, which refuses trailing data. The public
            // key derived from each private key must also equal the one published in the offer.
            if (recipientRead != recipientDer.Length || receiptRead != receiptDer.Length
                || Convert.ToBase64String(ContinuityFileV1.PublicKey(recipient)) != entry.Offer.RecipientPublicKey
                || Convert.ToBase64String(ContinuityFileV1.PublicKey(receipt)) != entry.Offer.ReceiptPublicKey)
            {
                throw new CryptographicException("Continuity role key mismatch.");
            }

            var trust = new ContinuityTrust(
                entry.Offer.SourceHouseholdId,
                entry.Offer.TargetHouseholdHash,
                device,
                pairing,
                Public(entry.Response.PhonePublicKey, entry.Response.PhoneKeyId, "phone-signing"),
                ContinuityFileV1.PublicKey(recipient),
                ContinuityFileV1.PublicKey(receipt),
                false,
                "phone_capture_draft",
                false);
            // On success the two key objects belong to the returned value. They are disposed only
            // on the failure path below.
            return new ContinuityDesktopKeys(trust, recipient, receipt);
        }
        catch
        {
            recipient.Dispose();
            receipt.Dispose();
            throw;
        }
        finally
        {
            // The decoded private key bytes are zeroed whether the import succeeded or not.
            CryptographicOperations.ZeroMemory(recipientDer);
            CryptographicOperations.ZeroMemory(receiptDer);
        }
    }

    private ContinuityEnrollmentEntry Pending(
        string household, ContinuityEnrollmentResponse response, ContinuityEnrollmentRing? ring = null)
    {
        // The device id comes from the response, so a reply naming a device that is no longer
        // active is refused before the ring is searched.
        ActiveDevice(household, response.Offer.DeviceId);
        ContinuityEnrollmentEntry? entry = (ring ?? Load()).Entries.SingleOrDefault(e =>
            e.HouseholdId == household && e.Offer == response.Offer);
        if (entry == null || entry.Revoked
            || response.Offer.TargetHouseholdHash != PhoneReviewInboxService.TargetHouseholdHash(household)
            || (entry.Response == null && DateTimeOffset.Parse(response.Offer.ExpiresAtUtc)
                                     < DateTimeOffset.UtcNow))
        {
            throw new CryptographicException("Enrollment offer expired, changed, or revoked.");
        }

        return entry;
    }

    public static string OfferFingerprint(ContinuityEnrollmentOffer o)
    {
        return ContinuityFileV1.Hash(OfferBytes(o));
    }

    public static string ResponseFingerprint(ContinuityEnrollmentResponse r)
    {
        return ContinuityFileV1.Hash(ResponseBytes(r));
    }

    /// <summary>
    /// The leading label and the fixed field order are part of every fingerprint and signature.
    /// Reordering fields or changing the label invalidates existing confirmations.
    /// </summary>
    public static byte[] OfferBytes(ContinuityEnrollmentOffer o)
    {
        return ContinuityFileV1.Fields(
            "brimemex/continuity/enrollment/v1", o.SchemaVersion.ToString(), o.SourceHouseholdId,
            o.TargetHouseholdHash, o.DeviceId, o.PairingId,
            o.DesktopEpoch.ToString(CultureInfo.InvariantCulture), o.ExpiresAtUtc,
            o.RecipientKeyId, o.RecipientPublicKey, o.ReceiptKeyId, o.ReceiptPublicKey);
    }

    public static byte[] ResponseBytes(ContinuityEnrollmentResponse r)
    {
        // The offer bytes are embedded as Base64, so the phone's signature covers the whole offer
        // as well as its own key id and key.
        return ContinuityFileV1.Fields(
            "brimemex/continuity/enrollment-response/v1", Convert.ToBase64String(OfferBytes(r.Offer)),
            r.PhoneKeyId, r.PhonePublicKey);
    }

    public static void ValidateResponse(ContinuityEnrollmentResponse r)
    {
        ContinuityEnrollmentOffer o = r.Offer;
        RequireId(o.SourceHouseholdId);
        RequireDeviceId(o.DeviceId);
        RequireId(o.PairingId);
        // The epoch must lie between 1 and the cap, and the target household hash must be exactly
        // 64 characters.
        if (o.SchemaVersion != 1 || o.DesktopEpoch is < 1 or > ProtocolMaxDesktopEpoch
            || o.TargetHouseholdHash.Length != 64)
        {
            throw new CryptographicException("Invalid enrollment.");
        }

        byte[] recipient = Public(
            o.RecipientPublicKey, o.RecipientKeyId, "desktop-recipient");
        byte[] receipt = Public(
            o.ReceiptPublicKey, o.ReceiptKeyId, "desktop-receipt");
        byte[] signing = Public(r.PhonePublicKey, r.PhoneKeyId, "phone-signing");
        // Byte-wise comparison of the decoded points refuses any reuse of one key in two roles.
        if (recipient.SequenceEqual(receipt) || signing.SequenceEqual(recipient) || signing.SequenceEqual(receipt))
        {
            throw new CryptographicException("Continuity roles must use separate keys.");
        }

        using var key = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = signing[1..33], Y = signing[33..65] }
        });
        byte[] signature = Convert.FromBase64String(r.Signature);
        // The signature must be 64 bytes in the r-then-s fixed-field format, and its Base64 must
        // round-trip exactly, so only one text form of a signature is accepted.
        if (signature.Length != 64
            || Convert.ToBase64String(signature) != r.Signature
            || !key.VerifyData(ResponseBytes(r), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new CryptographicException("Enrollment signing proof is invalid.");
        }
    }

    private static byte[] Public(string encoded, string id, string role)
    {
        byte[] value = Convert.FromBase64String(encoded);
        // The key must be a 65-byte uncompressed P-256 point starting with 0x04 and written in
        // canonical Base64. Its id must be the role label, a colon and the key's hash.
        if (value.Length != 65 || value[0] != 4
                               || Convert.ToBase64String(value) != encoded
                               || id != role + ":" + ContinuityFileV1.Hash(value))
        {
            throw new CryptographicException("Invalid role key ID.");
        }

        // The key is built only so that coordinates the platform will not import as a P-256 point
        // fail here. The key object itself is thrown away.
        using var key = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = value[1..33], Y = value[33..65] }
        });
        return value;
    }

    private static void RequireId(string? id)
    {
        // Ordinal-exact ToString("D") round-trip. Guid.TryParse alone accepts
        // case-insensitive hex, braces, and no-hyphen forms, which changes
        // OfferBytes and lets the same ceremony enroll twice under distinct ids.
        if (!Guid.TryParseExact(id, "D", out Guid guid) || guid == Guid.Empty
                                                        || guid.ToString("D") != id)
        {
            throw new CryptographicException("Invalid enrollment identity.");
        }
    }

    private static void RequireDeviceId(string? id)
    {
        if (!ContinuityFileV1.PairedDeviceIdText(id))
        {
            throw new CryptographicException("Invalid paired device identity.");
        }
    }

    private void ActiveDevice(string household, string device)
    {
        RequireDeviceId(device);
        // A device qualifies only if it is paired to this household, not revoked, and has no relay
        // activation or denial pending.
        if (!gsf.ForHousehold(household).Any(d => d.DeviceId == device && !d.IsRevoked
                                                              && !d.RelayActivationPending && !d.RelayDenyPending))
        {
            throw new CryptographicException("Pair this phone first.");
        }
    }

    private ContinuityEnrollmentRing Load()
    {
        string path = Path.Combine(gse.HomeDataFolder, FileName);
        if (!File.Exists(path))
        {
            // A missing store reads as an empty version-1 ring. Nothing is written until Save
            // runs.
            return new ContinuityEnrollmentRing(1, []);
        }

        // A store over 1 MiB is refused before it is decrypted.
        if (new FileInfo(path).Length > 1_048_576L)
        {
            throw new CryptographicException("Continuity enrollment store exceeds limit.");
        }

        byte[] plain = DataProtector.Unprotect(DurableFile.ReadAllBytesShared(path));
        try
        {
            ContinuityEnrollmentRing ring = JsonSerializer.Deserialize<ContinuityEnrollmentRing>(plain, Json)
                                            ?? throw new CryptographicException("Invalid enrollment store.");
            // The ring must be schema 1, hold at most 100 well-formed entries and have one entry
            // per household and device pair. Other methods rely on that last rule when they call
            // SingleOrDefault.
            if (ring.SchemaVersion != 1 || ring.Entries == null || ring.Entries.Count > 100
                || !ring.Entries.All(IsWellFormed)
                || ring.Entries.Select(e => (e.HouseholdId, e.Offer.DeviceId)).Distinct().Count() != ring.Entries.Count)
            {
                throw new CryptographicException("Invalid enrollment store.");
            }

            return ring;
        }
        finally
        {
            // The decrypted JSON bytes are zeroed even when deserialization or validation throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static bool IsWellFormed(ContinuityEnrollmentEntry e)
    {
        // These null checks stand in for non-null guarantees that deserialization does not
        // enforce. A response, when present, must carry a complete offer of its own.
        return e != null && e.HouseholdId != null && e.RecipientPrivate != null && e.ReceiptPrivate != null
               && IsWellFormed(e.Offer)
               && (e.Response == null || (e.Response.PhoneKeyId != null && e.Response.PhonePublicKey != null
                                                                       && e.Response.Signature != null
                                                                       && IsWellFormed(e.Response.Offer)));
    }

    private static bool IsWellFormed(ContinuityEnrollmentOffer o)
    {
        return o != null && o.SourceHouseholdId != null && o.TargetHouseholdHash != null && o.DeviceId != null
               && o.PairingId != null && o.ExpiresAtUtc != null && o.RecipientKeyId != null
               && o.RecipientPublicKey != null && o.ReceiptKeyId != null && o.ReceiptPublicKey != null
               && o.DesktopEpoch >= 1 && o.DesktopEpoch <= ProtocolMaxDesktopEpoch;
    }

    private void Save(ContinuityEnrollmentRing ring)
    {
        // The limit of 100 matches the one Load enforces, so a saved ring can always be loaded
        // back.
        if (ring.Entries.Count > 100)
        {
            throw new InvalidOperationException("Continuity enrollment limit reached.");
        }

        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(ring, Json);
        try
        {
            // Only the protected bytes reach the disk, and the write is atomic, so readers see the
            // whole old ring or the whole new one.
            DurableFile.WriteAllBytesAtomic(Path.Combine(gse.HomeDataFolder, FileName), DataProtector.Protect(plain));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
