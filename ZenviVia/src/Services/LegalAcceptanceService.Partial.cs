/*
 * Answers whether the user's stored versions match each current version in
 * LegalDocumentVersions.All, lists the ones that don't, and records new acceptances. Recording
 * updates the in-memory record under _stateLock and writes it to disk before an optional POST to
 * /api/accepted-docs, which runs outside the lock and whose failures are only logged. Loading
 * reads the same file, unprotecting through DataProtector when available, and falls back to an
 * empty record on a missing, unreadable or null result.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// Owns the per-user record of which legal document
/// versions the User has accepted — Terms, Privacy, AI Disclosure, EULA.
///
/// This file holds the public API surface (read-side queries + write-side
/// acceptance recording) plus private persistence / network helpers.
/// </summary>
public partial class LegalAcceptanceService
{
    /// <summary>True when every current document version has been accepted locally.</summary>
    public bool IsCurrentlyAccepted
    {
        get
        {
            lock (_stateLock)
            {
                foreach (var doc in LegalDocumentVersions.All)
                {
                    // A document counts only when its stored version equals the current one
                    // exactly, so a missing type or an older version makes the whole property
                    // false.
                    if (!_info.Accepted.TryGetValue(doc.Type, out var accepted) || accepted != doc.Version)
                        return false;
                }
                return true;
            }
        }
    }

    public bool HasAnyAcceptance
    {
        get
        {
            lock (_stateLock)
                return _info.Accepted.Count > 0;
        }
    }

    /// <summary>Documents whose current version the user has not yet accepted.</summary>
    public IReadOnlyList<PendingDoc> PendingDocs()
    {
        var pending = new List<PendingDoc>();
        lock (_stateLock)
        {
            foreach (var doc in LegalDocumentVersions.All)
            {
                // When the type was never stored, stored stays null and the row is listed with a
                // null StoredVersion.
                _info.Accepted.TryGetValue(doc.Type, out var stored);
                if (stored != doc.Version)
                    pending.Add(new PendingDoc(doc.Type, doc.Title, doc.Summary, doc.Version, stored, doc.Url));
            }
        }
        return pending;
    }

    /// <summary>
    /// Records the accepted (type, version) pairs locally first, then reports
    /// them to the Worker when a license key is known.
    /// </summary>
    public async Task RecordAcceptanceAsync(IEnumerable<(string Type, string Version)> acceptances)
    {
        var acceptedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The pairs are materialized once so the same list feeds both the local write and the POST
        // payload. If a type appears twice, the later version wins locally, but the payload still
        // carries both pairs.
        var accepted = acceptances.ToList();
        lock (_stateLock)
        {
            foreach (var (type, version) in accepted)
                _info.Accepted[type] = version;
            _info.LicenseKey = _license.LicenseKey;
            _info.LastAcceptedAtUtc = acceptedAt;
            // Persisting inside the lock keeps concurrent recordings from interleaving file
            // writes. Persist swallows its own errors, so the in-memory record can run ahead of
            // the file until the next successful write.
            Persist();
        }

        if (string.IsNullOrEmpty(_license.LicenseKey))
        {
            _log?.LogWarning("RecordAcceptanceAsync called with no license key; skipping Worker POST");
            return;
        }

        try
        {
            var payload = new
            {
                license_key = _license.LicenseKey,
                accepted = accepted.Select(a => new { type = a.Type, version = a.Version }).ToArray(),
            };
            var response = await _http.PostAsJsonAsync(_apiBase + "/api/accepted-docs", payload);
            if (!response.IsSuccessStatusCode)
            {
                var key = _license.LicenseKey;
                // Only the key's last six characters reach the log, and shorter keys are masked
                // entirely; a 20-character key logs characters 15 through 20.
                var keyTail = key.Length < 6 ? "***" : key[^6..];
                _log?.LogWarning("Worker /api/accepted-docs returned {StatusCode} for license {KeyTail}",
                    (int)response.StatusCode, keyTail);
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Worker /api/accepted-docs POST failed; local acceptance recorded");
        }
    }

    private void Persist()
    {
        try
        {
            var json = JsonSerializer.Serialize(_info);
            // The record is written to a .tmp file and then moved over the target, so a failed
            // write leaves the previous file in place.
            var tempPath = _encryptedPath + ".tmp";
            if (DataProtector.IsAvailable)
                File.WriteAllBytes(tempPath, DataProtector.ProtectString(json));
            else
                File.WriteAllText(tempPath, json);
            File.Move(tempPath, _encryptedPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "legal-acceptance.dat write failed; user may be re-prompted on next launch");
        }
    }

    private AcceptanceRecord TryLoad()
    {
        if (!File.Exists(_encryptedPath))
            return new AcceptanceRecord();

        try
        {
            // A file whose JSON deserializes to null yields an empty record, and the user is then
            // prompted again.
            return ReadAcceptanceFile(File.ReadAllBytes(_encryptedPath)) ?? new AcceptanceRecord();
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "legal-acceptance.dat unreadable; treating user as not-accepted");
            return new AcceptanceRecord();
        }
    }

    private static AcceptanceRecord? ReadAcceptanceFile(byte[] fileBytes)
    {
        string json;
        if (DataProtector.IsAvailable)
        {
            json = DataProtector.UnprotectString(fileBytes);
        }
        else
        {
            // BOM detection lets a UTF-8 file with or without a byte order mark decode the same
            // way.
            using var reader = new StreamReader(new MemoryStream(fileBytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            json = reader.ReadToEnd();
        }
        return JsonSerializer.Deserialize<AcceptanceRecord>(json);
    }

    internal static void ThrowIfAcceptanceFileNotReadableHere(byte[] fileBytes)
    {
        // Only a null deserialization maps to InvalidDataException. Unprotect or JSON parse
        // failures propagate as their own exceptions.
        if (ReadAcceptanceFile(fileBytes) == null)
            throw new InvalidDataException("legal-acceptance.dat does not hold an acceptance record.");
    }
}
