/*
 * Persists holding lots and security prices in CSV data files and keeps each holding's Quantity
 * and CostBasisTotal in holdings.csv equal to the sums of its lots. Each lot write runs inside
 * WithDataWriteLock and reloads the current file before changing rows. After the lot file is
 * written, SaveHoldingLot and DeleteHoldingLot call SyncHoldingTotalsFromLots so the holding row
 * matches its lots. Reads attach lots to holdings without writing when they can. They fall back to
 * a locked migration that seeds one lot for any holding that has a quantity or cost but no lots.
 * The class also upserts prices by symbol, builds per-account summaries and market values from a
 * price map, tests accounts for tax-advantaged keywords, and creates or upgrades CSV headers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>Add or update a lot, then sync holdings header. LotId 0 means new lot.</summary>
        public void SaveHoldingLot(HoldingLot lot, string fileName = "holding_lots.csv")
        {
            // The load, the identity choice, the id choice and the write all happen under one lock
            // acquisition, so the next LotId is computed from the file as it is at write time.
            WithDataWriteLock(() =>
            {
                // Creates the file with only its header when it is missing, so the load below
                // returns an empty list and the append has a file to write to.
                EnsureCsv(fileName, HoldingLotsHeader);
                List<HoldingLot> lots = LoadHoldingLotsFromFlatFile(fileName);
                HoldingLot existing = lots.FirstOrDefault(e => e.LotId == lot.LotId);
                // A positive LotId that is not in the file also counts as new and is replaced by a
                // fresh id below, so a caller cannot choose the id of a new lot.
                bool isNew = lot.LotId <= 0 || existing == null;

                // Each lot owns a stable identity in its notes so its own basis
                // markers (and per-lot CSV updates) are unambiguous when a holding has many
                // lots of the same date. An existing lot keeps its identity across edits; a
                // new lot gets a fresh one. The marker survives CSV round-trip via notes.
                lot.Notes = WithLotIdentity(
                    lot.Notes,
                    isNew ? Guid.NewGuid().ToString("N") : (LotIdentity(existing!.Notes) ?? Guid.NewGuid().ToString("N")));

                // A new lot always gets a new identity. An edited lot keeps the identity read from
                // the stored notes, or gets a new one if the stored notes carry none.
                if (isNew)
                {
                    // The new id is the current maximum plus one: ids 1, 2 and 5 give 6, and an
                    // empty file gives 1. Gaps below the maximum are never filled.
                    lot.LotId = lots.Count > 0 ? lots.Max(e => e.LotId) + 1 : 1;
                    // Quantity is written with up to six decimals and no trailing zeros (2.50
                    // gives "2.5"). Cost is always written with two decimals (10 gives "10.00"),
                    // and the date as yyyy-MM-dd.
                    AppendCsvRow(fileName, new Dictionary<string, string>
                    {
                        ["LotId"] = lot.LotId.ToString(CultureInfo.InvariantCulture),
                        ["HoldingId"] = lot.HoldingId.ToString(CultureInfo.InvariantCulture),
                        ["Quantity"] = lot.Quantity.ToString("0.######", CultureInfo.InvariantCulture),
                        ["CostBasisTotal"] = lot.CostBasisTotal.ToString("0.00", CultureInfo.InvariantCulture),
                        ["PurchaseDate"] = lot.PurchaseDate.ToString("yyyy-MM-dd"),
                        ["Notes"] = lot.Notes ?? ""
                    });
                }
                else
                {
                    // Rows are matched on the invariant text of LotId. The same number formats as
                    // the append path are used, so edited rows and new rows read back alike.
                    UpdateCsvRows(fileName,
                        row => row.GetValueOrDefault("LotId", "") == lot.LotId.ToString(CultureInfo.InvariantCulture),
                        row =>
                        {
                            row["HoldingId"] = lot.HoldingId.ToString(CultureInfo.InvariantCulture);
                            row["Quantity"] = lot.Quantity.ToString("0.######", CultureInfo.InvariantCulture);
                            row["CostBasisTotal"] = lot.CostBasisTotal.ToString("0.00", CultureInfo.InvariantCulture);
                            row["PurchaseDate"] = lot.PurchaseDate.ToString("yyyy-MM-dd");
                            row["Notes"] = lot.Notes ?? "";
                        });
                }

                // This runs after the row is written, because the totals are re-read from the lots
                // file. Moving a lot to another HoldingId resyncs both the new and the old holding.
                SyncHoldingTotalsFromLots(lot.HoldingId);
                if (!isNew && existing!.HoldingId != lot.HoldingId) SyncHoldingTotalsFromLots(existing.HoldingId);
            });
        }

        /// <summary>Delete a lot by LotId. Recalculates parent holding totals.</summary>
        public bool DeleteHoldingLot(int lotId, string fileName = "holding_lots.csv")
        {
            // Returns false without writing when the file is missing, when the id is unknown, or
            // when the lot is the only one of its holding.
            return WithDataWriteLock(() =>
            {
                if (!DataFileExists(fileName)) return false;
                List<HoldingLot> lots = LoadHoldingLotsFromFlatFile(fileName);
                HoldingLot existing = lots.FirstOrDefault(l => l.LotId == lotId);
                if (existing == null) return false;

                // Keep at least one lot per holding.
                int holdingLotCount = lots.Count(l => l.HoldingId == existing.HoldingId);
                // A holding never loses its last lot through this method; removing every lot of a
                // holding goes through DeleteLotsForHolding instead.
                if (holdingLotCount <= 1)
                {
                    return false;
                }

                // This must happen BEFORE the delete below, while `lots` still
                // holds every lot of the holding.
                MarkRemainingAllocationBasisUnconfirmed(lots, existing);

                // The raw lines are filtered instead of rewriting the file from parsed lots, so
                // comment lines, blank lines and the exact text of the other rows stay as they
                // were.
                List<string> all = ReadDataLines(fileName).ToList();
                var output = new List<string>();
                bool skippedHeader = false;
                foreach (string line in all)
                {
                    if (line.StartsWith("#", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(line))
                        { output.Add(line); continue; }
                    // The first line that is neither a comment nor blank is taken as the header
                    // and always kept, even if its first field equals the id.
                    if (!skippedHeader) { output.Add(line); skippedHeader = true; continue; }
                    // Only the first field is compared, after trimming spaces and quotes. Split
                    // with a count of 2 stops at the first comma, so a row starting "\"7\",3"
                    // yields "7".
                    string firstField = line.Split(',', 2)[0].Trim().Trim('"');
                    if (firstField == lotId.ToString(CultureInfo.InvariantCulture)) continue;
                    output.Add(line);
                }
                WriteDataLines(fileName, output);
                // The resync runs after the write, so the holding totals no longer include the
                // deleted lot.
                SyncHoldingTotalsFromLots(existing.HoldingId);
                return true;
            });
        }

        /// <summary>
        /// Removes every lot of one holding, including its last one, and does not resync holding
        /// totals. Callers such as ReplaceImportedSnapshotLot rely on a later save for that.
        /// </summary>
        private void DeleteLotsForHolding(int holdingId, string fileName = "holding_lots.csv")
        {
            WithDataWriteLock(() =>
            {
                if (!DataFileExists(fileName)) return;
                List<HoldingLot> all = LoadHoldingLotsFromFlatFile(fileName);
                List<HoldingLot> remaining = all.Where(l => l.HoldingId != holdingId).ToList();
                // No lots matched, so the file is not rewritten.
                if (remaining.Count == all.Count) return;
                var output = new StringBuilder();
                // The file is rebuilt from the header constant plus the parsed lots in LotId
                // order, so comment lines and blank lines in the file are not carried over.
                output.AppendLine(HoldingLotsHeader);
                foreach (var l in remaining.OrderBy(l => l.LotId))
                    output.AppendLine(string.Join(",", new[]
                    {
                        l.LotId.ToString(CultureInfo.InvariantCulture),
                        l.HoldingId.ToString(CultureInfo.InvariantCulture),
                        l.Quantity.ToString("0.######", CultureInfo.InvariantCulture),
                        l.CostBasisTotal.ToString("0.00", CultureInfo.InvariantCulture),
                        l.PurchaseDate.ToString("yyyy-MM-dd"),
                        CsvEscape(l.Notes ?? "")
                    }));
                WriteDataText(fileName, output.ToString());
            });
        }

        /// <summary>
        /// Swaps all lots of a holding for a single lot. Because the new lot has LotId 0,
        /// SaveHoldingLot takes its new-lot path. That gives it the next id and a fresh identity in
        /// its notes, then sets the holding totals to this quantity and cost.
        /// </summary>
        private void ReplaceImportedSnapshotLot(int holdingId, decimal quantity, decimal costBasisTotal, DateTime asOfDate, string notes)
        {
            DeleteLotsForHolding(holdingId, "holding_lots.csv");
            // A default asOfDate falls back to today's local date as the purchase date.
            SaveHoldingLot(new HoldingLot
            {
                HoldingId = holdingId,
                Quantity = quantity,
                CostBasisTotal = costBasisTotal,
                PurchaseDate = asOfDate == default ? DateTime.Today : asOfDate,
                Notes = notes
            });
        }

        /// <summary>
        /// Re-reads the lots file, so it must run after the lot change has been written.
        /// </summary>
        private void SyncHoldingTotalsFromLots(int holdingId)
        {
            // Quantity and cost basis are summed per lot.
            List<HoldingLot> lots = LoadHoldingLotsFromFlatFile("holding_lots.csv").Where(l => l.HoldingId == holdingId).ToList();
            // A holding with no lots left keeps its existing row values rather than being zeroed.
            if (lots.Count == 0) return;
            // Example: lots of 10 and 5.5 shares costing 100 and 60.25 give a quantity of 15.5 and
            // a cost of 160.25.
            decimal totalQty = lots.Sum(l => l.Quantity);
            decimal totalCost = lots.Sum(l => l.CostBasisTotal);
            // Only the Quantity and CostBasisTotal columns of the matching holdings row are
            // changed.
            UpdateCsvRows("holdings.csv",
                row => row.GetValueOrDefault("HoldingId", "") == holdingId.ToString(CultureInfo.InvariantCulture),
                row =>
                {
                    row["Quantity"] = totalQty.ToString("0.######", CultureInfo.InvariantCulture);
                    row["CostBasisTotal"] = totalCost.ToString("0.00", CultureInfo.InvariantCulture);
                });
        }

        /// <summary>Attach all lots to holdings, migrating any legacy single-lot holdings.</summary>
        private void AttachLotsAndMigrate(List<Holding> holdings)
        {
            if (holdings.Count == 0) return;

            // Read paths should not mutate data on disk. Load available lots
            // into the model; legacy single-lot migration stays on write paths.
            if (TryAttachLotsWithoutMigration(holdings))
            {
                return;
            }

            // Reached only when some holding has a non-zero quantity or cost but no lots. The lots
            // are re-read inside the lock so the ids below start from the current file.
            WithDataWriteLock(() =>
            {
                if (holdings.Count == 0) return;
                EnsureCsv("holding_lots.csv", HoldingLotsHeader);
                List<HoldingLot> allLots = LoadHoldingLotsFromFlatFile("holding_lots.csv");
                // Each holding's lots are ordered by purchase date, so h.Lots is oldest first.
                var byHolding = allLots.GroupBy(l => l.HoldingId)
                                       .ToDictionary(g => g.Key, g => g.OrderBy(l => l.PurchaseDate).ToList());

                // nextId is computed once and incremented for each migrated lot, so several
                // migrations in one pass get distinct ids: a maximum of 4 gives 5, then 6.
                int nextId = allLots.Count > 0 ? allLots.Max(l => l.LotId) + 1 : 1;
                foreach (var h in holdings)
                {
                    if (byHolding.TryGetValue(h.HoldingId, out var existing) && existing.Count > 0)
                    {
                        // The totals from the lots replace the values from holdings.csv in memory
                        // only; holdings.csv is not rewritten here.
                        h.Lots = existing;
                        // Recompute aggregates from lots (source of truth)
                        h.Quantity = existing.Sum(l => l.Quantity);
                        h.CostBasisTotal = existing.Sum(l => l.CostBasisTotal);
                    }
                    else
                    {
                        // Legacy holding with no lots - migrate automatically
                        if (h.Quantity == 0 && h.CostBasisTotal == 0) continue;
                        // A holding with zero quantity and zero cost is skipped above and gets no
                        // lot. Otherwise one lot is written carrying MigratedHoldingLotMarker,
                        // which IsStandInLotDate treats as a placeholder date. Unlike
                        // SaveHoldingLot, these notes get no lot identity.
                        var migrated = new HoldingLot
                        {
                            LotId = nextId++,
                            HoldingId = h.HoldingId,
                            Quantity = h.Quantity,
                            CostBasisTotal = h.CostBasisTotal,
                            PurchaseDate = h.AsOfDate == default ? DateTime.Today : h.AsOfDate,
                            Notes = MigratedHoldingLotMarker
                        };
                        AppendCsvRow("holding_lots.csv", new Dictionary<string, string>
                        {
                            ["LotId"]          = migrated.LotId.ToString(CultureInfo.InvariantCulture),
                            ["HoldingId"]      = migrated.HoldingId.ToString(CultureInfo.InvariantCulture),
                            ["Quantity"]       = migrated.Quantity.ToString("0.######", CultureInfo.InvariantCulture),
                            ["CostBasisTotal"] = migrated.CostBasisTotal.ToString("0.00", CultureInfo.InvariantCulture),
                            ["PurchaseDate"]   = migrated.PurchaseDate.ToString("yyyy-MM-dd"),
                            ["Notes"]          = migrated.Notes
                        });
                        h.Lots = new List<HoldingLot> { migrated };
                    }
                }
            });
        }

        /// <summary>
        /// Returns true when lots could be attached without any write. Returns false when some
        /// holding needs a migrated lot, and in that case changes nothing.
        /// </summary>
        private bool TryAttachLotsWithoutMigration(List<Holding> holdings)
        {
            if (!DataFileExists("holding_lots.csv"))
            {
                // With no lots file there is nothing to attach, so this succeeds only if every
                // holding is zero.
                return holdings.All(h => h.Quantity == 0 && h.CostBasisTotal == 0);
            }

            var byHolding = LoadHoldingLotsFromFlatFile("holding_lots.csv")
                .GroupBy(l => l.HoldingId)
                .ToDictionary(g => g.Key, g => g.OrderBy(l => l.PurchaseDate).ToList());

            // The check runs before any holding is changed, so a false result leaves the list
            // untouched for the migration path.
            if (holdings.Any(h =>
                    (!byHolding.TryGetValue(h.HoldingId, out var existing) || existing.Count == 0)
                    && (h.Quantity != 0 || h.CostBasisTotal != 0)))
            {
                return false;
            }

            foreach (var h in holdings)
            {
                // Holdings without lots reaching here are all zero; they keep their loaded values
                // and Lots.
                if (!byHolding.TryGetValue(h.HoldingId, out var existing) || existing.Count == 0)
                {
                    continue;
                }

                h.Lots = existing;
                h.Quantity = existing.Sum(l => l.Quantity);
                h.CostBasisTotal = existing.Sum(l => l.CostBasisTotal);
            }

            return true;
        }

        // prices.csv CRUD

        public List<SecurityPrice> LoadPrices(string fileName = "prices.csv")
        {
            // The default prices file is served from the personal SQLite snapshot when one loads.
            // Any other file name, or a failed snapshot load, reads the CSV.
            if (IsDefaultPersonalSqliteReadFile(fileName, "prices.csv") &&
                TryLoadPersonalSqliteReadSnapshot(out PersonalSqliteSnapshot snapshot, out _))
            {
                return snapshot.Prices
                    .Select(CopyPersonalSecurityPrice)
                    .ToList();
            }

            return LoadPricesFromFlatFile(fileName);
        }

        private List<SecurityPrice> LoadPricesFromFlatFile(string fileName = "prices.csv")
        {
            var list = new List<SecurityPrice>();
            if (!DataFileExists(fileName)) return list;
            var parsed = OwnedCsvReader.Parse(ReadDataText(fileName), true);
            foreach (OwnedCsvRow row in parsed.Rows)
            {
                // Symbols are trimmed and upper-cased; rows with no symbol are dropped.
                string symbol = (row.GetField("Symbol") ?? "").Trim().ToUpperInvariant();
                if (string.IsNullOrEmpty(symbol)) continue;
                // A date that fails to parse leaves LastUpdated at its default value; the parse
                // result is not checked.
                DateTime.TryParse(row.GetField("LastUpdated"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var updated);
                list.Add(new SecurityPrice
                {
                    Symbol = symbol,
                    Price = ParseMoney(row.GetField("Price")),
                    LastUpdated = updated,
                    Source = row.GetField("Source") ?? "manual"
                });
            }
            return list;
        }

        public void SavePrice(SecurityPrice p, string fileName = "prices.csv")
        {
            WithDataWriteLock(() =>
            {
                EnsureCsv(fileName, PricesHeader);
                string symbol = (p.Symbol ?? "").Trim().ToUpperInvariant();
                // A blank symbol writes nothing, though EnsureCsv above may already have created
                // the file.
                if (string.IsNullOrEmpty(symbol)) return;
                var existing = LoadPricesFromFlatFile(fileName);
                // This is an upsert keyed on the symbol compared without case, so "aapl" updates
                // an existing "AAPL" row.
                bool found = existing.Any(e => string.Equals(e.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
                if (!found)
                {
                    // Price is written with four decimals (12.5 gives "12.5000"). A missing
                    // timestamp becomes the current UTC time, written in the round-trip "o" format
                    // that the loader parses with the invariant culture.
                    AppendCsvRow(fileName, new Dictionary<string, string>
                    {
                        ["Symbol"] = symbol,
                        ["Price"] = p.Price.ToString("0.0000", CultureInfo.InvariantCulture),
                        ["LastUpdated"] = (p.LastUpdated == default ? DateTime.UtcNow : p.LastUpdated).ToString("o", CultureInfo.InvariantCulture),
                        ["Source"] = string.IsNullOrWhiteSpace(p.Source) ? "manual" : p.Source
                    });
                }
                else
                {
                    // The stored symbol is trimmed before comparing, the same normalization the
                    // loader applies.
                    UpdateCsvRows(fileName,
                        row => string.Equals(row.GetValueOrDefault("Symbol", "").Trim(), symbol, StringComparison.OrdinalIgnoreCase),
                        row =>
                        {
                            row["Price"] = p.Price.ToString("0.0000", CultureInfo.InvariantCulture);
                            row["LastUpdated"] = (p.LastUpdated == default ? DateTime.UtcNow : p.LastUpdated).ToString("o", CultureInfo.InvariantCulture);
                            row["Source"] = string.IsNullOrWhiteSpace(p.Source) ? "manual" : p.Source;
                        });
                }
            });
        }

        /// <summary>
        /// True if this lot's PurchaseDate is a placeholder, not a real trade purchase date. Two
        /// placeholder kinds exist: (a) imported-snapshot stand-ins for imported positions with
        /// no recorded source trades, and (b) migration lots seeded for legacy holdings that
        /// pre-date the multi-lot model.
        /// </summary>
        public static bool IsStandInLotDate(string lotNotes)
        {
            // Basis markers and the lot identity are stripped first, so lots saved through
            // SaveHoldingLot still match. The remaining text must equal a marker exactly, ignoring
            // case, and any extra note text makes the date count as real.
            string n = WithoutLotIdentity(WithoutBasisMarkers(lotNotes));
            return string.Equals(n, ImportedSnapshotLotMarker, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, MigratedHoldingLotMarker, StringComparison.OrdinalIgnoreCase);
        }

        // Tax-advantaged detection: a "Retirement" account type prefix is the strongest
        // signal; otherwise word-boundary matching on retirement schemes plus explicit
        // multi-word retirement-account phrases across the account's descriptive fields.
        public static bool IsTaxAdvantagedForHarvest(Account? a)
        {
            if (a == null) return false;
            // A null AccountType is treated as empty, so only the keyword scan below can flag such
            // an account.
            if ((a.AccountType ?? "").StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)) return true;
            string haystack = $"{a.AccountType} {a.AccountSubtype} {a.AccountName} {a.Institution}";
            // Every character that is not a letter or digit becomes a space and letters are
            // lower-cased. "Roth IRA (401(k))" becomes "roth ira  401 k  ".
            string normalized = new string(haystack.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ').ToArray());
            // Runs of spaces are collapsed and the string is padded, so every word has exactly one
            // space on each side: " roth ira 401 k ".
            string probe = " " + string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";
            // Markers padded with spaces match whole words only, so " sep " does not match
            // "separate". Unpadded markers such as "pension" or "annuity" also match inside longer
            // words.
            string[] markers = new[]
            {
                " ira ", " roth ",
                " 401 k ", "401k",
                " 403 b ", "403b",
                " 457 ",
                " tsp ", " sep ", " simple ",
                "pension", " hsa ", "health savings",
                "thrift savings", "keogh", "profit sharing", "defined benefit", "cash balance",
                " 529 ", "coverdell", " esa ", "annuity",
                " able "
            };
            return markers.Any(m => probe.Contains(m));
        }

        // Holdings summary
        public HoldingsSummary GetHoldingsSummary(string? partnerShortName = null)
        {
            partnerShortName = EffectivePartner(partnerShortName);
            List<Holding> holdings = LoadHoldings();
            List<SecurityPrice> prices = LoadPrices();
            // Account ids must be unique, because ToDictionary throws on a duplicate key; the same
            // holds for symbols ignoring case in the price map below.
            Dictionary<int, Account> accounts = LoadAccounts().ToDictionary(a => a.AccountId);
            // A null visibleIds means every account with a known id is shown.
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            Dictionary<string, SecurityPrice> priceMap = prices.ToDictionary(p => p.Symbol, p => p, StringComparer.OrdinalIgnoreCase);
            foreach (Holding h in holdings)
            {
                // Holdings without a price entry are left as loaded by this loop; lots get the
                // same price as their holding.
                if (priceMap.TryGetValue(h.Symbol, out SecurityPrice? pr))
                {
                    h.CurrentPrice = pr.Price;
                    h.PriceAsOf = pr.LastUpdated;
                    h.PriceSource = pr.Source;
                    foreach (HoldingLot lot in h.Lots)
                    {
                        lot.CurrentPrice = pr.Price;
                    }
                }
            }
            // Holdings whose account id is not in the accounts list are dropped. Groups are
            // ordered by total market value descending, and holdings by market value descending,
            // then by ordinal symbol.
            List<HoldingsAccountGroup> groups = holdings
                .Where(h => accounts.ContainsKey(h.AccountId) &&
                           (visibleIds == null || visibleIds.Contains(h.AccountId)))
                .GroupBy(h => h.AccountId)
                .Select(g => new HoldingsAccountGroup
                {
                    Account = accounts[g.Key],
                    Holdings = g.OrderByDescending(h => h.MarketValue).ThenBy(h => h.Symbol, StringComparer.Ordinal).ToList()
                })
                .OrderByDescending(g => g.TotalMarketValue)
                .ToList();
            return new HoldingsSummary { Groups = groups, Prices = prices };
        }

        public Dictionary<int, AccountHoldingsSnapshot> GetHoldingsValueByAccount()
        {
            List<Holding> holdings = LoadHoldings();
            // No holdings gives an empty map without loading prices.
            if (holdings.Count == 0) return new Dictionary<int, AccountHoldingsSnapshot>();
            List<SecurityPrice> prices = LoadPrices();
            Dictionary<string, SecurityPrice> priceMap = prices.ToDictionary(p => p.Symbol, p => p, StringComparer.OrdinalIgnoreCase);
            return holdings
                .GroupBy(h => h.AccountId)
                .ToDictionary(g => g.Key, g =>
                {
                    decimal mv = 0m;
                    bool allPriced = true;
                    DateTime mostRecent = default;
                    DateTime oldest = default;
                    bool anyDated = false;
                    foreach (Holding h in g)
                    {
                        // A missing price or a price of zero or less clears AllPriced and adds
                        // nothing to the value, but the holding still counts in HoldingCount.
                        if (!priceMap.TryGetValue(h.Symbol, out SecurityPrice? price) || price.Price <= 0m) { allPriced = false; continue; }
                        // Example: 10 shares at 12.345 plus one unpriced holding gives MarketValue
                        // 123.45, AllPriced false and HoldingCount 2.
                        mv += h.Quantity * price.Price;
                        // anyDated makes the first priced holding seed both ends of the range, so
                        // the default DateTime never wins the minimum comparison.
                        if (!anyDated || price.LastUpdated > mostRecent) mostRecent = price.LastUpdated;
                        if (!anyDated || price.LastUpdated < oldest) oldest = price.LastUpdated;
                        anyDated = true;
                    }
                    return new AccountHoldingsSnapshot
                    {
                        AccountId = g.Key,
                        MarketValue = Math.Round(mv, 2),
                        AllPriced = allPriced,
                        HoldingCount = g.Count(),
                        // VERIFIABILITY: surface the price-quote date range so the market value
                        // can be labelled as an estimate. Null when no holding on the account
                        // has a usable price.
                        MostRecentPriceUpdate = anyDated ? (DateTime?)mostRecent : null,
                        OldestPriceUpdate = anyDated ? (DateTime?)oldest : null
                    };
                });
        }

        public void EnsureCsv(string fileName, string headerLine)
        {
            WithDataWriteLock(() =>
            {
                // An existing file is left unchanged even if its header differs from headerLine.
                if (DataFileExists(fileName)) return;
                WriteDataText(fileName, headerLine + Environment.NewLine);
            });
        }

        /// <summary>
        /// Older builds wrote holdings.csv without an AssetClass column. This migration backfills
        /// the AssetClass header and any row missing the column (as a trailing empty cell), once,
        /// so the CSV self-heals across upgrades.
        /// </summary>
        private void EnsureHoldingsSchemaUpToDate(string fileName)
        {
            // While encryption is locked the file is not touched at all.
            if (EncryptionLocked)
            {
                return;
            }

            // A check outside the lock avoids taking it when no upgrade is needed. It is repeated
            // inside the lock because another writer may have upgraded the file in between, and a
            // second pass would append the column twice.
            if (!HoldingsSchemaNeedsUpgrade(fileName, out _, out _))
            {
                return;
            }

            WithDataWriteLock(() =>
            {
                if (!HoldingsSchemaNeedsUpgrade(fileName, out List<string> all, out int headerIdx))
                {
                    return;
                }

                // Example: a header "HoldingId,Symbol" becomes "HoldingId,Symbol,AssetClass", and
                // each data row gains a trailing empty cell.
                all[headerIdx] = all[headerIdx] + ",AssetClass";
                for (int i = headerIdx + 1; i < all.Count; i++)
                {
                    // Comment and blank lines stay as they are. Lines above the header are never
                    // touched, because the loop starts after headerIdx.
                    if (all[i].StartsWith("#", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(all[i]))
                    {
                        continue;
                    }

                    all[i] = all[i] + ",";
                }

                WriteDataLines(fileName, all);
            });
        }
    }
}
