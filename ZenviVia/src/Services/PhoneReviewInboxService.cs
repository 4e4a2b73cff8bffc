/*
 * Receives Phone continuity handoff files on the desktop, lets the user review and accept or
 * reject them, and exports receipts, handing storage and cryptography to DataService. Before a
 * device's stored keys are opened, the paired device must be listed for the household, unrevoked,
 * and not pending relay activation or denial. Keys are opened through the custodian only for the
 * length of one call. Trust is passed to DataService as a callback, so the device state and
 * household pin are checked again when DataService asks for it. Incoming files are capped at 16
 * KiB before any parsing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed class PhoneReviewInboxService
{
    private readonly DataService data;
    private readonly MobilePairedDeviceRegistry devices;
    private readonly IPhoneContinuityKeyCustodian keys;

    public PhoneReviewInboxService(
        DataService data,
        MobilePairedDeviceRegistry devices,
        IPhoneContinuityKeyCustodian keys)
    {
        this.data = data;
        this.devices = devices;
        this.keys = keys;
    }

    /// <summary>
    /// Hashes a fixed, versioned prefix followed by the household id, so one id always yields the
    /// same target hash that items and trust pins are compared against.
    /// </summary>
    public static string TargetHouseholdHash(string householdId) =>
        ContinuityFileV1.Hash(Encoding.UTF8.GetBytes("brimemex/continuity/target/v1/" + householdId));

    public ContinuityReceipt ReceiveFromUserFile(Stream pickedFile, string currentDesktopHouseholdId)
    {
        byte[] source = ReadBounded(pickedFile);
        // The binding is read before any keys are opened because its device and pairing ids choose
        // which stored keys to load.
        ContinuityBinding binding = ContinuityFileV1.InspectBinding(source);
        RequireActiveDevice(currentDesktopHouseholdId, binding.DeviceId);
        using ContinuityDesktopKeys material = keys.Open(currentDesktopHouseholdId, binding.DeviceId, binding.PairingId);
        // The trust callback captures the opened key material, which is disposed when this method
        // returns, so it can only be used while this call runs.
        return data.ReceiveContinuityFile(
            source,
            TargetHouseholdHash(currentDesktopHouseholdId),
            b => CurrentTrust(currentDesktopHouseholdId, b, material),
            material.Recipient,
            material.ReceiptSigner);
    }

    /// <summary>Sets an unreadable Phone inbox aside and retires all retained Phone keys.</summary>
    public string SetAsideUnreadableInbox(string acknowledgment) =>
        data.SetAsideUnreadableContinuityInbox(acknowledgment, keys.RetireAllEnrollments);

    /// <summary>True while the Phone item's device is active and its stored key can still be opened.</summary>
    public Func<ContinuityBinding, bool> CanStillBeDecided(string currentDesktopHouseholdId)
    {
        // The cache lives inside the returned delegate, so each device and pairing pair is checked
        // once per delegate, and a delegate from a later call checks again.
        var known = new Dictionary<(string DeviceId, string PairingId), bool>();
        return binding =>
        {
            var key = (binding.DeviceId, binding.PairingId);
            if (known.TryGetValue(key, out var cached)) return cached;
            bool ok;
            try
            {
                RequireActiveDevice(currentDesktopHouseholdId, binding.DeviceId);
                // The keys are opened only to prove they still load and are disposed right away.
                using var material = keys.Open(currentDesktopHouseholdId, binding.DeviceId, binding.PairingId);
                ok = true;
            }
            catch (Exception e) when (e is CryptographicException or InvalidDataException or JsonException or FormatException)
            {
                // Only cryptographic, data, JSON and format failures mark a pair as undecidable.
                // Any other exception reaches the caller and leaves nothing cached for that pair.
                ok = false;
            }
            return known[key] = ok;
        };
    }

    /// <summary>Explicit, consequence-bearing cleanup of Phone mail whose stored pairing key is gone.</summary>
    public ContinuityUnpairedSetAsideOutcome SetAsideFromUnpairedPhones(string currentDesktopHouseholdId, string acknowledgment) =>
        data.SetAsideContinuityItemsFromUnpairedPhones(
            acknowledgment, TargetHouseholdHash(currentDesktopHouseholdId), CanStillBeDecided(currentDesktopHouseholdId), null);

    public ContinuityReviewView Review(string currentDesktopHouseholdId, string handoffId) =>
        data.ReadContinuityReview(TargetHouseholdHash(currentDesktopHouseholdId), handoffId);

    public (string FileName, byte[] Bytes) ReceiptForUserSave(string currentDesktopHouseholdId, string handoffId)
    {
        var view = Review(currentDesktopHouseholdId, handoffId);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            view.Item.Receipt, ContinuityFileJsonContext.Default.ContinuityReceipt);
        // Uses the same 16 KiB limit that applies to incoming handoff files.
        if (bytes.Length > 16 * 1024) throw new InvalidDataException("Receipt exceeds limit.");
        // The file name is built from the stored binding's handoff id.
        return ($"{view.Item.Binding.HandoffId}.gpmcontinuityreceipt", bytes);
    }

    public ContinuityReceipt Decide(
        string currentDesktopHouseholdId, string handoffId, string shownRevision, bool accept)
    {
        var view = Review(currentDesktopHouseholdId, handoffId);
        // Device state is checked again here because a device can be revoked between receipt and
        // decision.
        RequireActiveDevice(currentDesktopHouseholdId, view.Item.Binding.DeviceId);
        using var material = keys.Open(
            currentDesktopHouseholdId, view.Item.Binding.DeviceId, view.Item.Binding.PairingId);
        return data.DecideContinuityReview(
            TargetHouseholdHash(currentDesktopHouseholdId), handoffId, shownRevision, accept,
            b => CurrentTrust(currentDesktopHouseholdId, b, material), material.ReceiptSigner, null);
    }

    private ContinuityTrust CurrentTrust(string householdId, ContinuityBinding binding, ContinuityDesktopKeys material)
    {
        RequireActiveDevice(householdId, binding.DeviceId);
        // The stored pin must belong to this desktop's household, and a pin for another household
        // fails even when the device is active.
        if (material.Trust.TargetHouseholdHash != TargetHouseholdHash(householdId))
            throw new CryptographicException("Wrong continuity household pin.");
        ContinuityFileV1.ValidateTrust(binding, material.Trust);
        return material.Trust;
    }

    private void RequireActiveDevice(string householdId, string deviceId)
    {
        // SingleOrDefault throws if the household lists the same device id more than once.
        var device = devices.ForHousehold(householdId)
            .SingleOrDefault(d => d.DeviceId == deviceId);
        if (device is null || device.IsRevoked || device.RelayActivationPending || device.RelayDenyPending)
            throw new CryptographicException("The paired device is not active.");
    }

    private static byte[] ReadBounded(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // One byte past the limit reveals an oversized stream without reading it to the end. For
        // example, a 20,000-byte stream stops after 16,385 bytes and is rejected.
        var buffer = new byte[16 * 1024 + 1];
        var count = 0;
        // Read can return fewer bytes than requested, so the loop continues until the buffer is
        // full or Read returns 0.
        while (count < buffer.Length)
        {
            int n = stream.Read(buffer, count, buffer.Length - count);
            if (n == 0) break;
            count += n;
        }
        if (count > 16 * 1024) throw new InvalidDataException("Handoff file exceeds limit.");
        // Returns a copy trimmed to the bytes read, so a file of exactly 16,384 bytes is accepted.
        return buffer[..count];
    }
}
