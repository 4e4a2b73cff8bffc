/*
 * Builds year-scoped Schedule C tax organizer settings, loads and rewrites the
 * category-to-Schedule C line mapping CSV, supplies partner filtering helpers, and keeps an
 * encrypted record of files to leave as they are during an encryption change. The mapping update
 * rewrites the whole CSV inside WithDataWriteLock, then calls
 * ShadowBusinessSqliteAfterBusinessWrite. For the record, FirstPassSealAsIsEntries collects
 * entries, WriteSealAsIsRecord encrypts them under a key, and ReadSealAsIsRecord must be given
 * that same key to get them back. RecordWasRead tells a readable record from a missing one,
 * SealAsIsRecordFailure classifies why the file cannot be opened, and DeleteSealAsIsRecord removes
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenviVia.Core;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        // --- Tax Organizer settings (stored under year-scoped keys) ---

        private static Dictionary<string, string> ComposeScheduleCTaxOrganizerSettings(
            ScheduleCTaxOrganizer organizer)
        {
            // Both formatters clamp negatives to zero and use the invariant culture: Amount rounds
            // to two places (-5 gives "0.00", 12.5 gives "12.50") while ExactAmount keeps every
            // digit (12.345 stays "12.345").
            string Amount(decimal value) => Math.Max(0m, value).ToString("0.00", CultureInfo.InvariantCulture);
            string ExactAmount(decimal value) => Math.Max(0m, value).ToString(CultureInfo.InvariantCulture);
            // Keys compare case-insensitively, and a second Save of the same field overwrites the
            // first.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int Y = organizer.Year;
            // Every field is stored under TaxOrganizerKey with the organizer's own year, so
            // settings for different years never share a key.
            void Save(string field, string value) => values[TaxOrganizerKey(Y, field)] = value;

            // Each enumerated answer is passed to TaxOrganizerAnswer.Normalize together with its
            // allowed values, so a new option for a field must be added to its list here.
            Save("EntityTaxTreatment", TaxOrganizerAnswer.Normalize(
                organizer.EntityTaxTreatment,
                "sole-proprietor", "disregarded-single-member-llc", "statutory-employee",
                "qualified-joint-venture", "partnership", "s-corporation",
                "c-corporation", "rental", "farm", "other", "unsure"));
            Save("DistinctBusinessScope", TaxOrganizerAnswer.Normalize(
                organizer.DistinctBusinessScope, "one-business", "multiple-businesses", "unsure"));
            // Free-text address fields are trimmed and clipped to fixed maximum lengths before
            // storage.
            Save("AddressLine1", ClipTrimmed(organizer.AddressLine1, 160));
            Save("City", ClipTrimmed(organizer.City, 80));
            Save("State", ClipTrimmed(organizer.State, 40));
            Save("PostalCode", ClipTrimmed(organizer.PostalCode, 20));
            Save("EinHandling", TaxOrganizerAnswer.Normalize(
                organizer.EinHandling, "not-needed", "supplied-separately", "missing"));
            Save("MaterialParticipation", TaxOrganizerAnswer.Normalize(
                organizer.MaterialParticipation, "yes", "no", "unsure"));
            Save("Payments1099Required", TaxOrganizerAnswer.Normalize(
                organizer.Payments1099Required, "yes", "no", "unsure"));
            Save("Payments1099Filed", TaxOrganizerAnswer.Normalize(
                organizer.Payments1099Filed, "yes", "no", "not-applicable", "unsure"));
            Save("AllIncomeRecorded", TaxOrganizerAnswer.Normalize(
                organizer.AllIncomeRecorded, "yes", "no", "unsure"));
            Save("ReceivedFormsReconciled", TaxOrganizerAnswer.Normalize(
                organizer.ReceivedFormsReconciled, "yes", "none", "no", "unsure"));
            Save("ProcessorGrossRecorded", TaxOrganizerAnswer.Normalize(
                organizer.ProcessorGrossRecorded, "yes", "not-applicable", "no", "unsure"));

            Save("Forms1099NecAmount", Amount(organizer.Forms1099NecAmount));
            Save("Forms1099MiscAmount", Amount(organizer.Forms1099MiscAmount));
            Save("Forms1099KAmount", Amount(organizer.Forms1099KAmount));
            Save("HasInventory", TaxOrganizerAnswer.Normalize(
                organizer.HasInventory, "yes", "no", "unsure"));
            Save("HasEmployees", TaxOrganizerAnswer.Normalize(
                organizer.HasEmployees, "yes", "no", "unsure"));
            Save("HasMultiStateActivity", TaxOrganizerAnswer.Normalize(
                organizer.HasMultiStateActivity, "yes", "no", "unsure"));
            // A "preparer-amount" method paired with a negative amount is blanked; the amount
            // itself is still saved through Amount, so -10 stores method "" and amount "0.00".
            var meals = ScheduleCMealsTreatment.Normalize(organizer.MealsDeductionMethod);
            if (meals == "preparer-amount" && organizer.MealsPreparerDeductibleAmount < 0)
            {
                meals = "";
            }
            Save("MealsDeductionMethod", meals);
            Save("MealsPreparerDeductibleAmount", Amount(organizer.MealsPreparerDeductibleAmount));
            // The reviewed gross amount uses ExactAmount rather than Amount, so it is stored at
            // full precision instead of being rounded to cents.
            Save("MealsReviewedGrossAmount",
                ExactAmount(organizer.MealsReviewedGrossAmount));
            // The fingerprint is clipped to 128 characters and stored in lowercase.
            Save("MealsReviewedSourceFingerprint", ClipTrimmed(
                organizer.MealsReviewedSourceFingerprint, 128).ToLowerInvariant());
            Save("AtRiskStatus", TaxOrganizerAnswer.Normalize(
                organizer.AtRiskStatus, "all", "some", "unsure"));

            // Only the map is returned; nothing here writes it to storage.
            return values;
        }

        // Returns every reviewable category once; a later row for the same category wins.
        public IReadOnlyList<ScheduleCMappingReviewRow> LoadScheduleCMappingReview(int year)
        {
            // Keyed by category id, so a later row for the same id replaces an earlier one.
            var uniqueRows = new Dictionary<int, ScheduleCMappingReviewRow>();
            foreach (var row in ReadScheduleCMappingRows())
            {
                // Rows whose CategoryId is missing, not an integer, or zero or below are skipped.
                if (!int.TryParse(row.GetValueOrDefault("CategoryId"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int categoryId)
                    || categoryId <= 0)
                    continue;
                var line = row.GetValueOrDefault("ScheduleCLine", "").Trim();
                var maximumLabel = row.GetValueOrDefault("LineLabel", "").Trim();
                var categoryName = row.GetValueOrDefault("CategoryName", "").Trim();
                // When the line cannot be resolved for this year, the row is still listed, with
                // empty resolved line and label and mapped set to false.
                var mapped = ScheduleCLineCatalog.TryResolveMappedLine(
                    year, line, maximumLabel,
                    row.GetValueOrDefault("Notes", ""),
                    out var definition);
                uniqueRows[categoryId] = new ScheduleCMappingReviewRow(
                    categoryId,
                    categoryName,
                    line,
                    maximumLabel,
                    mapped ? definition.Line : "",
                    mapped
                        ? ScheduleCLineCatalog.DisplayLabel(definition, maximumLabel)
                        : "",
                    mapped);
            }
            // Output is sorted by category name, ignoring case; the order of rows in the source is
            // not kept.
            return uniqueRows.Values
                .OrderBy(row => row.CategoryName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Checks the category and line, then rewrites the whole mapping file so that the category
        /// ends up with exactly one row; returns false with a user-facing message in error when
        /// either check fails.
        /// </summary>
        public bool UpsertScheduleCMappingForYear(
            int categoryId, int year, string selectedLine, out string error)
        {
            error = "";
            if (categoryId <= 0)
            {
                error = "Choose a valid business category.";
                return false;
            }
            // Only a line that TryGetLiteralLine accepts for the given year can be stored.
            if (!ScheduleCLineCatalog.TryGetLiteralLine(
                    year, selectedLine, out var definition))
            {
                error = "Choose a Schedule C line from the list.";
                return false;
            }
            // If the category is not found, the name falls back to a generated one, e.g. id 17
            // becomes "Category 17"; categories are loaded before the write lock is taken.
            var categoryName = LoadCategories()
                .FirstOrDefault(category => category.CategoryId == categoryId)?.Name
                ?? $"Category {categoryId}";
            // This is the chosen line's default concept; the loop below can replace it with a
            // concept already recorded for the same line.
            var conceptToPersist = definition.Concept;

            // Reading, rebuilding and writing the CSV all happen under the write lock, so other
            // writers that use the same lock cannot interleave between the read and the write.
            WithDataWriteLock(() =>
            {
                var builder = new StringWriter(CultureInfo.InvariantCulture);
                // The header is rewritten every time, and its column order must match the arrays
                // passed to WriteCsvRow below.
                builder.WriteLine("ScheduleCLine,LineLabel,Section,CategoryId,CategoryName,Notes");
                foreach (var row in ReadCsv("schedule-c-mapping.csv"))
                {
                    if (int.TryParse(row.GetValueOrDefault("CategoryId"),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out int rowId)
                        && rowId == categoryId)
                    {
                        // An existing row for this category keeps its concept only if its notes
                        // carry one and it resolves to the same line being chosen
                        // (case-insensitive); re-selecting the current line therefore preserves a
                        // custom concept, while choosing a different line resets it.
                        var existingNotes = row.GetValueOrDefault("Notes", "");
                        var existingConcept =
                            ScheduleCLineCatalog.ConceptFromMappingNotes(existingNotes);
                        if (existingConcept != null
                            && ScheduleCLineCatalog.TryResolveMappedLine(
                                    year,
                                    row.GetValueOrDefault("ScheduleCLine", ""),
                                    row.GetValueOrDefault("LineLabel", ""),
                                    existingNotes,
                                    out var existing)
                            && string.Equals(
                                existing.Line, definition.Line,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            conceptToPersist = existingConcept;
                        }
                        // Every existing row for this category, including duplicates, is dropped
                        // here; its replacement is appended after the loop.
                        continue;
                    }
                    WriteCsvRow(builder, new[]
                    {
                        row.GetValueOrDefault("ScheduleCLine", ""),
                        row.GetValueOrDefault("LineLabel", ""),
                        row.GetValueOrDefault("Section", "Expense"),
                        row.GetValueOrDefault("CategoryId", ""),
                        row.GetValueOrDefault("CategoryName", ""),
                        row.GetValueOrDefault("Notes", "")
                    });
                }
                // The category's single new row goes at the end of the file, with Section derived
                // from the definition and notes encoding the concept to keep.
                WriteCsvRow(builder, new[]
                {
                    definition.Line,
                    definition.Label,
                    definition.Section == ScheduleCLineSection.Income ? "Income" : "Expense",
                    categoryId.ToString(CultureInfo.InvariantCulture),
                    categoryName,
                    ScheduleCLineCatalog.MappingNotesFor(conceptToPersist)
                });
                WriteDataText("schedule-c-mapping.csv", builder.ToString());
                // Called only after the CSV write succeeds; an exception from either call
                // propagates out of this method instead of returning false.
                ShadowBusinessSqliteAfterBusinessWrite("schedule-c-mapping.csv");
            });
            return true;
        }

        // --- Per-partner row filtering helpers ---

        private string? EffectivePartner(string? explicitPartner)
        {
            // A blank or whitespace partner counts as none; there is no fallback to any ambient
            // partner.
            if (!string.IsNullOrWhiteSpace(explicitPartner)) return explicitPartner;
            return null;
        }

        // Accounts owned by the given partner or held jointly; no partner means no filter.
        public HashSet<int>? VisibleAccountIdsForOwner(string? partnerShortName)
        {
            // Null means no filter; otherwise accounts whose owner matches the partner or is
            // "Joint" are returned, both compared ignoring case.
            if (string.IsNullOrWhiteSpace(partnerShortName)) return null;
            return LoadAccounts()
                .Where(a => string.Equals(a.Owner, partnerShortName, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(a.Owner, "Joint", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.AccountId)
                .ToHashSet();
        }

        // Partner scoping is disabled, so the current filter is always null and nothing
        // is hidden.
        public string? CurrentPartnerShortName => null;
        public bool IsRequestScopedToPartner => false;

        public HashSet<string>? CurrentVisibleAccountNames() => null;

        public HashSet<int>? CurrentVisibleAccountIds() => null;

        // --- Startup crash recovery ---

        // One entry: the file's content digest and its base64-encoded relative path.
        private static string SealAsIsEntry(string relativePath, byte[] bytes) =>
            Convert.ToHexString(SHA256.HashData(bytes)) + " " +
            Convert.ToBase64String(Encoding.UTF8.GetBytes(relativePath));

        // Every existing encryptable file that carries an envelope version byte but does
        // not open under the given key.
        private List<string> FirstPassSealAsIsEntries(byte[] dek)
        {
            // Files that do not exist are skipped, as are files with no envelope version byte and
            // files that open under the key; only the remainder are recorded.
            var entries = new List<string>();
            foreach (var f in EncryptableFiles().Where(DataFileExists))
            {
                var bytes = DurableFile.ReadAllBytesShared(DataPath(f));
                if (AesGcmEnvelope.BeginsWithVersionByte(bytes)
                    && !OpensUnder(dek, bytes))
                {
                    // Base64 keeps the path free of spaces and newlines, so the reader can split
                    // entries on '\n' and each entry on its single space.
                    entries.Add(SealAsIsEntry(f, bytes));
                }
            }
            return entries;
        }

        // Writes the record encrypted under the given key with an atomic write, so a
        // failure leaves the previous record untouched.
        private void WriteSealAsIsRecord(
            byte[] dek, IEnumerable<string> entries)
        {
            // The header comes first and every entry ends with '\n'; a record with no entries
            // becomes "header\n", which splits into two parts and still passes the reader's check.
            var text = new StringBuilder(SealAsIsRecordHeader).Append('\n');
            foreach (var entry in entries)
                text.Append(entry).Append('\n');
            // The plaintext is wiped once the envelope has been written.
            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            try
            {
                // Readable only with the same key, since ReadSealAsIsRecord decrypts with the key
                // it is handed.
                WriteRawAtomic(SealAsIsRecordFile,
                    AesGcmEnvelope.Encrypt(dek, bytes));
            }
            finally
            {
                // The plaintext is zeroed even when encryption or the write throws.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        // Classifies why the record cannot be opened; a record that opens yields Other.
        private EncryptionMigrationStopCause SealAsIsRecordFailure()
        {
            // Opens the record for reading only, allowing others to read, write and delete;
            // success returns Other, and IO or access errors are classified by
            // EncryptionMigrationStop.Classify. Other exception types propagate.
            try
            {
                using var stream = System.IO.File.Open(
                    DataPath(SealAsIsRecordFile),
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
                return EncryptionMigrationStopCause.Other;
            }
            catch (Exception ex) when (
                ex is System.IO.IOException
                || ex is UnauthorizedAccessException)
            {
                return EncryptionMigrationStop.Classify(ex);
            }
        }

        // True when the marker is present and readable even if it names nothing. Keyed on the
        // header rather than on the set being non-empty, because a recorded set that happens to
        // become empty must still be kept instead of read back as "no marker at all".
        private static bool RecordWasRead(HashSet<string> recorded) =>
            recorded.Contains(SealAsIsRecordHeader);

        // Reads the marker under the key it was written with. Absent, oversized, not
        // enveloped, or unreadable all yield the empty set.
        private HashSet<string> ReadSealAsIsRecord(byte[] dek)
        {
            // Ordinal comparison, so entries must match byte for byte, including the uppercase hex
            // digest.
            var recorded = new HashSet<string>(StringComparer.Ordinal);
            var path = DataPath(SealAsIsRecordFile);
            try
            {
                // A size ceiling keeps an oversized file out of memory, and a path that is
                // not link-free resolves to no record at all.
                var info = new System.IO.FileInfo(path);
                if (!info.Exists || info.Length > SealAsIsRecordMaxBytes
                    || !IsLinkFreeDataPath(SealAsIsRecordFile))
                {
                    return recorded;
                }
                var bytes = DurableFile.ReadAllBytesShared(path);
                // Bytes that do not look enveloped give an empty set and no warning.
                if (!AesGcmEnvelope.LooksEnveloped(bytes)) return recorded;
                // A wrong key or tampered bytes that make decryption raise a
                // CryptographicException fall to the catch below, which logs a warning and returns
                // an empty set.
                var opened = AesGcmEnvelope.Decrypt(dek, bytes);
                string text;
                try
                {
                    text = Encoding.UTF8.GetString(opened);
                }
                finally
                {
                    // The decrypted bytes are zeroed once decoded; only the managed string copy
                    // remains.
                    CryptographicOperations.ZeroMemory(opened);
                }
                var lines = text.Split('\n');
                // The first line must equal the header exactly, and at least two parts are needed,
                // which the trailing newline from WriteSealAsIsRecord always supplies.
                if (lines.Length < 2 || !string.Equals(lines[0], SealAsIsRecordHeader, StringComparison.Ordinal))
                {
                    return recorded;
                }
                foreach (var entry in lines.Skip(1))
                {
                    // Empty parts, such as the one after the final newline, are not treated as
                    // entries.
                    if (entry.Length > 0) recorded.Add(entry);
                }
                // The header marks that the record was read, even when it names nothing.
                recorded.Add(SealAsIsRecordHeader);
                return recorded;
            }
            catch (Exception ex) when (
                ex is System.Security.Cryptography.CryptographicException ||
                ex is System.IO.IOException ||
                ex is UnauthorizedAccessException)
            {
                _log?.LogWarning(ex,
                    "The record of which files the encryption change keeps as they are could not be read; nothing is taken from it");
                // Guarantees that a failed read returns no entries and no header, so RecordWasRead
                // reports false.
                recorded.Clear();
                return recorded;
            }
        }

        /// <summary>
        /// Deletes the record if present; IO and access failures are logged and swallowed, so
        /// callers continue.
        /// </summary>
        private void DeleteSealAsIsRecord()
        {
            try
            {
                var p = DataPath(SealAsIsRecordFile);
                if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
            }
            catch (Exception ex) when (
                ex is System.IO.IOException ||
                ex is UnauthorizedAccessException)
            {
                _log?.LogWarning(ex,
                    "Could not remove {File}; it is not read again", SealAsIsRecordFile);
            }
        }
    }
}
