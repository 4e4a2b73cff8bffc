/*
 * Builds and opens encrypted, signed phone-to-desktop balance proposals, and signs and checks
 * desktop receipts for them. Seal pads the proposal JSON to a fixed 128 bytes. It encrypts under a
 * key from ephemeral P-256 ECDH plus HKDF, with the serialized binding as AAD, and signs the
 * envelope with the phone key. Open and VerifyReceipt run size, duplicate-key and schema-version
 * checks before typed deserialization, then check trust and the signature, and only then decrypt
 * or accept. Every signed or bound value goes through Fields, so both sides must rebuild identical
 * byte strings.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace ZenviVia.Core;

/// <summary>
/// Encrypted phone-to-desktop draft envelope. It uses P-256 ephemeral ECDH,
/// HKDF-SHA256, AES-256-GCM with the binding fields as AAD, plus ECDSA signing over canonical
/// length-prefixed UTF-8 fields.
/// </summary>
public static class ContinuityFileV1
{
    public const int SchemaVersion = 2;
    public const int MaxFileBytes = 16 * 1024;
    /// <summary>
    /// The fixed plaintext size makes every ciphertext exactly 144 bytes: 128 of data plus a
    /// 16-byte GCM tag.
    /// </summary>
    public const int PlaintextBytes = 128;
    public const string FileExtension = ".gpmphonehandoff";
    public const string ReceiptExtension = ".gpmcontinuityreceipt";
    private const string Domain = "brimemex/continuity/encrypted_file_v2";

    /// <summary>
    /// The recipient key must be a 65-byte uncompressed P-256 point, because Parameters rejects any
    /// other form.
    /// </summary>
    public static byte[] Seal(ContinuityBinding binding, ContinuityBalanceProposal proposal,
        byte[] recipientPublicKey, ECDsa phoneSigner)
    {
        ValidateBinding(binding); ValidateProposal(proposal);
        // The binding's hashes must match the real keys, or the receiver's trust check would
        // reject the file after it was written.
        if (binding.RecipientKeyHash != Hash(recipientPublicKey) || binding.PhoneKeyHash != Hash(PublicKey(phoneSigner)))
            throw new CryptographicException("Continuity key binding mismatch.");
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var recipient = ECDiffieHellman.Create(Parameters(recipientPublicKey));
        // The salt is SHA-256 of the binding bytes, so each binding yields a different AES key
        // even for the same ECDH secret.
        byte[] secret = ephemeral.DeriveRawSecretAgreement(recipient.PublicKey), aad = BindingBytes(binding),
            key = Derive(secret, aad), plaintext = PaddedPlaintext(proposal);
        try
        {
            // A fresh random 12-byte nonce is drawn per file. The output buffer holds the
            // ciphertext in its first 128 bytes and the tag in the last 16.
            byte[] nonce = RandomNumberGenerator.GetBytes(12), c = new byte[plaintext.Length + 16];
            using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce,
                plaintext,
                c.AsSpan(0, plaintext.Length), c.AsSpan(plaintext.Length), aad);
            var envelope = new ContinuityEnvelope(SchemaVersion, binding, Convert.ToBase64String(PublicKey(ephemeral)),
                Convert.ToBase64String(nonce), Convert.ToBase64String(c), "");
            // The envelope is signed with an empty Signature, and SignedBytes leaves Signature
            // out, so Open can rebuild the same bytes from the finished envelope.
            envelope = envelope with { Signature = Convert.ToBase64String(phoneSigner.SignData(
                SignedBytes(envelope), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) };
            return JsonSerializer.SerializeToUtf8Bytes(envelope, ContinuityFileJsonContext.Default.ContinuityEnvelope);
        }
        finally
        {
            // The secret, key and padded plaintext are wiped even when encryption or signing
            // throws.
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Only the structural checks in ReadEnvelope run here. Neither the signature nor trust is
    /// verified, so the result is suitable only for choosing which trust record to pass to Open.
    /// </summary>
    public static ContinuityBinding InspectBinding(ReadOnlySpan<byte> file) => ReadEnvelope(file).Binding;

    public static ContinuityVerifiedProposal Open(ReadOnlySpan<byte> file, ContinuityTrust trust,
        ECDiffieHellman recipient)
    {
        // Trust is checked before any signature work, so an unpaired device fails early.
        var env = ReadEnvelope(file); var b = env.Binding; ValidateTrust(b, trust);
        if (Hash(PublicKey(recipient)) != b.RecipientKeyHash) throw new CryptographicException("Wrong continuity recipient.");
        using var phone = ECDsa.Create(Parameters(trust.PhonePublicKey));
        // The signature is verified before decryption, so no ECDH or AES work is done for a forged
        // envelope.
        if (!phone.VerifyData(SignedBytes(env), Decode(env.Signature, 64, 64),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("Invalid continuity signature.");
        using var eph = ECDiffieHellman.Create(Parameters(Decode(env.EphemeralPublicKey, 65, 65)));
        byte[] nonce = Decode(env.Nonce, 12, 12), combined = Decode(env.Ciphertext, PlaintextBytes + 16, PlaintextBytes + 16), aad = BindingBytes(b);
        byte[] secret = recipient.DeriveRawSecretAgreement(eph.PublicKey), key = Derive(secret, aad), p = new byte[combined.Length - 16];
        try
        {
            // A tampered ciphertext, tag, nonce or binding makes Decrypt throw, since the binding
            // bytes are the AAD.
            using (var gcm = new AesGcm(key, 16)) gcm.Decrypt(nonce,
                combined.AsSpan(0, p.Length),
                combined.AsSpan(p.Length), p, aad);
            // Trailing spaces are the padding added by PaddedPlaintext. The serializer's output
            // does not end in a space, so trimming them recovers the JSON exactly.
            Span<byte> material = p.AsSpan(0, p.AsSpan().TrimEnd((byte)' ').Length); CheckJson(material);
            var proposal = JsonSerializer.Deserialize(material, ContinuityFileJsonContext.Default.ContinuityBalanceProposal)
                ?? throw new InvalidDataException("Missing proposal.");
            // Re-serializing and comparing all 128 bytes rejects any plaintext that only parses,
            // such as reordered keys, extra whitespace or padding other than spaces.
            ValidateProposal(proposal); byte[] canonical = PaddedPlaintext(proposal);
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(canonical, p)) throw new InvalidDataException("Noncanonical continuity proposal.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
            return new ContinuityVerifiedProposal(b, proposal);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(p);
        }
    }

    public static ContinuityReceipt SignReceipt(ContinuityBinding binding, string decision, long revision,
        string receiptId, int? balanceId, ECDsa signer)
    {
        // The receipt is validated and then signed with an empty Signature, and ReceiptBytes
        // leaves Signature out, so VerifyReceipt rebuilds the same bytes.
        ContinuityReceipt receipt = new(SchemaVersion, binding, decision, revision, receiptId, balanceId, "");
        ValidateReceipt(receipt);
        return receipt with
        {
            Signature = Convert.ToBase64String(signer.SignData(ReceiptBytes(receipt), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        };
    }

    public static ContinuityReceipt VerifyReceipt(ReadOnlySpan<byte> file, ContinuityBinding expected,
        ContinuityTrust trust, long minimumRevision)
    {
        if (file.Length > MaxFileBytes) throw new InvalidDataException("Receipt exceeds limit.");
        CheckJson(file);
        // Checking schemaVersion on the raw JSON first makes a file of another version fail with
        // the version error, not a deserialization one.
        RequireSchemaVersion(file);
        var receipt = JsonSerializer.Deserialize(file, ContinuityFileJsonContext.Default.ContinuityReceipt)
            ?? throw new InvalidDataException("Missing receipt.");
        ValidateReceipt(receipt); ValidateTrust(expected, trust);
        // Record equality compares every binding field. minimumRevision rejects receipts older
        // than one already seen; for example, a minimum of 5 rejects a receipt with revision 4.
        if (receipt.Binding != expected || receipt.DecisionRevision < minimumRevision)
            throw new CryptographicException("Receipt binding or revision mismatch.");
        using var signer = ECDsa.Create(Parameters(trust.ReceiptPublicKey));
        if (!signer.VerifyData(ReceiptBytes(receipt), Decode(receipt.Signature, 64, 64),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("Invalid receipt signature.");
        return receipt;
    }

    public static void ValidateTrust(ContinuityBinding b, ContinuityTrust t)
    {
        ValidateBinding(b);
        // Only unrevoked pairings scoped to draft capture and without official-record write rights
        // pass. Each identity field and key hash must equal the trust record's.
        if (t.Revoked || t.Scope != "phone_capture_draft" || t.CanWriteOfficialRecords
            || b.SourceHouseholdId != t.SourceHouseholdId || b.TargetHouseholdHash != t.TargetHouseholdHash
            || b.DeviceId != t.DeviceId || b.PairingId != t.PairingId
            || b.PhoneKeyHash != Hash(t.PhonePublicKey) || b.RecipientKeyHash != Hash(t.RecipientPublicKey))
            throw new CryptographicException("Continuity pairing is not trusted.");
        // The results are discarded. These calls only enforce the 65-byte, 0x04-prefixed form of
        // all three keys.
        Parameters(t.PhonePublicKey); Parameters(t.RecipientPublicKey); Parameters(t.ReceiptPublicKey);
    }

    private static byte[] PaddedPlaintext(ContinuityBalanceProposal proposal)
    {
        // The serialized JSON must fit in 128 bytes. Shorter output is right-padded with spaces,
        // and the unpadded copy is wiped.
        byte[] material = JsonSerializer.SerializeToUtf8Bytes(proposal, ContinuityFileJsonContext.Default.ContinuityBalanceProposal);
        try
        {
            if (material.Length > PlaintextBytes) throw new InvalidDataException("Unsupported or invalid balance proposal.");
            byte[] payload = new byte[PlaintextBytes];
            material.CopyTo(payload, 0);
            payload.AsSpan(material.Length).Fill((byte)' ');
            return payload;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
        }
    }

    /// <summary>
    /// Hashes are uppercase hex, which is the only form HashText accepts.
    /// </summary>
    public static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// The domain string is the first field, and the clock is written in invariant culture so both
    /// sides produce identical bytes.
    /// </summary>
    public static byte[] BindingBytes(ContinuityBinding b) => Fields(Domain,
        b.SourceHouseholdId,
        b.TargetHouseholdHash, b.DeviceId, b.PairingId,
        b.PhoneKeyHash, b.RecipientKeyHash, b.HandoffId, b.LogicalClock.ToString(CultureInfo.InvariantCulture), b.CreatedAtUtc,
        b.PacketId);

    /// <summary>
    /// A null DesktopBalanceId encodes as a zero-length field. The binding is nested as base64 of
    /// its own field encoding.
    /// </summary>
    public static byte[] ReceiptBytes(ContinuityReceipt r) => Fields(Domain + "/receipt", Convert.ToBase64String(BindingBytes(r.Binding)),
        r.Decision,
        r.DecisionRevision.ToString(CultureInfo.InvariantCulture), r.ReceiptId, r.DesktopBalanceId?.ToString(CultureInfo.InvariantCulture) ?? "");

    private static byte[] SignedBytes(ContinuityEnvelope e) => Fields(Domain + "/signature", Convert.ToBase64String(BindingBytes(e.Binding)),
        e.EphemeralPublicKey, e.Nonce, e.Ciphertext);

    /// <summary>
    /// The output is a 32-byte AES-256 key, and the info string separates it from the domain's
    /// signature and receipt encodings.
    /// </summary>
    private static byte[] Derive(byte[] secret, byte[] aad) => HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32,
        SHA256.HashData(aad), Encoding.UTF8.GetBytes(Domain + "/key"));

    public static byte[] Fields(params string[] fields)
    {
        // A strict UTF-8 encoder throws on lone surrogates instead of substituting replacement
        // characters, so two distinct strings cannot encode alike.
        using var stream = new MemoryStream(); Span<byte> len = stackalloc byte[4]; UTF8Encoding strict = new(false, true);
        foreach (string field in fields)
        {
            // Each field is a 4-byte big-endian length followed by its bytes. For example, "ab"
            // becomes 00 00 00 02 61 62, so field boundaries cannot be shifted.
            byte[] bytes = strict.GetBytes(field); BinaryPrimitives.WriteInt32BigEndian(len, bytes.Length);
            stream.Write(len); stream.Write(bytes);
        }
        return stream.ToArray();
    }

    public static byte[] PublicKey(ECAlgorithm key)
    {
        ECParameters p = key.ExportParameters(false);
        // The result is the SEC1 uncompressed point: 0x04, then 32 bytes of X and 32 bytes of Y,
        // 65 bytes in all.
        return [4, .. p.Q.X!, .. p.Q.Y!];
    }

    private static ECParameters Parameters(byte[] key)
    {
        // Only the length and prefix are checked here. Whether the point is on the curve is left
        // to the ECDsa or ECDiffieHellman import.
        if (key.Length != 65 || key[0] != 4)
            throw new CryptographicException("Expected P-256 public key.");
        return new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = key[1..33], Y = key[33..65] } };
    }

    private static byte[] Decode(string value, int minimum, int maximum)
    {
        // The text length is capped before decoding. For a 64-byte maximum the limit is (64+2)/3*4
        // = 88 characters.
        if (value is null || value.Length > (maximum + 2) / 3 * 4) throw new InvalidDataException("Invalid binary length.");
        byte[] bytes = Convert.FromBase64String(value);
        // Re-encoding must reproduce the input, which rejects alternative base64 spellings of the
        // same bytes. Malformed base64 throws FormatException from Convert.
        if (bytes.Length < minimum || bytes.Length > maximum || Convert.ToBase64String(bytes) != value) throw new InvalidDataException("Noncanonical binary field.");
        return bytes;
    }

    private static ContinuityEnvelope ReadEnvelope(ReadOnlySpan<byte> file)
    {
        // The 16 KiB limit applies before any parsing.
        if (file.Length > MaxFileBytes) throw new InvalidDataException("Continuity file exceeds limit.");
        CheckJson(file);
        RequireSchemaVersion(file);
        var e = JsonSerializer.Deserialize(file, ContinuityFileJsonContext.Default.ContinuityEnvelope)
            ?? throw new InvalidDataException("Missing envelope.");
        if (e.SchemaVersion != SchemaVersion) throw new InvalidDataException("Unknown continuity version.");
        // Decoding each binary field here enforces exact lengths (65, 12, 144 and 64 bytes) before
        // any caller uses them.
        ValidateBinding(e.Binding);_=Decode(e.EphemeralPublicKey,65,65);_=Decode(e.Nonce,12,12);_=Decode(e.Ciphertext,PlaintextBytes+16,PlaintextBytes+16);_=Decode(e.Signature,64,64);return e;
    }

    private static void RequireSchemaVersion(ReadOnlySpan<byte> file)
    {
        // A depth over 8 makes Parse throw.
        using var doc = JsonDocument.Parse(file.ToArray(), new JsonDocumentOptions
        {
            MaxDepth = 8,
        });
        // schemaVersion must be a JSON number that fits an Int32 and equals 2; a string "2" fails.
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("schemaVersion", out var version)
            || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out int parsed)
            || parsed != SchemaVersion)
        {
            throw new InvalidDataException("Unknown continuity version.");
        }
    }

    public static void ValidateBinding(ContinuityBinding b)
    {
        // GUIDs must be canonical, non-empty and lowercase "D" form. The clock must lie in 1 to
        // 2^53−1, and CreatedAtUtc must match the exact millisecond format ending in Z.
        if (b is null || !GuidText(b.SourceHouseholdId) || !PairedDeviceIdText(b.DeviceId)
            || !GuidText(b.PairingId) || !GuidText(b.HandoffId) || !GuidText(b.PacketId)
            || !HashText(b.TargetHouseholdHash) || !HashText(b.PhoneKeyHash) || !HashText(b.RecipientKeyHash)
            || b.LogicalClock < 1 || b.LogicalClock > 9_007_199_254_740_991L
            || !DateTimeOffset.TryParseExact(b.CreatedAtUtc, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
            throw new InvalidDataException("Invalid continuity binding.");
    }

    public static void ValidateProposal(ContinuityBalanceProposal p)
    {
        // The date must be yyyy-MM-dd in 1900–2199. The amount may have only a sign and decimal
        // point, must not exceed 999,999,999,999.99 in magnitude, and must already have exactly
        // two decimals; for example, "12.5" fails because it formats as "12.50".
        if (p is null || p.Kind != "balance_proposal_v1" || p.AccountId < 1 || p.AsOf is null || p.Amount is null
            || !DateTime.TryParseExact(p.AsOf, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            || day.Year < 1900 || day.Year > 2199 || p.Amount.Length > 16
            || !decimal.TryParse(p.Amount, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            || Math.Abs(amount) > 999_999_999_999.99m
            || amount.ToString("0.00", CultureInfo.InvariantCulture) != p.Amount)
            throw new InvalidDataException("Unsupported or invalid balance proposal.");
    }

    private static void ValidateReceipt(ContinuityReceipt r)
    {
        ValidateBinding(r.Binding);
        // An "accepted" receipt needs a positive DesktopBalanceId, and every other decision
        // requires it to be null.
        bool valid = r.SchemaVersion == SchemaVersion
            && GuidText(r.ReceiptId) && r.DecisionRevision >= 1 && r.DecisionRevision <= 9_007_199_254_740_991L
            && r.Decision is "received" or "accepted" or "rejected" or "conflict"
            && (r.Decision == "accepted" ? r.DesktopBalanceId is > 0 : r.DesktopBalanceId is null);
        if (!valid) throw new InvalidDataException("Invalid continuity receipt.");
    }

    /// <summary>
    /// Allows 1–26 ASCII letters, digits, hyphens or underscores.
    /// </summary>
    public static bool PairedDeviceIdText(string? s) =>
        s is { Length: > 0 and <= 26 } && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The round-trip comparison rejects braces, uppercase hex and other spellings that
    /// TryParseExact alone would allow.
    /// </summary>
    private static bool GuidText(string? s) => Guid.TryParseExact(s, "D", out Guid g) && g != Guid.Empty && g.ToString("D") == s;
    private static bool HashText(string? s) => s is { Length: 64 } && s.All(c => (c is >= '0' and <= '9') || (c is >= 'A' and <= 'F'));

    private static void CheckJson(ReadOnlySpan<byte> bytes)
    {
        using var doc = JsonDocument.Parse(bytes.ToArray(),
            new JsonDocumentOptions { MaxDepth = 8 });
        CheckElement(doc.RootElement);
    }

    /// <summary>
    /// The check recurses through objects and arrays. Names are compared ordinally, so keys
    /// differing only in case both pass.
    /// </summary>
    internal static void CheckElement(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in e.EnumerateObject())
            {
                if (!seen.Add(p.Name))
                    throw new InvalidDataException("Duplicate JSON key.");
                CheckElement(p.Value);
            }
        }
        else if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in e.EnumerateArray())
                CheckElement(v);
        }
    }
}
