/*
 * Reads and writes holdings and their tax lots as CSV data files, and reconciles an imported
 * positions snapshot against an account's existing holdings. A snapshot is imported through
 * ImportHoldingsSnapshot, which writes under the data write lock, or assessed through
 * AssessHoldingsSnapshot, which writes nothing; both run the same ReconcileHoldingsSnapshot. That
 * method deduplicates the incoming rows and picks one existing holding per symbol. For each row it
 * then either refreshes a position while keeping its dated lots, leaves multi-lot history in
 * place, or replaces the holding with a single imported-snapshot lot. Basis and allocation
 * uncertainty is recorded as markers in lot notes, and the affected symbols are returned in a
 * HoldingsImportResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services
{
    /// <summary>
    /// Owns durable file access and the small synchronous query/import
    /// helpers on top of it.
    /// </summary>
    public partial class DataService
    {
        /// <summary>
        /// Column order used when EnsureCsv creates an empty holdings file; SaveHolding's insert
        /// and update rows fill these same nine columns.
        /// </summary>
        private const string HoldingsHeader =
            "HoldingId,AccountId,Symbol,Name,Quantity,CostBasisTotal,AsOfDate,Notes,AssetClass";

        /// <summary>
        /// Lot notes carrying this marker, once basis markers and lot identity are stripped,
        /// identify the undated lot that holds a snapshot's shares.
        /// </summary>
        public const string ImportedSnapshotLotMarker = "imported-position-snapshot";

        /// <summary>
        /// The schema check runs before the raw read, and lots are attached afterwards, so callers
        /// get parsed holdings with their lots.
        /// </summary>
        private List<Holding> LoadHoldingsFromFlatFile(string fileName = "holdings.csv")
        {
            EnsureHoldingsSchemaUpToDate(fileName);

            var holdings = LoadHoldingsRaw(fileName);

            AttachLotsAndMigrate(holdings);

            return holdings;
        }

        private List<Holding> LoadHoldingsRaw(string fileName)
        {
            var results = new List<Holding>();

            // A missing file is treated as having no holdings, not as an error.
            if (!DataFileExists(fileName))
            {
                return results;
            }

            var parsed = OwnedCsvReader.Parse(ReadDataText(fileName));

            foreach (var r in parsed.Rows)
            {
                var id = r.GetField("HoldingId") ?? "";
                // Rows whose HoldingId is blank or not an integer are dropped silently, since
                // every later lookup and update keys on that id.
                if (string.IsNullOrWhiteSpace(id) || !int.TryParse(id, out var hid))
                {
                    continue;
                }

                // An unparsable AccountId stays 0 and an unparsable AsOfDate stays
                // default(DateTime); neither one rejects the row.
                int.TryParse(r.GetField("AccountId"), out var aid);
                DateTime.TryParse(
                    r.GetField("AsOfDate"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var asof);

                // Symbols are upper-cased on read, so lookups elsewhere see one casing whatever
                // the file holds.
                results.Add(new Holding
                {
                    HoldingId = hid,
                    AccountId = aid,
                    Symbol = (r.GetField("Symbol") ?? "").ToUpperInvariant(),
                    Name = r.GetField("Name") ?? "",
                    Quantity = ParseMoney(r.GetField("Quantity")),
                    CostBasisTotal = ParseMoney(r.GetField("CostBasisTotal")),
                    AsOfDate = asof,
                    Notes = r.GetField("Notes") ?? "",
                    AssetClass = r.GetField("AssetClass") ?? "",
                });
            }

            return results;
        }

        /// <summary>
        /// Inserts or updates a single holding row under the write lock. On insert it also writes
        /// the assigned id back into h.HoldingId, and callers such as the reconcile path rely on
        /// that id afterwards.
        /// </summary>
        public void SaveHolding(Holding h, string fileName = "holdings.csv")
        {
            WithDataWriteLock(() =>
            {
                EnsureCsv(fileName, HoldingsHeader);

                var holdings = LoadHoldings(fileName);

                // An id that is positive but not found is not kept: the holding is appended under
                // a fresh id, just like an id of 0.
                if (h.HoldingId <= 0 || !holdings.Any(x => x.HoldingId == h.HoldingId))
                {
                    // New ids are one past the current maximum, so ids 3 and 7 give 8, and an
                    // empty file gives 1.
                    h.HoldingId = holdings.Count > 0 ? holdings.Max(x => x.HoldingId) + 1 : 1;

                    // Invariant formatting keeps the file readable across cultures: quantity up to
                    // six decimals, basis to two, date as yyyy-MM-dd.
                    var row = new Dictionary<string, string>
                    {
                        ["HoldingId"] = h.HoldingId.ToString(CultureInfo.InvariantCulture),
                        ["AccountId"] = h.AccountId.ToString(CultureInfo.InvariantCulture),
                        ["Symbol"] = (h.Symbol ?? "").ToUpperInvariant(),
                        ["Name"] = h.Name ?? "",
                        ["Quantity"] = h.Quantity.ToString("0.######", CultureInfo.InvariantCulture),
                        ["CostBasisTotal"] = h.CostBasisTotal.ToString("0.00", CultureInfo.InvariantCulture),
                        ["AsOfDate"] = h.AsOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        ["Notes"] = h.Notes ?? "",
                        ["AssetClass"] = h.AssetClass ?? "",
                    };

                    AppendCsvRow(fileName, row);
                    // Inserts return here, so the lot alignment below runs only when an existing
                    // holding is updated.
                    return;
                }

                // Matching compares the stored HoldingId text with the invariant string of
                // h.HoldingId.
                UpdateCsvRows(
                    fileName,
                    row => row.GetValueOrDefault("HoldingId", "") == h.HoldingId.ToString(CultureInfo.InvariantCulture),
                    row =>
                    {
                        row["AccountId"] = h.AccountId.ToString(CultureInfo.InvariantCulture);
                        row["Symbol"] = (h.Symbol ?? "").ToUpperInvariant();
                        row["Name"] = h.Name ?? "";
                        row["Quantity"] = h.Quantity.ToString("0.######", CultureInfo.InvariantCulture);
                        row["CostBasisTotal"] = h.CostBasisTotal.ToString("0.00", CultureInfo.InvariantCulture);
                        row["AsOfDate"] = h.AsOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        row["Notes"] = h.Notes ?? "";
                        row["AssetClass"] = h.AssetClass ?? "";
                    });

                // A single untracked stand-in lot mirrors its holding's totals;
                // keep them aligned when the whole position is edited.
                var lots = LoadHoldingLotsFromFlatFile("holding_lots.csv")
                    .Where(l => l.HoldingId == h.HoldingId)
                    .ToList();

                // With two or more lots the holding totals are left out of sync with the lots on
                // purpose; only a lone lot is assumed to mirror them.
                if (lots.Count == 1)
                {
                    var lot = lots[0];
                    if (lot.Quantity != h.Quantity || lot.CostBasisTotal != h.CostBasisTotal)
                    {
                        lot.Quantity = h.Quantity;
                        lot.CostBasisTotal = h.CostBasisTotal;
                        if (h.AsOfDate != default && IsStandInLotDate(lot.Notes))
                        {
                            lot.PurchaseDate = h.AsOfDate;
                        }
                        SaveHoldingLot(lot);
                    }
                }
            });
        }

        /// <summary>
        /// Drops rows with non-positive quantity or a blank symbol, then keeps one row per trimmed
        /// symbol, compared case-insensitively. For example, rows "aapl" 10 and "AAPL " 12 leave
        /// only the 12-share row. Groups keep the order in which each symbol first appears.
        /// </summary>
        public static List<HoldingImportRow> ConsolidateHoldingsSnapshotRows(
            IEnumerable<HoldingImportRow> incoming)
        {
            return incoming
                .Where(r => r.Quantity > 0m && !string.IsNullOrWhiteSpace(r.Symbol))
                .GroupBy(r => r.Symbol.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last()) // duplicate row: later report row is newest
                .ToList();
        }

        public HoldingsImportResult ImportHoldingsSnapshot(
            int accountId,
            IEnumerable<HoldingImportRow> incoming)
        {
            // The lock covers the whole reconciliation, so the reads and the writes it makes form
            // one locked sequence.
            return WithDataWriteLock(() => ReconcileHoldingsSnapshot(accountId, incoming, persist: true));
        }

        /// <summary>
        /// Computes what an import of this snapshot would change without
        /// writing anything. It uses the same reconciliation code as the
        /// import itself.
        /// </summary>
        public HoldingsImportResult AssessHoldingsSnapshot(
            int accountId,
            IEnumerable<HoldingImportRow> incoming)
        {
            // No write lock is taken because nothing is persisted. The reconciliation can still
            // change the in-memory holding and lot objects it loads.
            return ReconcileHoldingsSnapshot(accountId, incoming, persist: false);
        }

        private HoldingsImportResult ReconcileHoldingsSnapshot(
            int accountId,
            IEnumerable<HoldingImportRow> incoming,
            bool persist)
        {
            var rows = ConsolidateHoldingsSnapshotRows(incoming);
            // An empty or fully filtered snapshot reports zero everywhere and touches nothing.
            if (rows.Count == 0)
            {
                return new HoldingsImportResult(0, 0, 0, 0, Array.Empty<string>());
            }

            // Group by symbol, but remember the canonical holding id for
            // each symbol so repeated refreshes update the same holding row.
            var existing = LoadHoldings()
                .Where(h => h.AccountId == accountId)
                .GroupBy(h => h.Symbol, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(h => h.HoldingId).First(),
                    StringComparer.OrdinalIgnoreCase);

            // Counters feed HoldingsImportResult. Each symbol list names the symbols for one kind
            // of basis or lot outcome, which callers can show.
            int added = 0;
            int updated = 0;
            int skipped = 0;
            int priced = 0;
            int basisReplaced = 0;
            var skippedSymbols = new List<string>();
            var basisReplacedSymbols = new List<string>();
            var undatedSharesAdded = new List<string>();
            var datedLotsReduced = new List<string>();
            var basisRetainedOnReduction = new List<string>();
            var statementBasisNotApplied = new List<string>();
            var unconfirmedBasis = new List<string>();

            foreach (var row in rows)
            {
                var symbol = row.Symbol.Trim().ToUpperInvariant();
                existing.TryGetValue(symbol, out var present);

                // First choice is a refresh that keeps dated lots; a null result from it falls
                // through to the two branches below.
                if (present != null &&
                    RefreshKeepingDatedLots(
                        present,
                        row,
                        symbol,
                        undatedSharesAdded,
                        datedLotsReduced,
                        basisRetainedOnReduction,
                        statementBasisNotApplied,
                        unconfirmedBasis,
                        persist) is { } keptDatedLots)
                {
                    updated++;
                    if (keptDatedLots.BasisReplaced)
                    {
                        basisReplaced++;
                        basisReplacedSymbols.Add(symbol);
                    }
                }
                else if (present != null && present.Lots.Count > 1)
                {
                    // A change in quantity, or a statement basis differing from the recorded
                    // total, marks every lot as having both an unconfirmed basis and an
                    // unconfirmed allocation. Lot quantities themselves are not changed.
                    if (row.Quantity != present.Quantity ||
                        (HasStatementBasis(row) &&
                         row.CostBasisTotal != present.CostBasisTotal))
                    {
                        foreach (var lot in present.Lots)
                        {
                            lot.Notes = WithBasisState(lot.Notes, true, true);
                            if (persist)
                            {
                                SaveHoldingLot(lot);
                            }
                        }
                    }
                    if (present.Lots.Any(l => l.NeedsBasisConfirmation))
                    {
                        unconfirmedBasis.Add(symbol);
                    }
                    // Multi-lot purchase history is preserved; never flatten it.
                    present.Name = string.IsNullOrWhiteSpace(row.Name) ? present.Name : row.Name.Trim();
                    // A row without a date stamps today, matching the rule in the other branches.
                    present.AsOfDate = row.AsOfDate == default ? DateTime.Today : row.AsOfDate;
                    present.AssetClass = string.IsNullOrWhiteSpace(row.AssetClass) ? present.AssetClass : row.AssetClass.Trim();
                    present.Notes = string.IsNullOrWhiteSpace(row.Notes) ? present.Notes : row.Notes.Trim();
                    if (persist)
                    {
                        SaveHolding(present);
                    }
                    // These rows count as skipped even though their name, date, class, notes and
                    // lot markers may have been updated.
                    skipped++;
                    skippedSymbols.Add(symbol);
                }
                else
                {
                    // Replacement path: the holding becomes one imported-snapshot lot. It is
                    // reached for new symbols, for holdings with no dated lots, and for single-lot
                    // refreshes that were refused.
                    var statementBasis = HasStatementBasis(row);
                    // Without a statement basis an existing holding keeps its recorded total. For
                    // example, 10 shares at 1000 reported as 12 shares with no basis keeps 1000,
                    // and the basis is flagged unconfirmed below.
                    var basisTotal = present != null && !statementBasis
                        ? present.CostBasisTotal
                        : row.CostBasisTotal;
                    // Basis is unconfirmed only when no statement basis exists and the symbol is
                    // new, was already unconfirmed, or changed quantity.
                    var basisUnconfirmed = !statementBasis && (
                        present == null ||
                        present.IsBasisUnconfirmed ||
                        present.Quantity != row.Quantity);
                    var lotNotes = WithBasisState(
                        ImportedSnapshotLotMarker,
                        basisUnconfirmed,
                        false);
                    if (basisUnconfirmed)
                    {
                        unconfirmedBasis.Add(symbol);
                    }

                    var holdingToSave = new Holding
                    {
                        HoldingId = present?.HoldingId ?? 0,
                        AccountId = accountId,
                        Symbol = symbol,
                        Name = string.IsNullOrWhiteSpace(row.Name) ? symbol : row.Name.Trim(),
                        Quantity = row.Quantity,
                        CostBasisTotal = basisTotal,
                        AsOfDate = row.AsOfDate == default ? DateTime.Today : row.AsOfDate,
                        Notes = row.Notes?.Trim() ?? "",
                        AssetClass = string.IsNullOrWhiteSpace(row.AssetClass) ? "Other" : row.AssetClass.Trim(),
                    };

                    if (persist)
                    {
                        // SaveHolding assigns the id for a new holding first, so
                        // ReplaceImportedSnapshotLot receives the real id and not 0.
                        SaveHolding(holdingToSave);
                        ReplaceImportedSnapshotLot(
                            holdingToSave.HoldingId,
                            holdingToSave.Quantity,
                            holdingToSave.CostBasisTotal,
                            holdingToSave.AsOfDate,
                            lotNotes);
                    }

                    if (present == null)
                    {
                        added++;
                        existing[symbol] = holdingToSave;
                    }
                    else
                    {
                        updated++;
                        // A replacement counts as a basis change only when the old basis was
                        // positive and differs, so filling in a zero basis is not reported.
                        if (present.CostBasisTotal > 0m && basisTotal != present.CostBasisTotal)
                        {
                            basisReplaced++;
                            basisReplacedSymbols.Add(symbol);
                        }
                    }
                }

                // Prices are counted in assess mode too, but only persisted on import; the
                // timestamp is UTC.
                if (row.Price is > 0m)
                {
                    if (persist)
                    {
                        var securityPrice = new SecurityPrice { Symbol = symbol, Price = row.Price.Value, LastUpdated = DateTime.UtcNow, Source = "holdings-import" };
                        SavePrice(securityPrice);
                    }
                    priced++;
                }
            }

            return new HoldingsImportResult(
                added,
                updated,
                skipped,
                priced,
                skippedSymbols.ToArray())
            {
                BasisReplaced = basisReplaced,
                BasisReplacedSymbols = basisReplacedSymbols.ToArray(),
                UndatedSharesAddedSymbols = undatedSharesAdded.ToArray(),
                DatedLotsReducedSymbols = datedLotsReduced.ToArray(),
                BasisRetainedOnReductionSymbols = basisRetainedOnReduction.ToArray(),
                StatementBasisNotAppliedSymbols = statementBasisNotApplied.ToArray(),
                UnconfirmedBasisSymbols = unconfirmedBasis
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
            };
        }

        /// <summary>
        /// True for a non-negative basis that is either flagged as provided or positive. An
        /// explicit 0 with the flag counts; 0 without the flag and any negative value do not.
        /// </summary>
        private static bool HasStatementBasis(HoldingImportRow row)
        {
            return row.CostBasisTotal >= 0m &&
                (row.CostBasisProvided || row.CostBasisTotal > 0m);
        }

        // Returns null when the refresh must fall through to replacement:
        // multi-lot purchase history whose reported quantity has fallen
        // below the remaining dated and imported shares is not a continuous
        // position, and its history is never reduced automatically.
        private DatedLotRefresh? RefreshKeepingDatedLots(
            Holding existing,
            HoldingImportRow row,
            string symbol,
            List<string> undatedSharesAdded,
            List<string> datedLotsReduced,
            List<string> basisRetainedOnReduction,
            List<string> statementBasisNotApplied,
            List<string> unconfirmedBasis,
            bool persist)
        {
            // Work on copies so a mid-refresh refusal leaves in-memory
            // holding objects exactly as LoadHoldings returned them.
            var draft = existing.Lots
                .Select(l => new HoldingLot
                {
                    LotId = l.LotId,
                    HoldingId = l.HoldingId,
                    Quantity = l.Quantity,
                    CostBasisTotal = l.CostBasisTotal,
                    PurchaseDate = l.PurchaseDate,
                    Notes = l.Notes
                })
                .ToList();

            var datedDraft = draft.Where(l => !IsStandInLotDate(l.Notes)).ToList();
            if (datedDraft.Count == 0)
            {
                return null;
            }

            // Only two shapes are refreshed: a single lot, which must be dated here, or several
            // lots where exactly one is the imported-snapshot lot and all the others are dated.
            // For example, two dated lots and no import lot return null.
            var importDraft = draft.Where(l => IsImportedSnapshotLot(l.Notes)).ToList();
            var singleStandIn = draft.Count == 1;
            var singleReconcilableImport = draft.Count > 1 && importDraft.Count == 1 && datedDraft.Count == draft.Count - 1;
            if (!singleStandIn && !singleReconcilableImport)
            {
                return null;
            }

            var newQuantity = row.Quantity;
            var providedBasisTotal = row.CostBasisTotal;
            var basisProvided = HasStatementBasis(row);

            var datedSharesDraft = datedDraft.Sum(l => l.Quantity);
            var datedBasisDraft = datedDraft.Sum(l => l.CostBasisTotal);
            // Rows without a date use today, for both the holding and any new or moved import lot.
            var refreshedAsOf = row.AsOfDate == default ? DateTime.Today : row.AsOfDate;
            // The basis total across all lots before any change, which later decides whether the
            // basis was replaced and whether an increase is confirmed.
            var previousBasisTotal = draft.Sum(l => l.CostBasisTotal);

            string Shares(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

            if (singleStandIn)
            {
                // Single lot: it mirrors the holding, so the fresh
                // report basis is adopted directly.
                var lot = datedDraft[0];
                // Same quantity: a statement basis replaces the lot's basis and clears both
                // markers; without one the lot is left as it is.
                if (newQuantity == lot.Quantity)
                {
                    if (basisProvided)
                    {
                        lot.CostBasisTotal = providedBasisTotal;
                        lot.Notes = WithBasisState(lot.Notes, false, false);
                    }
                }
                else if (newQuantity < lot.Quantity)
                {
                    // A statement total wins; otherwise the lot keeps its
                    // recorded total basis and the basis is named
                    // unconfirmed instead of being silently invented.
                    var scaledBasis = basisProvided ? providedBasisTotal : lot.CostBasisTotal;
                    if (!basisProvided)
                    {
                        basisRetainedOnReduction.Add(symbol);
                    }

                    // For example, a lot of 10 shares at 1000 reported as 6 shares with no basis
                    // becomes 6 shares at 1000, flagged unconfirmed.
                    lot.Quantity = newQuantity;
                    lot.CostBasisTotal = scaledBasis;
                    lot.Notes = WithBasisState(lot.Notes, !basisProvided, false);
                    datedLotsReduced.Add(symbol);
                }
                else
                {
                    // Extra shares become a new imported lot dated as of the refresh. For example,
                    // 10 dated shares at 1000 reported as 15 shares with basis 1600 adds 5 shares
                    // at 600; with no statement basis the new lot's basis is 0.
                    var stand = new HoldingLot
                    {
                        HoldingId = existing.HoldingId,
                        Quantity = newQuantity - lot.Quantity,
                        CostBasisTotal = BasisBeyondDatedLots(
                            providedBasisTotal,
                            basisProvided,
                            datedBasisDraft,
                            0m,
                            symbol,
                            statementBasisNotApplied),
                        PurchaseDate = refreshedAsOf,
                        Notes = ImportedSnapshotLotMarker,
                    };
                    draft.Add(stand);
                    MarkSnapshotIncreaseUncertainty(draft, datedDraft, stand, basisProvided, providedBasisTotal, datedBasisDraft, previousBasisTotal, sharesIncreased: true);
                    undatedSharesAdded.Add(symbol + " (+" + Shares(newQuantity - lot.Quantity) + ")");
                }
            }
            else
            {
                var stand = importDraft[0];
                // For example, 10 dated shares plus 2 imported shares reported as 11 returns null,
                // and the caller then takes the multi-lot branch.
                if (newQuantity < datedSharesDraft + stand.Quantity)
                {
                    // A shrink that would need selling recorded lots is
                    // never resolved by guessing: skip instead.
                    return null;
                }

                // For example, dated 10 shares at 1000, import lot 2 shares at 250, and a row of
                // 15 shares with basis 1700 give 3 added shares and an import basis of 700, so the
                // import lot becomes 5 shares at 700.
                var addedShares = newQuantity - datedSharesDraft - stand.Quantity;
                var sharesIncreased = addedShares > 0m;
                var standBasis = BasisBeyondDatedLots(
                    providedBasisTotal,
                    basisProvided,
                    datedBasisDraft,
                    stand.CostBasisTotal,
                    symbol,
                    statementBasisNotApplied);

                // A provided basis figure wins; otherwise preserved history
                // keeps the remainder with an unconfirmed basis rather
                // than silently inventing one.
                if (sharesIncreased || standBasis != stand.CostBasisTotal)
                {
                    // The import lot absorbs every share beyond the dated lots, and its purchase
                    // date moves to the refresh date.
                    stand.Quantity = newQuantity - datedSharesDraft;
                    stand.CostBasisTotal = standBasis;
                    stand.PurchaseDate = refreshedAsOf;
                }
                if (sharesIncreased || stand.NeedsBasisConfirmation || basisProvided)
                {
                    MarkSnapshotIncreaseUncertainty(draft, datedDraft, stand, basisProvided, providedBasisTotal, datedBasisDraft, previousBasisTotal, sharesIncreased);
                }
                if (sharesIncreased)
                {
                    undatedSharesAdded.Add(symbol + " (+" + Shares(addedShares) + ")");
                }
            }

            // Checked after any marking, so the symbol is reported whether the flag was set now or
            // already present.
            if (draft.Any(l => l.NeedsBasisConfirmation))
            {
                unconfirmedBasis.Add(symbol);
            }

            // Only lots are written here; the holding row is saved after it is reloaded.
            if (persist)
            {
                foreach (var lot in draft)
                {
                    SaveHoldingLot(lot);
                }
            }

            // One holding row reflecting the reconciled lot set: recomputed
            // from the draft in memory, or reloaded after persisting so it
            // is literally the written figures.
            var refreshed = persist
                ? LoadHoldings().First(h => h.HoldingId == existing.HoldingId)
                : existing;
            // In assess mode the existing holding object itself takes on the draft lots and
            // recomputed totals, so it no longer matches what LoadHoldings returned.
            if (!persist)
            {
                refreshed.Lots = draft;
                refreshed.Quantity = draft.Sum(l => l.Quantity);
                refreshed.CostBasisTotal = draft.Sum(l => l.CostBasisTotal);
            }
            refreshed.Name = string.IsNullOrWhiteSpace(row.Name) ? refreshed.Name : row.Name.Trim();
            refreshed.AsOfDate = refreshedAsOf;
            refreshed.AssetClass = string.IsNullOrWhiteSpace(row.AssetClass) ? refreshed.AssetClass : row.AssetClass.Trim();
            refreshed.Notes = string.IsNullOrWhiteSpace(row.Notes) ? refreshed.Notes : row.Notes.Trim();
            if (persist)
            {
                SaveHolding(refreshed);
            }

            // A basis counts as replaced only when a statement basis was applied, the old total
            // was positive, and the new total differs.
            return new DatedLotRefresh(
                basisProvided &&
                previousBasisTotal > 0m &&
                refreshed.CostBasisTotal != previousBasisTotal);
        }

        /// <summary>
        /// Either confirms the import lot's basis, or marks every lot's allocation unconfirmed and
        /// decides whether the basis is unconfirmed as well.
        /// </summary>
        private static void MarkSnapshotIncreaseUncertainty(List<HoldingLot> lots, List<HoldingLot> dated, HoldingLot importLot, bool basisProvided, decimal statementBasis, decimal datedBasis, decimal previousBasis, bool sharesIncreased)
        {
            var hasUnconfirmedBasis = dated.Any(l => l.NeedsBasisConfirmation) || importLot.IsAllocationUnconfirmed;
            // Confirmation needs a statement basis above the dated basis, no existing uncertainty,
            // and, when shares grew, a statement above the previous total. For example, dated 1000
            // and previous 1000 with a statement of 1600 on an increase clears the import lot's
            // markers.
            if (basisProvided && statementBasis > datedBasis && !hasUnconfirmedBasis && (!sharesIncreased || statementBasis > previousBasis))
            {
                importLot.Notes = WithBasisState(importLot.Notes, false, false);
                return;
            }
            // For example, a statement of 900 against a dated basis of 1000 marks every lot's
            // basis unconfirmed as well as its allocation.
            var lotBasisUnconfirmed = !basisProvided || statementBasis < datedBasis ||
                                      lots.Any(l => l.IsBasisUnconfirmed);
            foreach (var lot in lots)
            {
                lot.Notes = WithBasisState(lot.Notes, lotBasisUnconfirmed, true);
            }
        }

        // The statement's total basis, less the dated evidence already
        // held. When it cannot replace or exceed that evidence the
        // fallback is used and the case is reported to the caller.
        private static decimal BasisBeyondDatedLots(
            decimal statementBasis,
            bool basisProvided,
            decimal datedBasis,
            decimal fallback,
            string symbol,
            List<string> statementBasisNotApplied)
        {
            if (!basisProvided)
            {
                return fallback;
            }
            // For example, a statement of 1700 with a dated basis of 1000 yields 700; equal
            // figures yield 0.
            if (statementBasis >= datedBasis)
            {
                return statementBasis - datedBasis;
            }
            // The statement is below what the dated lots already hold, so it cannot be split
            // between them; the symbol is reported and the fallback kept.
            statementBasisNotApplied.Add(symbol);
            return fallback;
        }

        private static bool IsImportedSnapshotLot(string? lotNotes)
        {
            // Stripping markers first means an imported lot still matches after its basis flags
            // change.
            return string.Equals(
                WithoutLotIdentity(WithoutBasisMarkers(lotNotes)),
                ImportedSnapshotLotMarker,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets a held lot's acquisition date once the optional holding and
        /// revision checks match. Dates may only be today or earlier;
        /// a stand-in lot's notes are cleared so it becomes dated, while
        /// basis and allocation markers are kept.
        /// </summary>
        public bool SetHoldingLotPurchaseDate(
            int lotId,
            DateTime purchaseDate,
            int? expectedHoldingId = null,
            string? expectedRevision = null)
        {
            // The time of day is dropped, and dates after today or before 1900-01-01 are rejected
            // before the lock is taken.
            var date = purchaseDate.Date;
            if (date > DateTime.Today || date < new DateTime(1900, 1, 1))
            {
                return false;
            }

            return WithDataWriteLock(() =>
            {
                // The flat lots file is read directly, not through LoadHoldingLots.
                var lots = LoadHoldingLotsFromFlatFile("holding_lots.csv");
                var lot = lots.FirstOrDefault(l => l.LotId == lotId);
                // An unknown lot id or a failed holding or revision check returns false without
                // writing.
                if (lot == null ||
                    !HoldingLotMatchesConfirmation(lot, expectedHoldingId, expectedRevision))
                {
                    return false;
                }

                lot.PurchaseDate = date;
                if (IsStandInLotDate(lot.Notes))
                {
                    lot.Notes = WithBasisState("", lot.IsBasisUnconfirmed, lot.IsAllocationUnconfirmed);
                }

                SaveHoldingLot(lot);
                return true;
            });
        }

        /// <summary>Deletes a holding and its tax lots — leaving lots behind would
        /// let a recreated holding id silently inherit a different security's
        /// cost basis through holding_lots.csv.</summary>
        public void DeleteHolding(int holdingId, string fileName = "holdings.csv")
        {
            WithDataWriteLock(() =>
            {
                // With no holdings file the method returns before deleting any lots.
                if (!DataFileExists(fileName))
                {
                    return;
                }

                var rawLines = ReadDataLines(fileName).ToList();
                var kept = new List<string>();
                var headerSeen = false;

                // Works on raw lines rather than parsed CSV, so comment lines, blank lines and the
                // header pass through unchanged.
                foreach (var line in rawLines)
                {
                    if (line.StartsWith("#", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(line))
                    {
                        kept.Add(line);
                        continue;
                    }

                    // The first line that is neither a comment nor blank is taken as the header
                    // and always kept.
                    if (!headerSeen)
                    {
                        kept.Add(line);
                        headerSeen = true;
                        continue;
                    }

                    // Only the text before the first comma is compared, trimmed and unquoted,
                    // against the invariant form of the id.
                    var firstComma = line.Split(',', 2)[0].Trim().Trim('"');
                    if (firstComma != holdingId.ToString(CultureInfo.InvariantCulture))
                    {
                        kept.Add(line);
                    }
                }

                WriteDataLines(fileName, kept);
                // Lots are deleted after the holdings file is rewritten, inside the same lock.
                DeleteLotsForHolding(holdingId);
            });
        }

        public List<HoldingLot> LoadHoldingLots(string fileName = "holding_lots.csv")
        {
            // Only the default lots file name can use the SQLite read snapshot; each snapshot lot
            // is mapped through CopyHoldingLot.
            if (IsDefaultPersonalSqliteReadFile(fileName, "holding_lots.csv") &&
                TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
            {
                return snapshot.HoldingLots.Select(CopyHoldingLot).ToList();
            }
            return LoadHoldingLotsFromFlatFile(fileName);
        }

        private List<HoldingLot> LoadHoldingLotsFromFlatFile(string fileName = "holding_lots.csv")
        {
            var results = new List<HoldingLot>();
            if (!DataFileExists(fileName))
            {
                return results;
            }

            var parsed = OwnedCsvReader.Parse(ReadDataText(fileName));
            foreach (var r in parsed.Rows)
            {
                // Rows need integer LotId and HoldingId; an unparsable purchase date stays
                // default(DateTime) and missing notes become empty.
                if (int.TryParse(r.GetField("LotId"), out var lotId) &&
                    int.TryParse(r.GetField("HoldingId"), out var hid))
                {
                    DateTime.TryParse(r.GetField("PurchaseDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var pd);
                    results.Add(new HoldingLot
                    {
                        LotId = lotId,
                        HoldingId = hid,
                        Quantity = ParseMoney(r.GetField("Quantity")),
                        CostBasisTotal = ParseMoney(r.GetField("CostBasisTotal")),
                        PurchaseDate = pd,
                        Notes = r.GetField("Notes") ?? ""
                    });
                }
            }
            return results;
        }
    }
}
