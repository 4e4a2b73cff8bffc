/*
 * Holds the persistence and identity rules behind imports: it spreads a card balance across rows
 * for display, stores balance transfers and bank-account mappings as CSV data files, and merges
 * stub accounts into real accounts. Writes run inside WithDataWriteLock and read the current file
 * before rewriting or appending it. Transactions are keyed either by their source-row identity or
 * by a natural hash of date, account, amount and normalized description. Import-review, OFX and
 * OCR identities are built and checked here, then classified into source directions.
 * MatchManualCsvOccurrences sets the duplicate flags of manual import rows by matching them
 * one-to-one against committed rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        // ========================================================================
        // CROSS-CARD BALANCE ALLOCATION (presentation)
        // ========================================================================

        /// <summary>
        /// Distribute a card account's signed balance across its transaction rows.
        /// Rows are weighted by their amounts; if those weights are unusable, absolute
        /// amounts are used, then fees. Rounding remainders go one cent at a time to the
        /// rows with the largest exact shares.
        /// </summary>
        public static decimal[] ShareCardBalance(decimal cardBalance, IReadOnlyList<(decimal Amount, decimal Fee)> rows)
        {
            // No rows means nothing to share, and a single row takes the whole signed balance, so
            // no weighting or rounding is needed.
            if (rows.Count == 0) return Array.Empty<decimal>();
            if (rows.Count == 1) return new[] { cardBalance };

            // Net amounts are tried first; a zero or negative total falls back to absolute
            // amounts, then to fees, so refunds or all-zero amounts can still yield a positive
            // divisor.
            var weights = rows.Select(r => r.Amount).ToArray();
            if (weights.Sum() <= 0m) weights = rows.Select(r => Math.Abs(r.Amount)).ToArray();
            if (weights.Sum() <= 0m) weights = rows.Select(r => r.Fee).ToArray();

            var total = weights.Sum();
            var magnitude = Math.Abs(cardBalance);
            // Shares are computed on the magnitude so rounding and remainder handling only deal
            // with non-negative values; the sign is put back at the end.
            var exact = weights.Select(w => magnitude * w / total).ToArray();
            var parts = exact.Select(p => decimal.Round(p, 2, MidpointRounding.AwayFromZero)).ToArray();

            // Worked example: balance -10.00 over amounts 1, 1, 1 gives exact shares of 3.3333
            // each, rounded parts of 3.33 summing to 9.99, and a remainder of 0.01.
            var remainder = magnitude - parts.Sum();
            // Rows are visited from the largest exact share down, ties going to the earlier index,
            // so in the example row 0 gets the cent and becomes 3.34.
            foreach (var i in Enumerable.Range(0, rows.Count).OrderByDescending(i => exact[i]).ThenBy(i => i))
            {
                // Only a positive remainder is handed out; cents are never taken back from any
                // row.
                if (remainder <= 0m) break;
                var add = Math.Min(0.01m, remainder);
                parts[i] += add;
                remainder -= add;
            }

            // Example result: -3.34, -3.33, -3.33, which sums back to -10.00.
            return cardBalance < 0m ? parts.Select(p => -p).ToArray() : parts;
        }

        // ========================================================================
        // BALANCE TRANSFER METHODS
        // ========================================================================

        public void SaveBalanceTransfer(BalanceTransfer bt, string fileName = "balance-transfers.csv")
        {
            // The load, the ID choice and the append or update all happen under one lock, so two
            // saves cannot pick the same next ID.
            WithDataWriteLock(() =>
            {
                var existing = LoadBalanceTransfers(fileName);
                // A non-positive ID or an ID absent from the file means a new transfer; a new, not
                // paid-off transfer with no balance starts owing amount plus fee, e.g. 1000.00 +
                // 30.00 = 1030.00.
                if (bt.BTId <= 0 || !existing.Any(e => e.BTId == bt.BTId))
                {
                    // New BT
                    if (bt.CurrentBalance <= 0 && bt.Amount > 0 && !bt.Status.Equals("paid-off", StringComparison.OrdinalIgnoreCase))
                        bt.CurrentBalance = bt.Amount + bt.Fee;
                    // The next ID is one above the largest positive ID in the file, or 1 when
                    // there is none; the chosen ID is written back onto the passed object.
                    var existingIds = existing.Where(e => e.BTId > 0).Select(e => e.BTId).ToList();
                    int nextId = existingIds.Count > 0 ? existingIds.Max() + 1 : 1;
                    bt.BTId = nextId;
                    var row = new Dictionary<string, string>
                    {
                        ["BTId"] = bt.BTId.ToString(),
                        ["FromCardLast4"] = bt.FromCardLast4,
                        ["ToCardLast4"] = bt.ToCardLast4,
                        ["FromCardName"] = bt.FromCardName,
                        ["ToCardName"] = bt.ToCardName,
                        ["Amount"] = bt.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                        ["Fee"] = bt.Fee.ToString("0.00", CultureInfo.InvariantCulture),
                        ["FeePercent"] = bt.FeePercent.ToString("0.00", CultureInfo.InvariantCulture),
                        ["TransferDate"] = bt.TransferDate.ToString("yyyy-MM-dd"),
                        ["PromoEndDate"] = bt.PromoEndDate.ToString("yyyy-MM-dd"),
                        ["PostPromoAPR"] = bt.PostPromoAPR.ToString("0.00", CultureInfo.InvariantCulture),
                        ["CurrentBalance"] = bt.CurrentBalance.ToString("0.00", CultureInfo.InvariantCulture),
                        ["Status"] = bt.Status,
                        ["Notes"] = bt.Notes
                    };
                    // Money values are written with two decimals in the invariant culture and
                    // dates as yyyy-MM-dd; the header string is handed along with the row.
                    AppendCsvRow(fileName, row, "BTId,FromCardLast4,ToCardLast4,FromCardName,ToCardName,Amount,Fee,FeePercent,TransferDate,PromoEndDate,PostPromoAPR,CurrentBalance,Status,Notes");
                }
                else
                {
                    // Rows are matched by the text of BTId, and every stored field except the ID
                    // is overwritten from the object.
                    UpdateCsvRows(fileName, row => row.GetValueOrDefault("BTId", "") == bt.BTId.ToString(), row =>
                    {
                        row["FromCardLast4"] = bt.FromCardLast4;
                        row["ToCardLast4"] = bt.ToCardLast4;
                        row["FromCardName"] = bt.FromCardName;
                        row["ToCardName"] = bt.ToCardName;
                        row["Amount"] = bt.Amount.ToString("0.00", CultureInfo.InvariantCulture);
                        row["Fee"] = bt.Fee.ToString("0.00", CultureInfo.InvariantCulture);
                        row["FeePercent"] = bt.FeePercent.ToString("0.00", CultureInfo.InvariantCulture);
                        row["TransferDate"] = bt.TransferDate.ToString("yyyy-MM-dd");
                        row["PromoEndDate"] = bt.PromoEndDate.ToString("yyyy-MM-dd");
                        row["PostPromoAPR"] = bt.PostPromoAPR.ToString("0.00", CultureInfo.InvariantCulture);
                        row["CurrentBalance"] = bt.CurrentBalance.ToString("0.00", CultureInfo.InvariantCulture);
                        row["Status"] = bt.Status;
                        row["Notes"] = bt.Notes;
                    });
                }
            });
        }

        public void DeleteBalanceTransfer(int btId, string fileName = "balance-transfers.csv")
        {
            WithDataWriteLock(() =>
            {
                // A missing file leaves nothing to delete, so the call returns without writing.
                if (!DataFileExists(fileName)) return;
                var lines = ReadDataLines(fileName).ToList();
                var result = new List<string>();
                bool isFirst = true;
                foreach (var line in lines)
                {
                    // Comment lines starting with # and blank lines are kept as they are and do
                    // not count as the header.
                    if (line.StartsWith("#", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(line))
                    {
                        result.Add(line);
                        continue;
                    }
                    // The first remaining line is taken as the header and always kept.
                    if (isFirst)
                    {
                        result.Add(line);
                        isFirst = false;
                        continue;
                    }
                    // Only the text before the first comma is compared, with spaces and
                    // surrounding quotes removed, so a row whose first field is "7" is dropped
                    // when btId is 7.
                    var firstField = line.Split(',', 2)[0].Trim().Trim('"');
                    if (firstField != btId.ToString())
                        result.Add(line);
                }
                WriteDataLines(fileName, result);
            });
        }

        // ----- Bank Account Mapping -----

        public List<BankAccountMapping> LoadBankAccountMappings()
        {
            // An unparsable account ID becomes 0 and an unparsable date becomes DateTime.MinValue,
            // so a damaged row still loads.
            return ReadCsv("bank_account_mappings.csv")
                .Select(r => new BankAccountMapping
                {
                    Bank = r.GetValueOrDefault("Bank", ""),
                    BankAccountId = r.GetValueOrDefault("BankAccountId", ""),
                    BrimeMexAccountId = int.TryParse(r.GetValueOrDefault("BrimeMexAccountId", ""), out var gid) ? gid : 0,
                    Notes = r.GetValueOrDefault("Notes", ""),
                    CreatedAt = ParseDate(r.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue
                }).ToList();
        }

        public void SaveBankAccountMapping(string bank, string bankAccountId, int brimeMexAccountId, string notes = "")
        {
            WithDataWriteLock(() =>
            {
            // Blank keys or a non-positive target account ID make the call a silent no-op.
            if (string.IsNullOrWhiteSpace(bank) || string.IsNullOrWhiteSpace(bankAccountId) || brimeMexAccountId <= 0)
                return;

            // Bank and account ID together form a case-insensitive key, so saving the same pair
            // again replaces its earlier mapping rather than adding a second one.
            var mappings = LoadBankAccountMappings();
            // Remove old mapping for this bank+account/OFX ID pair
            mappings.RemoveAll(m =>
                string.Equals(m.Bank, bank, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(m.BankAccountId, bankAccountId, StringComparison.OrdinalIgnoreCase));

            // Add new mapping
            mappings.Add(new BankAccountMapping
            {
                Bank = bank,
                BankAccountId = bankAccountId,
                BrimeMexAccountId = brimeMexAccountId,
                Notes = notes,
                CreatedAt = DateTime.UtcNow
            });

            // Save all
            var sb = new System.IO.StringWriter();
            // The whole file is rebuilt from the in-memory list and written in one step, header
            // first.
            sb.WriteLine("Bank,BankAccountId,BrimeMexAccountId,Notes,CreatedAt");
            foreach (var m in mappings)
                WriteCsvRow(sb, new[] { m.Bank, m.BankAccountId, m.BrimeMexAccountId.ToString(CultureInfo.InvariantCulture), m.Notes, m.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ssZ") });
            WriteDataText("bank_account_mappings.csv", sb.ToString());
            });
        }

        public BankAccountMapping? FindBankAccountMapping(string bank, string bankAccountId)
        {
            // Blank inputs return null without reading the file; otherwise the first
            // case-insensitive match on bank and account ID is returned.
            if (string.IsNullOrWhiteSpace(bank) || string.IsNullOrWhiteSpace(bankAccountId)) return null;
            return LoadBankAccountMappings().FirstOrDefault(m =>
                string.Equals(m.Bank, bank, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(m.BankAccountId, bankAccountId, StringComparison.OrdinalIgnoreCase));
        }
        public AutoResolveResult RerunAutoResolveStubs()
        {
            var accounts = LoadAccounts();
            // Stubs are recognised by their subtype text, and only accounts without that text are
            // offered as merge targets, so one stub is never merged into another.
            var stubs = accounts.Where(a => a.AccountSubtype.Contains("stub from Simplifi", StringComparison.OrdinalIgnoreCase)).ToList();
            var realAccounts = accounts.Where(a => !a.AccountSubtype.Contains("stub from Simplifi", StringComparison.OrdinalIgnoreCase)).Select(a => (a.AccountId, a.AccountName)).ToList();

            var mergedCount = 0;
            var txMoved = 0;
            var autoMatches = new List<string>();

            foreach (var stub in stubs)
            {
                // A result is only used when the matcher returns an ID; a stub without a single
                // match is left in place.
                var realId = AccountNameMatcher.TryFindUniqueMatch(stub.AccountName, realAccounts);
                if (realId is { } target)
                {
                    var moved = MergeAccounts(stub.AccountId, target);
                    // A merge that moves no transactions is not counted and not reported.
                    if (moved > 0)
                    {
                        mergedCount++;
                        txMoved += moved;
                        // The name is taken from the candidate list, with the account number as
                        // fallback text in the report.
                        var matchedName = realAccounts.FirstOrDefault(r => r.AccountId == target).Item2 ?? $"account {target}";
                        autoMatches.Add($"{stub.AccountName} → {matchedName}");
                    }
                }
            }

            return new AutoResolveResult(mergedCount, txMoved, autoMatches);
        }


        private static string TransactionHashBase(LedgerTransaction t)
        {
            // A source-row identity outranks the natural fields, so two rows with different
            // identities stay distinct even when date, amount and description agree.
            if (!string.IsNullOrEmpty(t.SourceRowIdentity))
                return "source-row|" + ComparableSourceRowIdentity(t.SourceRowIdentity);
            return TransactionNaturalHashBase(t);
        }

        /// <summary>
        /// Natural key: date, account ID, amount to two decimals and normalized description joined
        /// with |, e.g. 2024-03-01|12|-45.00|&lt;description&gt;.
        /// </summary>
        private static string TransactionNaturalHashBase(LedgerTransaction t)
            => string.Join("|",
                t.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                t.AccountId.ToString(CultureInfo.InvariantCulture),
                t.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                NormalizeDescription(t.Description));

        /// <summary>
        /// Yields one key per transaction in input order; identical natural keys are told apart by
        /// a running occurrence number.
        /// </summary>
        private static IEnumerable<string> TransactionHashesWithOccurrences(IEnumerable<LedgerTransaction> transactions)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var transaction in transactions)
            {
                var basis = TransactionHashBase(transaction);
                // Identity-based keys are already unique per source row, so they get no occurrence
                // suffix.
                if (!string.IsNullOrEmpty(transaction.SourceRowIdentity))
                {
                    yield return basis;
                    continue;
                }

                // Two rows sharing a natural key produce key|occ:1 and key|occ:2; counts start
                // fresh for each enumeration.
                counts.TryGetValue(basis, out var seen);
                seen++;
                counts[basis] = seen;
                yield return basis + "|occ:" + seen.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Two well-formed v2 OCR identities that differ only in their PDF hash therefore compare
        /// equal.
        /// </summary>
        private static string ComparableSourceRowIdentity(string identity)
        {
            // A well-formed v2 OCR identity compares by its row hash in the v1
            // universe; every other identity compares by its complete literal value.
            return TryReadOcrV2(identity, out var pdfHash, out var rowHash)
                ? OcrSourceRowIdentityPrefix + rowHash
                : identity;
        }

        private static bool TryReadOcrV2(
            string identity,
            out string pdfHash,
            out string rowHash)
        {
            // The outputs are cleared first so callers see empty strings on every failed parse.
            pdfHash = string.Empty;
            rowHash = string.Empty;

            if (!identity.StartsWith(OcrV2SourceRowIdentityPrefix, StringComparison.Ordinal))
                return false;

            var payload = identity.AsSpan(OcrV2SourceRowIdentityPrefix.Length);
            // The payload must be exactly two lowercase hex halves of Sha256HexLength characters
            // joined by one colon; anything else is not a v2 OCR identity.
            if (payload.Length != (Sha256HexLength * 2) + 1
                || payload[Sha256HexLength] != ':'
                || !IsLowerHex(payload[..Sha256HexLength].ToString(), Sha256HexLength)
                || !IsLowerHex(payload[(Sha256HexLength + 1)..].ToString(), Sha256HexLength))
            {
                return false;
            }

            pdfHash = payload[..Sha256HexLength].ToString();
            rowHash = payload[(Sha256HexLength + 1)..].ToString();
            return true;
        }

        public static string ImportReviewSourceRowIdentity(
            string sourceDirectionKey,
            string sourceRowKey)
        {
            // Both keys must be lowercase hex of exactly Sha256HexLength characters; otherwise the
            // identity is refused with InvalidDataException.
            if (!IsLowerHex(sourceDirectionKey, Sha256HexLength)
                || !IsLowerHex(sourceRowKey, Sha256HexLength))
            {
                throw new InvalidDataException(
                    "A staged import row identity must use two lowercase SHA-256 keys.");
            }

            return ImportReviewSourceRowIdentityPrefix +
                sourceDirectionKey + ":" + sourceRowKey;
        }

        /// <summary>
        /// Build the source-row identity of an OFX transaction from its
        /// lowercase SHA-256 row key.
        /// </summary>
        public static string OfxSourceRowIdentity(string sourceRowKey)
        {
            if (!IsLowerHex(sourceRowKey, Sha256HexLength))
            {
                throw new InvalidDataException(
                    "An OFX source row key must be a lowercase SHA-256 value.");
            }

            return OfxSourceRowIdentityPrefix + sourceRowKey;
        }

        /// <summary>
        /// Return one deterministic SHA-256 direction key for a private import source.
        /// The source fingerprint and source-account reference are hashed without
        /// using <see cref="string.GetHashCode"/>, whose value is randomized per process.
        /// </summary>
        public static string PrivateImportSourceDirection(
            string sourceFingerprint,
            string sourceAccountRef)
        {
            // The fingerprint must be hex of Sha256HexLength characters, and it is uppercased
            // before hashing so the key does not depend on its letter case.
            RequireHex(sourceFingerprint, Sha256HexLength, "private import source fingerprint");
            // The account reference must be non-blank, no longer than
            // 100 characters, and free of control characters. This keeps
            // the NUL separators below unambiguous.
            if (string.IsNullOrWhiteSpace(sourceAccountRef)
                || sourceAccountRef.Length > 100
                || sourceAccountRef.Any(ch => char.IsControl(ch)))
            {
                throw new InvalidDataException("A private import source-account reference is invalid.");
            }

            // NUL separators and a version tag keep the fingerprint and the account reference from
            // running into each other in the hashed text.
            var directionInput =
                "private-import-direction-v2\0" +
                sourceFingerprint.ToUpperInvariant() +
                "\0" +
                sourceAccountRef;
            var key = SHA256.HashData(Encoding.UTF8.GetBytes(directionInput));
            // The digest is returned as lowercase hex, the form the identity builders above accept
            // as a direction key.
            return Convert.ToHexString(key).ToLowerInvariant();
        }

        public static string ImportReviewLedgerSource(string packageId)
        {
            // The package ID is validated before it is embedded in the source label.
            ValidatePackageId(packageId);
            return "ImportReview #" + packageId;
        }

        public static string ImportReviewBalanceSource(string packageId)
        {
            ValidatePackageId(packageId);
            return "ImportReviewBalance #" + packageId;
        }

        private static string SourceIdentityDirection(LedgerTransaction transaction)
        {
            // The direction groups rows by where they came from; rows without an identity are
            // split by whether their Source is exactly PDF.
            var identity = transaction.SourceRowIdentity;
            if (string.IsNullOrEmpty(identity))
            {
                return string.Equals(transaction.Source, "PDF", StringComparison.Ordinal)
                    ? "readable-pdf"
                    : "legacy";
            }

            // The v2 check runs first so a well-formed v2 OCR identity gets a direction tied to
            // its own PDF hash, not the shared pdf-ocr direction.
            if (TryReadOcrV2(identity, out var pdfHash, out _))
                return "pdf-ocr:" + pdfHash;
            if (identity.StartsWith(OcrSourceRowIdentityPrefix, StringComparison.Ordinal))
                return "pdf-ocr";
            if (identity.StartsWith(OfxSourceRowIdentityPrefix, StringComparison.Ordinal))
                return "ofx";
            if (identity.StartsWith(ImportReviewSourceRowIdentityPrefix, StringComparison.Ordinal)
                && IsCanonicalSourceRowIdentity(identity))
            {
                // For a canonical import-review identity the direction is the prefix plus the
                // direction key, i.e. everything before the colon and row key.
                return identity[..(ImportReviewSourceRowIdentityPrefix.Length + Sha256HexLength)];
            }

            return "other";
        }

        /// <summary>
        /// One fixed direction key per account, so every manual import into the same account shares
        /// the same direction.
        /// </summary>
        private static string ManualImportSourceDirection(int accountId)
            => StableLowerHex(
                "manual-file-direction-v1",
                accountId.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// The row key hashes the natural key with the occurrence number, so the nth identical row
        /// of an account gets the same identity on each import.
        /// </summary>
        private static string ManualImportRowIdentity(
            LedgerTransaction row,
            int occurrence)
            => ImportReviewSourceRowIdentity(
                ManualImportSourceDirection(row.AccountId),
                StableLowerHex(
                    "manual-file-natural-row-v1",
                    TransactionNaturalHashBase(row),
                    occurrence.ToString(CultureInfo.InvariantCulture)));

        private static bool IsImportReviewIdentity(string identity)
            => identity.StartsWith(
                   ImportReviewSourceRowIdentityPrefix,
                   StringComparison.Ordinal)
               && IsCanonicalSourceRowIdentity(identity);

        /// <summary>
        /// A row is manual only if its identity is canonical and carries the manual direction of
        /// its own account ID.
        /// </summary>
        private static bool IsManualImportIdentity(LedgerTransaction row)
            => IsCanonicalSourceRowIdentity(row.SourceRowIdentity ?? string.Empty)
               && row.SourceRowIdentity!.StartsWith(
                   ImportReviewSourceRowIdentityPrefix +
                       ManualImportSourceDirection(row.AccountId) + ":",
                   StringComparison.Ordinal);

        /// <summary>
        /// Match every manual import row to committed rows of the same account.
        /// Direct row-identity matches are pinned first; the remaining rows then
        /// use exact natural-hash bipartite matching.
        /// </summary>
        private static void MatchManualCsvOccurrences(
            IReadOnlyList<LedgerTransaction> existing,
            IReadOnlyList<LedgerTransaction> candidates,
            bool[] duplicateFlags)
        {
            // Only manual rows are handled; the duplicate flags of all other candidates are left
            // unchanged.
            var manualIndexes = Enumerable.Range(0, candidates.Count)
                .Where(index => IsManualImportIdentity(candidates[index]))
                .ToArray();
            if (manualIndexes.Length == 0)
                return;

            // Committed rows usable for natural matching are those without an identity that did
            // not come from a PDF, and those with an import-review identity.
            var existingByNaturalHash = Enumerable.Range(0, existing.Count)
                .Where(index => string.IsNullOrEmpty(existing[index].SourceRowIdentity)
                    ? !string.Equals(existing[index].Source, "PDF", StringComparison.Ordinal)
                    : IsImportReviewIdentity(existing[index].SourceRowIdentity))
                .GroupBy(index => TransactionNaturalHashBase(existing[index]))
                .ToDictionary(
                    group => group.Key,
                    group => group.ToArray(),
                    StringComparer.Ordinal);
            // Identity lookup covers every committed row with an identity; ToDictionary throws if
            // two committed rows share one.
            var existingByIdentity = Enumerable.Range(0, existing.Count)
                .Where(index => !string.IsNullOrEmpty(existing[index].SourceRowIdentity))
                .ToDictionary(
                    index => existing[index].SourceRowIdentity!,
                    index => index,
                    StringComparer.Ordinal);

            // -1 marks an unmatched row on either side; the two arrays always mirror each other.
            var existingMatch = Enumerable.Repeat(-1, existing.Count).ToArray();
            var candidateMatch = Enumerable.Repeat(-1, candidates.Count).ToArray();

            foreach (var candidateIndex in manualIndexes)
            {
                // Each manual flag is reset first, so a manual row is flagged only when it ends up
                // matched below.
                duplicateFlags[candidateIndex] = false;
                if (!existingByIdentity.TryGetValue(
                        candidates[candidateIndex].SourceRowIdentity!,
                        out var matchedIndex))
                {
                    continue;
                }

                candidateMatch[candidateIndex] = matchedIndex;
                existingMatch[matchedIndex] = candidateIndex;
                duplicateFlags[candidateIndex] = true;
            }

            // Each still-free manual row searches breadth-first for an alternating path that ends
            // at an unmatched committed row.
            foreach (var freeCandidate in manualIndexes.Where(index => candidateMatch[index] < 0))
            {
                var queue = new Queue<int>();
                var visitedCandidates = new HashSet<int> { freeCandidate };
                var previousCandidate = new Dictionary<int, int>();
                // Candidates with the same natural key share the same natural edges, so each key's
                // group is expanded only once per search.
                var visitedNaturalKeys = new HashSet<string>(StringComparer.Ordinal);
                queue.Enqueue(freeCandidate);
                var terminalExisting = -1;

                while (queue.Count > 0 && terminalExisting < 0)
                {
                    var candidateIndex = queue.Dequeue();
                    var naturalKey = TransactionNaturalHashBase(candidates[candidateIndex]);
                    // The natural edges come from the key's committed group, or none once that key
                    // has been expanded in this search.
                    var edges = visitedNaturalKeys.Add(naturalKey)
                        ? existingByNaturalHash.GetValueOrDefault(naturalKey) ?? Array.Empty<int>()
                        : Array.Empty<int>();
                    // A candidate's identity match is added as its first edge, so pinned pairs
                    // stay reachable in the search.
                    if (existingByIdentity.TryGetValue(
                            candidates[candidateIndex].SourceRowIdentity!,
                            out var pinnedExisting))
                    {
                        edges = edges.Prepend(pinnedExisting).ToArray();
                    }

                    foreach (var existingIndex in edges)
                    {
                        // The first candidate to reach a committed row is recorded as its
                        // predecessor; later arrivals skip it.
                        if (!previousCandidate.TryAdd(existingIndex, candidateIndex))
                            continue;

                        if (existingMatch[existingIndex] < 0)
                        {
                            terminalExisting = existingIndex;
                            break;
                        }

                        // A matched committed row passes the search on to the candidate that
                        // currently holds it.
                        var nextCandidate = existingMatch[existingIndex];
                        if (visitedCandidates.Add(nextCandidate))
                            queue.Enqueue(nextCandidate);
                    }
                }

                // No path means every reachable committed row is taken, so this candidate stays
                // unflagged.
                if (terminalExisting < 0)
                    continue;

                // The path is flipped backwards: each candidate on it takes the row it reached and
                // frees its old one for the previous step.
                var existingIndexAlong = terminalExisting;
                while (existingIndexAlong >= 0)
                {
                    var candidateIndex = previousCandidate[existingIndexAlong];
                    var earlierExisting = candidateMatch[candidateIndex];
                    candidateMatch[candidateIndex] = existingIndexAlong;
                    existingMatch[existingIndexAlong] = candidateIndex;
                    duplicateFlags[candidateIndex] = true;
                    // Example: committed X and Y share key K, candidate A holds X and free B has
                    // key K; the search reaches X, then Y unmatched, so B takes Y and the walk
                    // stops at B's -1.
                    existingIndexAlong = earlierExisting;
                }
            }
        }
    }
}
