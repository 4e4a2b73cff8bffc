/*
 * Builds the dashboard's read of the household calendar and the browser-capture workbench, and
 * reads the local folder of captured statement PDFs with their JSON sidecars.
 * GetHouseholdCalendarRadar loads a 90-day window of calendar events, a readiness report and an
 * import-freshness read, then builds up to four priority cards and a list of source tiles from
 * those three inputs. GetCaptureSummary groups ledger rows imported by the extension into recent
 * batches and merges their times with the captured PDFs to stamp the latest capture. The PDF
 * members share one rule: a name must pass IsSafeCapturedPdfName and its data-folder path must
 * pass IsLinkFreeDataPath before any file is touched. When IsRequestScopedToPartner is set, the
 * holder-only parts (readiness, import counts, capture summary) are replaced by fixed partner text
 * or empty results.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;
using ZenviVia.FinanceCore;
using ZenviVia.Core;

namespace ZenviVia.Services
{
    /// <summary>
    /// Business logic service replacing MainWindow.xaml.cs logic.
    /// All methods are synchronous by design (SQLite local, no perf issue).
    /// Returns View models — no Avalonia or UI dependencies.
    /// </summary>
    public partial class DataService
    {
        // ========== Calendar ==========

        public HouseholdCalendarRadar GetHouseholdCalendarRadar(DateTime? asOf = null)
        {
            // Truncating to the date drops the time of day, so all later day arithmetic counts
            // whole calendar days; asOf lets a caller pin the reference day.
            var today = (asOf ?? DateTime.Today).Date;
            var windowEnd = today.AddDays(90);
            // The returned events are filtered again so only those whose calendar day falls from
            // today through day 90 inclusive remain; sorting by date, then by type ignoring case,
            // gives same-moment events a fixed order, so the first element is the next event.
            var events = GetCalendarEvents(today, windowEnd, null)
                .Where(e => e.Date.Date >= today && e.Date.Date <= windowEnd)
                .OrderBy(e => e.Date)
                .ThenBy(e => e.Type, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Partner scope gets an empty report carrying only AsOf, so coverage and gap counts
            // read as their defaults and no next step exists.
            var readiness = IsRequestScopedToPartner ? new HouseholdReadinessReport { AsOf = today } : GetHouseholdReadiness(today);
            var rhythm = BuildCalendarImportRhythm(today);

            // The counts use inclusive bounds on the calendar day: Next7Count covers today through
            // day 7, eight days in all, and Next90Count is the whole list because it is already
            // bounded to day 90.
            return new HouseholdCalendarRadar
            {
                AsOf = today,
                WindowEnd = windowEnd,
                Next7Count = events.Count(e => e.Date.Date <= today.AddDays(7)),
                Next30Count = events.Count(e => e.Date.Date <= today.AddDays(30)),
                Next90Count = events.Count,
                NextEvent = events.FirstOrDefault(),
                ReadinessCoveragePercent = readiness.CoveragePercent,
                ReadinessGapCount = readiness.NeedsDataCount + readiness.PartialCount,
                NextReadinessStep = readiness.NextStep,
                ImportRhythm = rhythm,
                Priorities = BuildCalendarPriorities(events, readiness, rhythm, today),
                Sources = BuildCalendarSources(events, readiness, rhythm)
            };
        }

        /// <summary>
        /// Cards are added in a fixed order (import rhythm, next dated event, household coverage),
        /// and a calm calendar card is added only when none of those applied; the result is capped
        /// at four.
        /// </summary>
        private List<HouseholdCalendarPriority> BuildCalendarPriorities(
            IReadOnlyList<CalendarEvent> events,
            HouseholdReadinessReport readiness,
            HouseholdCalendarImportRhythm importRhythm,
            DateTime today)
        {
            var priorities = new List<HouseholdCalendarPriority>();
            // A stale or not-started import read becomes the first card, ahead of any dated event.
            if (importRhythm.NeedsAttention)
            {
                priorities.Add(new HouseholdCalendarPriority
                {
                    Tone = "watch",
                    Label = "Import rhythm",
                    Title = importRhythm.Label,
                    Detail = importRhythm.Detail,
                    Href = importRhythm.Href,
                    ActionLabel = "Open Import"
                });
            }

            var nextDated = events.FirstOrDefault();
            if (nextDated != null)
            {
                // Days are counted between calendar days and clamped at zero: an event tomorrow
                // gives "(1 day)", one three days out gives "(3 days)", and an event today
                // switches to the "Today - " form.
                var days = Math.Max(0, (nextDated.Date.Date - today).Days);
                priorities.Add(new HouseholdCalendarPriority
                {
                    Tone = nextDated.Type is "promo" or "cancel" or "renewal" or "tax" or "maturity" ? "watch" : "info",
                    Label = "Next dated item",
                    Title = nextDated.Title,
                    Detail = days == 0
                        ? "Today - " + nextDated.Detail
                        : $"{nextDated.Date:MMM d} ({days} day{(days == 1 ? "" : "s")}) - {nextDated.Detail}",
                    Href = nextDated.Href,
                    ActionLabel = "Open the item"
                });
            }

            // Readiness is empty under partner scope, so the coverage card is left out there.
            if (!IsRequestScopedToPartner)
            {
                // A next step whose status is NeedsData is watch; any other status is info.
                if (readiness.NextStep != null)
                {
                    priorities.Add(new HouseholdCalendarPriority
                    {
                        Tone = readiness.NextStep.Status == ReadinessStatus.NeedsData ? "watch" : "info",
                        Label = "Household coverage",
                        Title = readiness.NextStep.Name,
                        Detail = readiness.NextStep.Summary,
                        Href = readiness.NextStep.Href,
                        ActionLabel = readiness.NextStep.ActionLabel
                    });
                }
                else if (readiness.Areas.Count > 0)
                {
                    priorities.Add(new HouseholdCalendarPriority
                    {
                        Tone = "good",
                        Label = "Household coverage",
                        Title = "Core map looks covered",
                        Detail = $"{readiness.CoveragePercent}% of the readiness map is covered from current local data.",
                        Href = "/Readiness",
                        ActionLabel = "Open map"
                    });
                }
            }

            // Ensures the card list is never empty; the date shown is the same day-90 end as the
            // event window.
            if (priorities.Count == 0)
            {
                priorities.Add(new HouseholdCalendarPriority
                {
                    Tone = "good",
                    Label = "Calendar",
                    Title = "Nothing dated is asking for attention",
                    Detail = $"No tracked due dates, rollovers, tax dates, or close prompts between now and {today.AddDays(90):MMM d}.",
                    Href = "/Calendar",
                    ActionLabel = "View calendar"
                });
            }

            // Take(4) keeps the first four cards in the order they were added.
            return priorities.Take(4).ToList();
        }

        private List<HouseholdCalendarSource> BuildCalendarSources(
            IReadOnlyList<CalendarEvent> events,
            HouseholdReadinessReport readiness,
            HouseholdCalendarImportRhythm importRhythm)
        {
            // Events are sorted into three buckets by exact type; a type not listed in any bucket
            // is counted in none of them.
            var paymentCount = events.Count(e => e.Type is "payment" or "income");
            var renewalCount = events.Count(e => e.Type is "promo" or "cancel" or "renewal");
            var closeCount = events.Count(e => e.Type is "tax" or "maturity" or "close");
            var sources = new List<HouseholdCalendarSource>
            {
                new()
                {
                    // Each tile shows its bucket count with thousands separators, and its detail
                    // switches to a setup hint when the count is zero.
                    Label = "Bills and income",
                    Value = paymentCount.ToString("N0"),
                    Detail = paymentCount == 0 ? "Add dated cash-flow rows or card due dates to put bills and paychecks on the calendar." : "From card due dates, cash-flow rows, and periodic big hits.",
                    Href = "/CashFlow"
                },
                new()
                {
                    Label = "Promos and deadlines",
                    Value = renewalCount.ToString("N0"),
                    Detail = renewalCount == 0 ? "Track subscriptions or balance-transfer promos to catch rollover and renewal dates." : "From subscription promos, renewals and cancel-by dates, balance-transfer promos, and card-perk deadlines.",
                    Href = "/Subscriptions"
                },
                new()
                {
                    Label = "Household milestones",
                    Value = closeCount.ToString("N0"),
                    Detail = closeCount == 0 ? "Monthly close, loan maturities, and tax dates appear here when the app has them." : "From loan maturities, monthly close, and tax cadence settings.",
                    Href = "/MonthlyClose"
                },
                new()
                {
                    Label = "Import rhythm",
                    Value = IsRequestScopedToPartner ? "Holder" : $"{importRhythm.MonthlyExpected:N0} / {importRhythm.QuarterlyExpected:N0}",
                    Detail = IsRequestScopedToPartner ? importRhythm.Detail : "Monthly bank/card accounts and quarterly investment/retirement accounts tracked from Accounts.",
                    Href = importRhythm.Href
                }
            };

            // The readiness tile is added only for the holder; with no areas its value reads "0%"
            // instead of the report's coverage.
            if (!IsRequestScopedToPartner)
            {
                sources.Add(new HouseholdCalendarSource
                {
                    Label = "Readiness map",
                    Value = readiness.Areas.Count == 0 ? "0%" : $"{readiness.CoveragePercent:N0}%",
                    Detail = readiness.NextStep != null ? "Next gap: " + readiness.NextStep.Name + "." : "Core household coverage has no immediate gap.",
                    Href = "/Readiness"
                });
            }

            return sources;
        }

        /// <summary>
        /// Freshness has three states, chosen by the age of the newest counted transaction:
        /// not-started with none, stale when more than 45 days old, otherwise current.
        /// </summary>
        private HouseholdCalendarImportRhythm BuildCalendarImportRhythm(DateTime today)
        {
            // Partner scope returns fixed holder-managed text without loading transactions or
            // accounts, so the expected counts stay at their defaults.
            if (IsRequestScopedToPartner)
            {
                return new HouseholdCalendarImportRhythm
                {
                    Status = "current",
                    Label = "Imports are holder-managed",
                    Detail = "Partner view uses the calendar events available to this login. Household imports are managed by the account holder.",
                    Href = "/Index"
                };
            }

            // Only rows with a real date that are not marked "yes" (any case) for Exclusion count
            // toward freshness.
            var txns = SafeList(LoadTransactions)
                .Where(t => t.Date > DateTime.MinValue)
                .Where(t => !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Latest is a calendar day; with no rows it stays null, which picks the not-started
            // result below.
            DateTime? latest = txns.Count == 0 ? null : txns.Max(t => t.Date.Date);
            // A future-dated newest row would give a negative age, so the age is clamped at zero.
            int? ageDays = latest == null ? null : Math.Max(0, (today - latest.Value).Days);
            // Closed accounts are left out of the expected monthly and quarterly refresh counts.
            var accounts = SafeList(LoadAccounts)
                .Where(a => !a.Closed)
                .ToList();
            int monthly = accounts.Count(IsMonthlyCalendarRefreshAccount);
            int quarterly = accounts.Count(IsQuarterlyCalendarRefreshAccount);

            if (latest == null)
            {
                return new HouseholdCalendarImportRhythm
                {
                    Status = "not-started",
                    Label = "No transaction imports yet",
                    Detail = ExpectedImportDetail(monthly, quarterly, "Import bank and card activity to make the calendar's freshness read useful."),
                    LatestTransactionDate = null,
                    AgeDays = null,
                    MonthlyExpected = monthly,
                    QuarterlyExpected = quarterly
                };
            }

            // The threshold is strict: a newest row 45 days old is still current, and one 46 days
            // old is stale.
            if (ageDays > 45)
            {
                return new HouseholdCalendarImportRhythm
                {
                    Status = "stale",
                    Label = "Transactions look stale",
                    Detail = ExpectedImportDetail(monthly, quarterly, $"Newest transaction is {latest:MMM d, yyyy}. A current bank/card export keeps spending and calendar reads grounded in recent activity."),
                    LatestTransactionDate = latest,
                    AgeDays = ageDays,
                    MonthlyExpected = monthly,
                    QuarterlyExpected = quarterly
                };
            }

            return new HouseholdCalendarImportRhythm
            {
                Status = "current",
                Label = "Imports look current enough",
                Detail = ExpectedImportDetail(monthly, quarterly, $"Newest transaction is {latest:MMM d, yyyy}."),
                LatestTransactionDate = latest,
                AgeDays = ageDays,
                MonthlyExpected = monthly,
                QuarterlyExpected = quarterly
            };
        }

        /// <summary>
        /// Appends the refresh counts to the lead sentence, adding "es" unless a count is exactly
        /// 1, so 0 and 2 both read "refreshes"; with no matching accounts at all it asks for
        /// Accounts instead.
        /// </summary>
        private static string ExpectedImportDetail(int monthly, int quarterly, string lead)
        {
            if (monthly + quarterly == 0)
                return lead + " Add Accounts to build a monthly and quarterly download rhythm.";
            return $"{lead} Accounts imply {monthly:N0} monthly bank/card refresh{(monthly == 1 ? "" : "es")} and {quarterly:N0} quarterly investment/retirement refresh{(quarterly == 1 ? "" : "es")}.";
        }

        /// <summary>
        /// Loan, mortgage, real-estate and reference accounts are never monthly, and the quarterly
        /// test wins over the monthly keywords, so an account whose text holds both "business" and
        /// "brokerage" counts only as quarterly.
        /// </summary>
        private static bool IsMonthlyCalendarRefreshAccount(Account account)
        {
            var probe = CalendarAccountProbe(account);
            if (ContainsCalendarProbe(probe, "loan", "mortgage", "real estate", "reference"))
                return false;
            if (IsQuarterlyCalendarRefreshAccount(account))
                return false;
            return ContainsCalendarProbe(probe, "bank", "checking", "savings", "cash", "credit card", "card", "business");
        }

        /// <summary>
        /// Matching is by case-insensitive substring over the joined text, so "401" or "ira" found
        /// anywhere in the type, subtype, name or institution makes the account quarterly.
        /// </summary>
        private static bool IsQuarterlyCalendarRefreshAccount(Account account)
            => ContainsCalendarProbe(CalendarAccountProbe(account), "investment", "brokerage", "retirement", "401", "403", "ira", "hsa", "equity", "stock", "rsu", "pension");

        /// <summary>
        /// string.Join turns null fields into empty text, so a missing field only removes words
        /// from the probe.
        /// </summary>
        private static string CalendarAccountProbe(Account account)
            => string.Join(" ", new[] { account.AccountType, account.AccountSubtype, account.AccountName, account.Institution });

        /// <summary>
        /// True when any needle occurs anywhere in the value, ignoring case.
        /// </summary>
        private static bool ContainsCalendarProbe(string value, params string[] needles)
            => needles.Any(n => value.Contains(n, StringComparison.OrdinalIgnoreCase));

        /// <summary>The persisted calendar UID secret (base64); generated on first use and
        /// regenerated when the stored value is missing or damaged.</summary>
        public byte[] GetOrCreateCalendarUidSecret()
        {
            // The lock keeps two first-use callers from each generating and saving a different
            // secret.
            lock (_calendarUidSecretGate)
            {
                var existing = ReadDataText(CalendarUidSecretFile).Trim();
                // An empty or whitespace-only file goes straight to generating a new secret.
                if (existing.Length > 0)
                {
                    try
                    {
                        var decoded = Convert.FromBase64String(existing);
                        // A value that decodes as base64 but has the wrong length is also
                        // replaced, so a returned secret always has CalendarUidSecretBytes bytes.
                        if (decoded.Length == CalendarUidSecretBytes)
                            return decoded;
                    }
                    catch (FormatException)
                    {
                        // Damaged local file: a fresh secret replaces it below.
                    }
                }
                // A regenerated secret overwrites the stored one, so any value derived from the
                // earlier secret will not be reproduced afterwards.
                var generated = System.Security.Cryptography.RandomNumberGenerator.GetBytes(CalendarUidSecretBytes);
                WriteDataText(CalendarUidSecretFile, Convert.ToBase64String(generated));
                return generated;
            }
        }

        public CaptureSummary GetCaptureSummary()
        {
            // Capture data belongs to the holder, so partner scope gets an empty summary without
            // touching the ledger.
            if (IsRequestScopedToPartner)
                return new CaptureSummary();

            var ledger = LoadLedgerTransactions();
            var categories = LoadCategories();
            // Any category whose name reads as uncategorized counts, so several such categories
            // are all treated alike.
            var uncatIds = categories.Where(c => CategoryNameIdentity.IsUncategorized(c.Name))
                .Select(c => c.CategoryId).ToHashSet();
            // Extension captures are recognised only by a Source that begins with "extension:",
            // ignoring case.
            var extension = ledger.Where(t => t.Source != null
                && t.Source.StartsWith("extension:", StringComparison.OrdinalIgnoreCase)).ToList();
            var groups = GetInboxTransactionGroups();
            var splitsByTxId = LoadSplitsByTxId();
            // A transaction counts once if any effective line is unsplit while the transaction has
            // no category, or any line lands in an uncategorized category.
            int uncategorized = ledger.Count(t =>
                EffectiveCategoryLines(t.TransactionId, t.CategoryId ?? 0, t.Amount, splitsByTxId)
                    .Any(line => (!line.IsSplit && !t.CategoryId.HasValue) || uncatIds.Contains(line.CategoryId)));
            var pdfs = GetCapturedPdfsLite();

            // Grouping is by the whole source string, so each distinct source marker is one batch;
            // a batch's account comes from its first row, with a flag for rows whose AccountId is
            // 0.
            var batches = extension
                .GroupBy(t => t.Source)
                .Select(g =>
                {
                    // With no bank found in the source, the batch is labelled "Bank export".
                    var bank = ExtractFromSource(g.Key, "bank");
                    return new RecentImportBatch(
                        string.IsNullOrWhiteSpace(bank) ? "Bank export" : bank,
                        g.Count(),
                        // Parse the drop time off the guard once, here — every consumer
                        // (capture summary, Home stamp, Import history) reads the same
                        // tested parse instead of re-matching the raw marker.
                        ParseImportTime(g.Key),
                        g.First().AccountName ?? "",
                        g.First().AccountId == 0);
                })
                .OrderByDescending(b => b.When ?? DateTime.MinValue)
                .Take(8)
                .ToList();

            // The "captured just now" stamp anchors to the newest drop either channel
            // produced — the automatic capture endpoint, or a saved statement PDF.
            DateTime? last = null;
            // Only the eight kept batches feed the stamp, so an older batch outside them cannot be
            // the newest capture.
            var extensionWhens = batches.Where(b => b.When is not null).Select(b => b.When!.Value).ToList();
            if (extensionWhens.Count > 0) last = extensionWhens.Max();
            if (pdfs.Count > 0)
            {
                // Import batch times are UTC, while PDF times come from ToLocalTime or sidecar
                // text, so PDF times are converted to UTC before the newest value is picked.
                var newestPdf = pdfs.Max(p => p.CapturedAt.ToUniversalTime());
                // The newer of the two channels wins; with neither present the stamp stays null.
                if (last is null || newestPdf > last.Value) last = newestPdf;
            }

            return new CaptureSummary
            {
                ExtensionTxnCount = extension.Count,
                InboxGroups = groups,
                UncategorizedCount = uncategorized,
                Pdfs = pdfs,
                RecentBatches = batches,
                LastCaptureUtc = last
            };
        }

        /// <summary>
        /// The cheap read for the capture area: filename, size and timestamps from the
        /// filesystem, plus the bank label from the sidecar. Never touches the PDF bytes.
        /// </summary>
        private List<CapturedPdfInfo> GetCapturedPdfsLite()
        {
            // Each listed PDF gives one entry unless its sidecar marks it dismissed, and sidecar
            // fields override the file-based defaults one by one.
            var list = new List<CapturedPdfInfo>();
            foreach (var pdf in ListCapturedPdfs())
            {
                string? bank = null;
                // Prefer the bank moment over the file time when the sidecar has one.
                var capturedAt = pdf.CreatedUtc.ToLocalTime();
                bool dismissed = false;
                var sizeBytes = pdf.StoredBytes;
                var meta = TryReadCapturedPdfSidecar(pdf.FileName);
                if (meta != null)
                {
                    try
                    {
                        // The sidecar object is re-parsed as a JsonDocument so each field can be
                        // checked for its JSON kind before being read.
                        using var doc = JsonDocument.Parse(meta.ToJsonString());
                        var raw = doc.RootElement;
                        if (raw.TryGetProperty("bank_hostname", out var b) && b.ValueKind == JsonValueKind.String)
                            bank = b.GetString();
                        // An unparseable captured_at keeps the file-creation time.
                        if (raw.TryGetProperty("captured_at", out var at) && at.ValueKind == JsonValueKind.String
                            && DateTime.TryParse(at.GetString(), out var parsed))
                            capturedAt = parsed;
                        // Forgotten from the workbench — the PDF stays on disk but the
                        // capture area stops owning it. Nothing destructive.
                        if (raw.TryGetProperty("dismissed", out var d) && d.ValueKind == JsonValueKind.True)
                            dismissed = true;
                        // Only a non-negative integer replaces the on-disk size; any other value
                        // keeps the stored file length.
                        if (raw.TryGetProperty("size_bytes", out var size) && size.TryGetInt64(out var plainSize) && plainSize >= 0)
                            sizeBytes = plainSize;
                    }
                    catch { /* a damaged sidecar costs the label, never the entry */ }
                }
                if (!dismissed)
                    list.Add(new CapturedPdfInfo(pdf.FileName, sizeBytes, capturedAt, bank));
            }
            // Newest first by the capture time chosen above for each entry.
            return list.OrderByDescending(p => p.CapturedAt).ToList();
        }

        private static DateTime? ParseImportTime(string source)
        {
            if (string.IsNullOrEmpty(source)) return null;
            var m = Regex.Match(source, @"@\s*(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z)");
            return m.Success && DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;
        }

        /// <summary>
        /// True for a bare captured-statement filename: a .pdf name with no path,
        /// reserved characters or control characters.
        /// </summary>
        public static bool IsSafeCapturedPdfName(string? fileName)
        {
            // Empty or whitespace names and names over 255 characters are refused first.
            if (string.IsNullOrWhiteSpace(fileName) || fileName.Length > 255) return false;
            // The extension's own rule: a bare filename of ours — never a path.
            if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return false;
            // Separators, drive colons and reserved filename characters are refused on every
            // platform, not only where the OS itself forbids them.
            if (fileName.Contains('/', StringComparison.Ordinal)
                || fileName.Contains('\\', StringComparison.Ordinal)
                || fileName.Contains(':', StringComparison.Ordinal)
                || fileName.IndexOfAny(new[] { '<', '>', '"', '|', '?', '*' }) >= 0) return false;
            // Any "..", even inside a name like "a..pdf", is refused.
            if (fileName.Contains("..", StringComparison.Ordinal)) return false;
            if (fileName.Any(char.IsControl)) return false;
            if (Path.IsPathRooted(fileName)) return false;
            // Last check: the name must come back unchanged from Path.GetFileName, so
            // "statement.pdf" passes while "a/b.pdf" has already failed above.
            return Path.GetFileName(fileName) == fileName;
        }

        /// <summary>
        /// Relative data-folder path with a forward slash; callers resolve it through DataPath.
        /// </summary>
        private static string CapturedPdfRelative(string fileName) => CapturedPdfFolder + "/" + fileName;

        private static string CapturedPdfSidecarRelative(string fileName)
            => CapturedPdfRelative(fileName) + CapturedPdfSidecarSuffix;

        /// <summary>
        /// The throwing form of the name check, for members that must not go on with a bad name.
        /// </summary>
        private static void RequireSafeCapturedPdfName(string fileName)
        {
            if (!IsSafeCapturedPdfName(fileName))
                throw new ArgumentException("That is not a captured statement PDF name.", nameof(fileName));
        }

        /// <summary>
        /// Captured PDF reads refuse while the encrypted store is locked.
        /// </summary>
        private void RefuseCapturedPdfWhileLocked()
        {
            // The lock check comes before any statement bytes are read.
            if (EncryptionLocked) throw new CapturedPdfLockedException();
        }

        // ------------------------------ PDF store ------------------------------

        /// <summary>
        /// Statement blobs on file. A folder that is missing, or a link stored
        /// somewhere ordinary code could not reach, reads as no statements.
        /// </summary>
        public IReadOnlyList<CapturedPdfFile> ListCapturedPdfs()
        {
            // Both a missing folder and a folder that fails the link check give an empty list
            // instead of an error.
            var root = DataPath(CapturedPdfFolder);
            if (!Directory.Exists(root) || !IsLinkFreeDataPath(CapturedPdfFolder))
                return Array.Empty<CapturedPdfFile>();
            var list = new List<CapturedPdfFile>();
            // Matching ignores case so ".PDF" files are found, hidden and system files are not
            // skipped, unreadable entries are not silently ignored, and only the top level is
            // searched.
            var options = new EnumerationOptions
            {
                MatchCasing = MatchCasing.CaseInsensitive,
                MatchType = MatchType.Simple,
                AttributesToSkip = FileAttributes.None,
                IgnoreInaccessible = false,
                RecurseSubdirectories = false
            };
            foreach (var path in Directory.EnumerateFiles(root, "*.pdf", options))
            {
                var name = Path.GetFileName(path);
                // Each found name is checked again with the same rules used for incoming names,
                // and files that fail are left out.
                if (!IsSafeCapturedPdfName(name)) continue;
                if (!IsLinkFreeDataPath(CapturedPdfRelative(name))) continue;
                try
                {
                    var info = new FileInfo(path);
                    // The entry records the on-disk length and creation time in UTC.
                    list.Add(new CapturedPdfFile(name, info.Length, info.CreationTimeUtc));
                }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                {
                    // A capture pass can finish a rename between the listing and the
                    // stat; skipping that one file keeps the listing whole.
                }
            }
            return list;
        }

        public bool CapturedPdfExists(string fileName)
        {
            // Bad names read as absent instead of throwing.
            if (!IsSafeCapturedPdfName(fileName)) return false;
            try
            {
                // The link check runs first, so a linked path reports false before File.Exists is
                // asked.
                return IsLinkFreeDataPath(CapturedPdfRelative(fileName))
                    && File.Exists(DataPath(CapturedPdfRelative(fileName)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in a set order: name, lock, link and presence, then on-disk size before any
        /// read, then the size of the returned bytes.
        /// </summary>
        public byte[] ReadCapturedPdf(string fileName)
        {
            RequireSafeCapturedPdfName(fileName);
            RefuseCapturedPdfWhileLocked();
            var rel = CapturedPdfRelative(fileName);
            if (!IsLinkFreeDataPath(rel) || !File.Exists(DataPath(rel)))
                throw new FileNotFoundException("That captured statement is no longer available.", fileName);
            // The on-disk size is checked before reading, so an oversized file is refused without
            // being loaded.
            if (new FileInfo(DataPath(rel)).Length > CapturedPdfMaxStoredBytes)
                throw new CapturedPdfTooLargeException();
            var plaintext = ReadCapturedPdfStoreBytes(rel);
            // The bytes returned by the store read are checked again against CapturedPdfMaxBytes.
            if (plaintext.Length > CapturedPdfMaxBytes)
                throw new CapturedPdfTooLargeException();
            return plaintext;
        }

        /// <summary>
        /// The identity of a stored statement: SHA-256 hex of the exact bytes this app stored.
        /// </summary>
        public static string CapturedPdfHash(byte[] pdf)
            => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pdf));

        /// <summary>The sidecar record of a captured PDF; null when it is missing, behind a link, oversized or
        /// not a readable record.</summary>
        public JsonObject? TryReadCapturedPdfSidecar(string fileName) => ReadCapturedPdfSidecarCore(fileName, out _);

        /// <param name="exists">
        /// True when the sidecar path is taken.
        /// </param>
        private JsonObject? ReadCapturedPdfSidecarCore(string fileName, out bool exists)
        {
            // The sidecar path is the PDF path with CapturedPdfSidecarSuffix appended.
            var rel = CapturedPdfSidecarRelative(fileName);
            var info = new FileInfo(DataPath(rel));
            // Exists is set before the checks below, so a caller learns the path is taken even
            // when null is returned for a link or an oversized file.
            exists = CapturedPdfPathTaken(rel);
            // A sidecar behind a link (or a missing one) is not a readable record.
            if (!info.Exists || !IsLinkFreeDataPath(rel)) return null;
            // A sidecar too large to be ours reads as no record.
            if (info.Length > CapturedPdfSidecarMaxStoredBytes) return null;
            // Only a present, link-free file within CapturedPdfSidecarMaxStoredBytes reaches the
            // store read and parse.
            return ParseCapturedPdfSidecar(ReadCapturedPdfStoreBytes(rel));
        }
    }
}
