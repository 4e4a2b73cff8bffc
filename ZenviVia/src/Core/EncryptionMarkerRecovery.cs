using System.Text.Json;
using ZenviVia.Services;

namespace ZenviVia.Core;

/// <summary>
/// The recovery-key slot of the data-encryption marker: one "recovery" entry among the marker's extra
/// fields, holding the data key sealed under the household's recovery key (a <see cref="DataRecoveryWrap"/>).
/// Reading tells an absent slot from one a newer version wrote and from one that is damaged.
/// </summary>
public static class EncryptionMarkerRecovery
{
    public const string SlotName = "recovery";

    public enum State
    {
        /// <summary>No recovery key is set.</summary>
        None,
        /// <summary>A recovery key this version can use is set.</summary>
        Supported,
        /// <summary>A recovery key was set by a newer version, in a format this one does not read.</summary>
        Unsupported,
        /// <summary>The slot is there but can't be read.</summary>
        Malformed,
    }

    private sealed class Slot
    {
        public int V { get; set; }
        public string KeyId { get; set; } = "";
        public string CreatedUtc { get; set; } = "";
        public string Salt { get; set; } = "";
        public string Nonce { get; set; } = "";
        public string Ciphertext { get; set; } = "";
        public string Tag { get; set; } = "";
    }

    private static readonly JsonSerializerOptions SlotJson = new(JsonSerializerDefaults.Web);

    public static State Read(IDictionary<string, JsonElement>? extra, out DataRecoveryWrap wrap)
    {
        wrap = null!;
        if (extra is null || !extra.TryGetValue(SlotName, out var element)) return State.None;
        try
        {
            if (element.ValueKind != JsonValueKind.Object) return State.Malformed;
            var slot = element.Deserialize<Slot>(SlotJson);
            if (slot is null) return State.Malformed;
            if (slot.V != DataRecoveryWrap.FormatVersion) return slot.V > DataRecoveryWrap.FormatVersion ? State.Unsupported : State.Malformed;
            if (string.IsNullOrEmpty(slot.KeyId)) return State.Malformed;
            wrap = new DataRecoveryWrap
            {
                Version = slot.V,
                KeyId = slot.KeyId,
                CreatedUtc = slot.CreatedUtc,
                Salt = Convert.FromBase64String(slot.Salt),
                Nonce = Convert.FromBase64String(slot.Nonce),
                Ciphertext = Convert.FromBase64String(slot.Ciphertext),
                Tag = Convert.FromBase64String(slot.Tag),
            };
            return State.Supported;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            wrap = null!;
            return State.Malformed;
        }
    }

    /// <summary>Writes the wrap into the slot; false when a slot this version does not understand is there.</summary>
    public static bool TrySet(IDictionary<string, JsonElement> extra, DataRecoveryWrap wrap)
    {
        if (Read(extra, out _) == State.Unsupported) return false;
        extra[SlotName] = JsonSerializer.SerializeToElement(new Slot
        {
            V = wrap.Version,
            KeyId = wrap.KeyId,
            CreatedUtc = wrap.CreatedUtc,
            Salt = Convert.ToBase64String(wrap.Salt),
            Nonce = Convert.ToBase64String(wrap.Nonce),
            Ciphertext = Convert.ToBase64String(wrap.Ciphertext),
            Tag = Convert.ToBase64String(wrap.Tag),
        }, SlotJson);
        return true;
    }

    /// <summary>Clears the slot; false when a slot this version does not understand is there.</summary>
    public static bool TryRemove(IDictionary<string, JsonElement> extra)
    {
        if (Read(extra, out _) == State.Unsupported) return false;
        extra.Remove(SlotName);
        return true;
    }
}
