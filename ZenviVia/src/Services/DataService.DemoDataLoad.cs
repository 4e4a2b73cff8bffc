using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class DataService
{
    private static IEnumerable<string> FindJsonDateValues(JsonNode? node, IReadOnlySet<string> propertyNames)
    {
        if (node is JsonObject obj)
        {
            foreach (var property in obj)
            {
                if (property.Value is JsonValue valueNode
                    && property.Key is not null
                    && propertyNames.Contains(property.Key)
                    && valueNode.TryGetValue<string>(out var text))
                {
                    yield return text;
                }

                foreach (var nested in FindJsonDateValues(property.Value, propertyNames))
                    yield return nested;
            }
            // An object's own values and its nested values are all visited; the array branch below
            // does not apply to it.
            yield break;
        }

        if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                foreach (var date in FindJsonDateValues(item, propertyNames))
                    yield return date;
            }
        }
    }

    private static int ShiftJsonDateValues(JsonNode? node, IReadOnlySet<string> propertyNames, int shiftDays)
    {
        var changed = 0;
        if (node is JsonObject obj)
        {
            // The properties are copied to a list first because a matched value is replaced in the
            // object during the loop.
            foreach (var property in obj.ToList())
            {
                if (property.Value is JsonValue valueNode
                    && property.Key is not null
                    && propertyNames.Contains(property.Key)
                    && valueNode.TryGetValue<string>(out var text)
                    && TryShiftDemoDate(text, shiftDays, out var shifted))
                {
                    obj[property.Key] = shifted;
                    changed++;
                    // A replaced date value is a string, so there is nothing nested under it to
                    // search.
                    continue;
                }

                // A value that is not a shiftable date may be an object or array holding more
                // dates.
                changed += ShiftJsonDateValues(property.Value, propertyNames, shiftDays);
            }
            return changed;
        }

        if (node is JsonArray array)
        {
            foreach (var item in array)
                changed += ShiftJsonDateValues(item, propertyNames, shiftDays);
        }

        return changed;
    }

    private static bool TryShiftDemoDate(string? value, int shiftDays, out string shifted)
        => TryShiftDemoDate(value, shiftDays, monthShift: null, out shifted);

    // A chronology shift moves a record by whole days, except an imported credit-card statement row
    // whose year-month names its own billing month. The month shift moves such a row to the month it
    // was really billed in, so the aging settings keep the dates that defined it.
    private static bool TryShiftDemoDate(string? value, int shiftDays, int? monthShift, out string shifted)
    {
        // On a false return the caller gets the input back unchanged, so shifted is never left
        // unassigned.
        shifted = value!;
        if (!TryReadDemoDate(value, out var parsed, out var format)) return false;
        // Only a bare year-month value takes the month shift; every other format, and a year-month
        // with no month shift given, moves by whole days.
        var moved = format == "yyyy-MM" && monthShift.HasValue
            ? parsed.AddMonths(monthShift.Value)
            : parsed.AddDays(shiftDays);
        // The value is written back in the exact format it was read in, so a "3/7/2024" stays
        // single-digit and a "2024-03" stays year-month.
        shifted = moved.ToString(format, CultureInfo.InvariantCulture);
        return true;
    }

    private static bool TryReadDemoDate(string? value, out DateTime parsed, out string format)
    {
        parsed = default;
        format = string.Empty;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var firstSlash = value.IndexOf('/');
        var secondSlash = firstSlash < 0 ? -1 : value.IndexOf('/', firstSlash + 1);
        // The slash pattern is built from the value's own digit widths, so "03/07/2024" parses as
        // MM/dd/yyyy and "3/7/2024" as M/d/yyyy and each is written back the same way.
        var slashed = firstSlash > 0 && secondSlash > firstSlash
            ? (firstSlash == 2 ? "MM" : "M") + "/" + (secondSlash - firstSlash - 1 == 2 ? "dd" : "d") + "/yyyy"
            : "M/d/yyyy";
        // The format is chosen by shape before parsing: a 'T' means a timestamp, a slash means
        // month/day/year, seven characters mean year-month, anything else a full date.
        string[] formats = value.Contains('T', StringComparison.Ordinal)
            ? new[] { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK" }
            : value.Contains('/', StringComparison.Ordinal)
                ? new[] { slashed }
                : value.Length == 7 ? new[] { "yyyy-MM" } : new[] { "yyyy-MM-dd" };
        foreach (var candidate in formats)
        {
            // RoundtripKind keeps an offset or 'Z' suffix as parsed rather than converting to
            // local time.
            if (DateTime.TryParseExact(value, candidate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                format = candidate;
                return true;
            }
        }
        return false;
    }

    public bool IsMarkedDemoData()
    {
        // The file's existence is the contract, so a file whose bytes are damaged or unreadable is
        // still demo data.
        try { return File.Exists(Path.Combine(_dataFolder, "demo-household.txt")); }
        catch { return false; }
    }

    public bool IsDemoData()
    {
        try
        {
            if (IsMarkedDemoData()) return true;

            var mp = Path.Combine(_dataFolder, "partners.csv");
            if (!File.Exists(mp)) return false;

            var raw = DurableFile.ReadAllBytesShared(mp);
            // An encrypted partners file cannot be read while locked, so the folder is treated as
            // not being demo data.
            if (AesGcmEnvelope.LooksEnveloped(raw) && EncryptionLocked) return false;
            var partnersText = Encoding.UTF8.GetString(MaybeDecrypt(raw, null, null));

            foreach (var rawLine in StripBom(partnersText).Replace("\r\n", "\n").Split('\n', '\r'))
            {
                var line = rawLine.TrimStart();
                // Blank lines, comments and the header row are skipped; only the first data row
                // decides the answer.
                if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("PartnerId", StringComparison.OrdinalIgnoreCase)) continue;
                var parts = line.Split(',');
                // A first data row with no second field means the file is not in the demo shape.
                if (parts.Length < 2) return false;
                // A partner added to a demo household must not launder the data back out as the
                // odd one out, so membership is checked rather than the whole field compared.
                return parts[1].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Any(tok => tok.Equals("Acme", StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }
        catch { return false; }
    }

    // Which household was loaded, or null for an account's own records and for anything this build
    // does not recognize as one of its examples. An example left by another build, or tampered with,
    // is deliberately not claimed.
    public string? CurrentDemoHouseholdId()
    {
        try
        {
            var markerFile = Path.Combine(_dataFolder, "demo-household.txt");
            if (!File.Exists(markerFile)) return null;
            foreach (var rawLine in File.ReadLines(markerFile))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("id=", StringComparison.OrdinalIgnoreCase))
                {
                    var id = line[3..].Trim();
                    // The id must match a household this build knows; an unknown id returns null
                    // rather than the raw text.
                    return DemoHouseholds.All.Any(h => h.Id == id) ? id : null;
                }
            }
            return null;
        }
        catch { return null; }
    }


    public bool ShouldOfferDemoLoad()
        => !IsRequestScopedToPartner && !IsDemoData() && FindDemoSourceFolder() is not null;

    public bool HasUserData(bool ignoreAppSeededDefaults = false)
    {
        // A loaded example is not the user's records.
        if (IsDemoData()) return false;
        try
        {
            if (!Directory.Exists(_dataFolder)) return false;
            // A correction history folder counts as user data even when no data file has rows.
            if (Directory.Exists(Path.Combine(_dataFolder, BusinessCorrectionHistoryFolder))) return true;
            // Only the files an install carries are the user's records. Other files left behind by
            // tests and tooling are not.
            var canonical = DemoCanonicalFileNames();
            foreach (var file in Directory.GetFiles(_dataFolder))
            {
                var name = Path.GetFileName(file);
                if (string.Equals(name, "demo-household.txt", StringComparison.OrdinalIgnoreCase)) continue;
                if (ignoreAppSeededDefaults && string.Equals(name, "categories.csv", StringComparison.OrdinalIgnoreCase)) continue;
                // When no example package is found, canonical is null and every file in the folder
                // is considered.
                if (canonical is not null && !canonical.Contains(name)) continue;
                var ext = Path.GetExtension(name).ToLowerInvariant();
                // A CSV counts only when it holds at least a header plus one data row.
                if (ext == ".csv") { if (HasDataRows(name)) return true; continue; }
                if (ext is ".md" or ".txt" or ".json" or ".png") return true;
            }
        }
        catch { return false; }
        return false;
    }

    public bool IsFolderPristineForExplore()
    {
        try
        {
            if (!Directory.Exists(_dataFolder)) return true;
            foreach (var file in Directory.GetFiles(_dataFolder))
            {
                var name = Path.GetFileName(file);
                if (string.Equals(name, "demo-household.txt", StringComparison.OrdinalIgnoreCase)) continue;
                if (ExploreFurnitureFileNames.Contains(name)) continue;
                // The writer lease and the files named from it (activation attempt and denial, bill reminder) are the app's own bookkeeping.
                if (name.StartsWith(Path.GetFileName(MobileSyncMutationGate.WriterLeasePathForDataFolder(_dataFolder)), StringComparison.OrdinalIgnoreCase)) continue;
                if (Path.GetExtension(name).Equals(".csv", StringComparison.OrdinalIgnoreCase)
                    && !HasDataRows(name)) continue;
                return false;
            }
            foreach (var dir in Directory.GetDirectories(_dataFolder))
            {
                // Any file at any depth under a subfolder means the folder has been used.
                if (Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any()) return false;
            }
            return true;
        }
        catch { return false; }
    }

    private HashSet<string>? DemoCanonicalFileNames()
    {
        var root = FindDemoRoot();
        if (root is null) return null;
        try
        {
            var roster = Directory
                .GetFiles(root)
                .ToList();
            var householdsSub = Path.Combine(root, "households");
            if (Directory.Exists(householdsSub))
            {
                foreach (var sub in Directory.GetDirectories(householdsSub))
                    roster.AddRange(Directory.GetFiles(sub));
            }
            return new HashSet<string>(
                roster.Select(Path.GetFileName).Where(f => f is not null && IsDemoRosterFileName(f) && !NeverDemoFileNames.Contains(f!))!,
                StringComparer.OrdinalIgnoreCase);
        }
        catch { return null; }
    }

    private bool HasDataRows(string fileName)
    {
        try
        {
            if (!DataFileExists(fileName)) return false;
            // A locked encrypted file cannot be inspected, so it is assumed to hold rows.
            if (EncryptionLocked) return true;
            var rows = 0;
            foreach (var rawLine in ReadDataLines(fileName))
            {
                var line = rawLine.TrimStart();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                // The first non-comment line is taken as the header, so a second one proves a data
                // row.
                if (++rows >= 2) return true;
            }
        }
        catch { return true; }
        return false;
    }

    private string? FindDemoRoot()
    {
        // An explicit override is final: when its folder is missing, no other location is tried.
        if (_demoSourceRootOverride is not null)
            return Directory.Exists(_demoSourceRootOverride) ? _demoSourceRootOverride : null;

        var assetRoot = Environment.GetEnvironmentVariable("ZENVIVIA_ASSET_ROOT");
        if (!string.IsNullOrWhiteSpace(assetRoot))
        {
            var overridden = Path.Combine(assetRoot, "demo-data");
            if (Directory.Exists(overridden)) return overridden;
        }

        var bundled = Path.Combine(AppContext.BaseDirectory, "demo-data");
        if (Directory.Exists(bundled)) return bundled;

        // Walk up from the binary's folder (bin/Debug/net10.0) to the repo root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // At most six levels are checked, starting with the binary's own folder.
        for (var i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "demo-data");
            if (Directory.Exists(candidate)) return candidate;
        }
        return null;
    }

    public string? FindDemoSourceFolder(string? householdId = null)
    {
        var root = FindDemoRoot();
        if (root is null) return null;
        // An unknown household id yields null rather than falling back to another household.
        var household = DemoHouseholds.ById(householdId);
        if (household is null) return null;
        // Single-household installs keep the flat layout; the roster is discovered, not assumed.
        if (household.Subfolder is null) return root;
        var sub = Path.Combine(root, "households", household.Subfolder);
        return Directory.Exists(sub) ? sub : null;
    }

    // Why loading the example would be refused right now, or null when it would not be.
    // Read-only probe: it never writes to the data folder.
    public DemoLoadResult? RefuseDemoLoadOverLinks(string? householdId = null)
    {
        if (HasUnfinishedBusinessCorrection())
        {
            return new DemoLoadResult
            {
                Success = false,
                ChangedNothing = true,
                Message = DemoRefusedOverUnfinishedCorrection("loaded", "replaced", "load"),
            };
        }
        var source = FindDemoSourceFolder(householdId);
        // With no example package or no data folder yet, there is nothing that could be replaced,
        // so nothing is refused.
        if (source is null || !Directory.Exists(_dataFolder)) return null;
        return DemoLoadRefusal(source);
    }

    private DemoLoadResult? DemoLoadRefusal(string source)
    {
        var (linked, unchecked_) = EntriesADemoLoadMustNotReplace(source);
        // Links are reported first; entries that could not be checked are appended as a second
        // sentence.
        if (linked.Count == 0 && unchecked_.Count == 0) return null;
        var message = linked.Count > 0
            ? DemoLoadRefusedOverLinks(linked) + (unchecked_.Count > 0 ? " " + DemoLoadRefusedUnchecked(unchecked_, also: true) : "")
            : DemoLoadRefusedUnchecked(unchecked_, also: false);
        return new DemoLoadResult
        {
            Success = false,
            ChangedNothing = true,
            RefusedOverLinks = linked.Count > 0,
            Errors = linked.Concat(unchecked_).ToList(),
            Message = message
        };
    }

    // A saved business correction that has not finished must be completed before the example may
    // replace or clear the folder.
    private bool HasUnfinishedBusinessCorrection()
        => !_financialRestoreWitnessWrite && _businessCorrectionDepth == 0 && DataFileExists(BusinessCorrectionPendingFile);

    private static string DemoRefusedOverUnfinishedCorrection(string done, string files, string again)
        => $"The example household was not {done}, and none of your files were {files}: a business record correction you saved has not finished. " +
           $"Open Business to finish it, then {again} the example again.";

    public DemoClearResult? RefuseDemoClear()
    {
        if (!HasUnfinishedBusinessCorrection()) return null;
        return new DemoClearResult
        {
            Success = false,
            ChangedNothing = true,
            Message = DemoRefusedOverUnfinishedCorrection("cleared", "removed", "clear"),
        };
    }

    private static string DemoLoadRefusedUnchecked(IReadOnlyList<string> names, bool also)
    {
        // At most five names are listed; for eight, the text ends ", and 3 more".
        var named = string.Join(", ", names.Take(5)) + (names.Count > 5 ? $", and {names.Count - 5} more" : "");
        if (!also)
        {
            return "The example household was not loaded, and none of your files were replaced: BrimeMex could not check whether " + named + " " +
                   (names.Count == 1 ? "is a junction or symbolic link" : "are junctions or symbolic links") +
                   ", so it changed nothing. Check your data folder permissions, then load the example again.";
        }
        return "BrimeMex also could not check " + named + ".";
    }

    public DemoLoadResult LoadDemoIntoDataFolder(string? householdId = null, DateTime? asOf = null)
        => WithDataWriteLock(() =>
        {
            if (HasUnfinishedBusinessCorrection())
            {
                return new DemoLoadResult
                {
                    Success = false,
                    ChangedNothing = true,
                    Message = DemoRefusedOverUnfinishedCorrection("loaded", "replaced", "load"),
                };
            }

            var root = FindDemoRoot();
            var source = FindDemoSourceFolder(householdId);
            if (root is null || source is null)
                return new DemoLoadResult { Success = false, ChangedNothing = true, Message = "Could not locate the example data." };
            // The folder is created only after every refusal that needs no folder has been
            // checked.
            if (!Directory.Exists(_dataFolder)) Directory.CreateDirectory(_dataFolder);

            // Any prior marker exists because the example replaced a real account; its beside-data
            // snapshot is the account it replaced, and loading again replaces the same account.
            var recoveryBackup = IsMarkedDemoData() ? ReadPreDemoBackupFromMarker() : null;
            // Refuse before removing the prior examples or stale SQLite shadows. A load that can never
            // finish the replacement has no business deleting what it would under-copy, and loading a
            // different example must compare against the folder as the user has it.
            if (DemoLoadRefusal(source) is { } refusal) return refusal;
            // Shadows are deleted before the copy so they are rebuilt from the new files; any that
            // remain block the load with nothing copied.
            var clearedExampleShadows = RemoveSqliteShadowsBeforeDemoLoad();
            if (clearedExampleShadows.Count > 0)
            {
                return new DemoLoadResult
                {
                    Success = false,
                    ChangedNothing = true,
                    Errors = clearedExampleShadows,
                    Message = DemoLoadRefusedOverShadows(clearedExampleShadows),
                };
            }
            // Empty the history before any new file is written, while this app still provably owns the
            // folder. A prior load's edits must not survive to compensate next time, and some files
            // below are committed before the copy loop finishes. A failure to clear the history leaves
            // it intact and copies nothing.
            try { ClearDemoBusinessCorrectionHistory(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                var history = BusinessCorrectionHistoryFolder;
                return new DemoLoadResult
                {
                    Success = false,
                    ChangedNothing = true,
                    Errors = [history],
                    Message = "Could not clear the prior business correction history. No example files were copied; close other apps and try again.",
                };
            }
            var copied = 0; var skipped = 0; var errors = new List<string>();
            // Files the copy loop actually replaced with the example's version.
            var copiedOk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Receipt bindings are dropped before any file is replaced so none points into the
            // outgoing records.
            InvalidateExpenseReceiptBindingsForReplacement();
            // Every name the package roster actually carried, copy success aside: the orphan cleanup
            // below must leave a file the package says is still a live household's, even when its
            // copy failed, so a transient read error cannot turn into a silent loss of that file.
            var packageOwned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(source))
            {
                var fileName = Path.GetFileName(file);
                // Skipped files are counted but never added to packageOwned, so an existing copy
                // in the folder may be removed below.
                if (!IsDemoCopyFileName(fileName)) { skipped++; continue; }
                if (NeverDemoFileNames.Contains(fileName)) { skipped++; continue; }
                packageOwned.Add(fileName);
                try
                {
                    // Atomic: a permission or disk error writing one file must leave the previous copy
                    // intact, and must not abort the whole load halfway through.
                    DurableFile.WriteAllBytesAtomic(Path.Combine(_dataFolder, fileName), File.ReadAllBytes(file));
                    copied++;
                    copiedOk.Add(fileName);
                }
                catch (Exception ex) { errors.Add(fileName); _log?.LogWarning(ex, "Demo load could not copy {File}", fileName); }
            }
            // Remove files the current example roster no longer carries, and leftovers from exploring,
            // so a switch or reset cannot surface the prior example's files under the new marker.
            try
            {
                var keep = DemoCanonicalFileNames() ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var left in Directory.GetFiles(_dataFolder))
                {
                    var name = Path.GetFileName(left);
                    var playResidue = ExplorePlayResidueFileNames.Contains(name, StringComparer.OrdinalIgnoreCase);
                    // A package file is never deleted here, even when its copy failed.
                    if ((keep.Contains(name) || playResidue) && !packageOwned.Contains(name))
                    {
                        try { File.Delete(left); }
                        catch { }
                    }
                }
            }
            catch { }
            // The account the example displaced stays recorded.
            if (recoveryBackup is not null)
            {
                RecordPreDemoSafetyBackup(recoveryBackup);
            }
            // The next read must see the folder the loop just wrote, not a snapshot taken before it.
            InvalidateLedgerCaches();
            RefreshBusinessSqliteShadowAfterDataFolderReplace();
            var confirmedMealsReviews = CaptureLoadedDemoConfirmedMealsReviews(copiedOk);
            // Dates are aligned only in files that were copied successfully, anchored to the given
            // day or today.
            var chronology = AlignLoadedDemoChronology(copiedOk, (asOf ?? DateTime.Today).Date);
            foreach (var chronologyError in chronology.Errors)
            {
                // A file that failed both to copy and to shift is listed once.
                if (!errors.Contains(chronologyError, StringComparer.OrdinalIgnoreCase)) errors.Add(chronologyError);
            }
            InvalidateLedgerCaches();
            RefreshBusinessSqliteShadowAfterDataFolderReplace();
            RefreshPersonalSqliteShadowAfterDataFolderReplace();
            RefreshLoadedDemoMealsReviewFingerprint(copiedOk, chronology, confirmedMealsReviews);
            // An unrecognized id falls back to the default household for the message only.
            var household = DemoHouseholds.ById(householdId) ?? DemoHouseholds.Default;
            return new DemoLoadResult
            {
                Success = errors.Count == 0,
                Copied = copied,
                Skipped = skipped,
                Errors = errors,
                ChronologyAnchorDate = chronology.AnchorDate,
                AlignedThrough = chronology.AlignedThrough,
                ChronologyShiftDays = chronology.ShiftDays,
                ChronologyValuesShifted = chronology.ValuesShifted,
                Message = errors.Count == 0
                    ? $"Loaded the example household: {household.DisplayName} ({copied} files)." +
                      (chronology.AlignedThrough is { } through ? $" Dates aligned through {through:MMM d, yyyy}." : "")
                    : $"Loaded {copied} files; {errors.Count} failed."
            };
        });

    private Dictionary<int, DemoMealsReviewSnapshot> CaptureLoadedDemoConfirmedMealsReviews(IReadOnlySet<string> copiedNames)
    {
        var confirmed = new Dictionary<int, DemoMealsReviewSnapshot>();
        // These five files are the canonical Schedule C meals package. The organizer's own setting
        // is ignored if it arrived ahead of its supporting files, so partial copies stay fail-safe.
        if (!copiedNames.Contains("transactions.csv") ||
            !copiedNames.Contains(PhoneBusinessSettingsFile) ||
            !copiedNames.Contains("schedule-c-mapping.csv") ||
            !copiedNames.Contains("accounts.csv") ||
            !copiedNames.Contains("categories.csv")) return confirmed;

        // The confirmed meals reviews are captured before dates move so the chronology-neutral
        // fingerprint can be compared afterwards.
        foreach (var year in LoadedDemoMealsOrganizerYears())
        {
            var meals = GetScheduleCReport(year).Expenses.FirstOrDefault(item => item.IsMealsLine);
            if (meals is { DeductionTreatmentConfirmed: true })
                confirmed[year] = new DemoMealsReviewSnapshot(meals.GrossAmount, meals.ChronologyNeutralSourceFingerprint);
        }
        return confirmed;
    }

    // Only a positive year stored as a Schedule C meals organizer choice is eligible.
    private IEnumerable<int> LoadedDemoMealsOrganizerYears()
        => ReadBusinessSettingsRows()
            .Select(row => row.GetValueOrDefault("Key", ""))
            .Where(key => key.StartsWith("TaxOrganizer:", StringComparison.OrdinalIgnoreCase) &&
                key.EndsWith(":MealsDeductionMethod", StringComparison.OrdinalIgnoreCase))
            .Select(key => key["TaxOrganizer:".Length..^":MealsDeductionMethod".Length])
            .Select(value => int.TryParse(value, out var year) ? year : 0)
            .Where(year => year > 0)
            .Distinct()
            .ToList();

    private void RefreshLoadedDemoMealsReviewFingerprint(
        IReadOnlySet<string> copiedNames,
        DemoChronologyAlignment chronology,
        IReadOnlyDictionary<int, DemoMealsReviewSnapshot> confirmedMealsReviews)
    {
        // With no date shift, no confirmed review, or a transactions file that failed to copy or
        // shift, the stored review token stays as it was.
        if (chronology.ShiftDays == 0 ||
            confirmedMealsReviews.Count == 0 ||
            chronology.Errors.Contains("transactions.csv", StringComparer.OrdinalIgnoreCase) ||
            !copiedNames.Contains("transactions.csv") ||
            !copiedNames.Contains(PhoneBusinessSettingsFile)) return;

        foreach (var (year, before) in confirmedMealsReviews)
        {
            var organizer = LoadScheduleCTaxOrganizer(year);
            // A year whose organizer no longer holds a meals method is skipped.
            if (ScheduleCMealsTreatment.Normalize(organizer.MealsDeductionMethod) == "") continue;
            var meals = GetScheduleCReport(year).Expenses.FirstOrDefault(item => item.IsMealsLine);
            // A review from another gross or underlying money shape remains void.
            // Only a chronology-only date movement receives the new guard token.
            if (meals is null ||
                meals.GrossAmount != organizer.MealsReviewedGrossAmount ||
                meals.GrossAmount != before.GrossAmount ||
                !string.Equals(
                    meals.ChronologyNeutralSourceFingerprint,
                    before.ChronologyNeutralSourceFingerprint,
                    StringComparison.OrdinalIgnoreCase)) continue;
            // Only the source fingerprint is replaced; the reviewed gross amount is already equal.
            UpsertBusinessSetting(TaxOrganizerKey(year, "MealsReviewedSourceFingerprint"), meals.SourceFingerprint);
        }
    }

    private List<string> RemoveSqliteShadowsBeforeDemoLoad()
    {
        DeleteBusinessSqliteShadowIfExists();
        DeletePersonalSqliteShadowIfExists();
        var blocked = new List<string>();
        foreach (var name in SqliteShadowEntryNames)
        {
            var entry = Path.Combine(_dataFolder, name);
            try
            {
                if (File.Exists(entry)) File.Delete(entry);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log?.LogWarning(ex, "Demo load could not remove {File} before rebuilding it", name);
            }
            // An entry that still exists, whether file or directory, is reported even when no
            // exception was raised.
            if (File.Exists(entry) || Directory.Exists(entry)) blocked.Add(name);
        }
        return blocked;
    }

    private static string DemoLoadRefusedOverShadows(IReadOnlyList<string> left)
        => "The example household was not loaded, and none of your files were replaced: BrimeMex could not remove " +
           string.Join(", ", left) +
           ", a copy of your records it rebuilds from your data files, usually because another program or another BrimeMex window has it open. " +
           "Close other programs using your data folder, then load the example again.";

    private static string DemoLoadRefusedOverLinks(IReadOnlyList<string> linked)
    {
        // At most five names are listed, the rest summarized as a count.
        var named = string.Join(", ", linked.Take(5)) + (linked.Count > 5 ? $", and {linked.Count - 5} more" : "");
        var one = linked.Count == 1;
        return "The example household was not loaded, and none of your files were replaced: " +
               named + " " + (one ? "is a junction or symbolic link" : "are junctions or symbolic links") +
               " to something stored elsewhere. A backup copies only the files stored in the data folder itself, so " +
               "loading the example over " + (one ? "it" : "them") + " would keep no copy of what " + (one ? "it points" : "they point") + " to. " +
               "Move those files into the data folder, or remove the junction or symbolic link, then load the example again.";
    }

    /// <summary>Data-folder entries a demo load would replace or remove that are junctions or symbolic
    /// links (linked), and those whose kind could not be read (unchecked). Missing entries are fine.</summary>
    private (List<string> Linked, List<string> Unchecked) EntriesADemoLoadMustNotReplace(string source)
    {
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(source))
        {
            var fileName = Path.GetFileName(file);
            if (IsDemoCopyFileName(fileName) && !NeverDemoFileNames.Contains(fileName)) names.Add(fileName);
        }
        // The roster cleanup and the play residue sweep delete these too.
        names.UnionWith(DemoCanonicalFileNames() ?? []);
        names.UnionWith(ExplorePlayResidueFileNames);
        var linked = new List<string>();
        var unchecked_ = new List<string>();
        foreach (var name in names)
        {
            try
            {
                if ((File.GetAttributes(Path.Combine(_dataFolder, name)) & FileAttributes.ReparsePoint) != 0)
                    linked.Add(name);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unchecked_.Add(name); }
        }
        return (linked, unchecked_);
    }

    /// <summary>Deletes the business correction history a prior example load left in the data folder.
    /// Throws on an I/O or permission failure.</summary>
    private void ClearDemoBusinessCorrectionHistory()
    {
        var history = Path.Combine(_dataFolder, BusinessCorrectionHistoryFolder);
        if (Directory.Exists(history)) Directory.Delete(history, recursive: true);
    }

    /// <summary>The marker line naming the snapshot that holds the user's own files from before an
    /// example replaced them. The example package's marker carries only its <c>id=</c> line.</summary>
    private const string PreDemoBackupMarkerKey = "pre-demo-backup=";

    /// <summary>Names the pre-demo safety snapshot in the demo marker, so a later load or clear can
    /// still point at the account the example replaced. Without a marker nothing is recorded.</summary>
    public void RecordPreDemoSafetyBackup(string backupFileName)
    {
        var markerFile = Path.Combine(_dataFolder, DemoHouseholds.MarkerFileName);
        if (string.IsNullOrWhiteSpace(backupFileName) || !File.Exists(markerFile)) return;
        // Any earlier snapshot line is replaced, so the marker names one snapshot only.
        var lines = File.ReadLines(markerFile)
            .Where(line => !line.Trim().StartsWith(PreDemoBackupMarkerKey, StringComparison.OrdinalIgnoreCase))
            .Append(PreDemoBackupMarkerKey + backupFileName.Trim());
        DurableFile.WriteAllBytesAtomic(markerFile, Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"));
    }

    /// <summary>The pre-demo snapshot the demo marker names, or null when it names none or cannot be
    /// read.</summary>
    private string? ReadPreDemoBackupFromMarker()
    {
        try
        {
            var markerFile = Path.Combine(_dataFolder, DemoHouseholds.MarkerFileName);
            if (!File.Exists(markerFile)) return null;
            foreach (var rawLine in File.ReadLines(markerFile))
            {
                var line = rawLine.Trim();
                if (!line.StartsWith(PreDemoBackupMarkerKey, StringComparison.OrdinalIgnoreCase)) continue;
                var name = line[PreDemoBackupMarkerKey.Length..].Trim();
                return name.Length > 0 ? name : null;
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Files an example package carries into the data folder: its records (.csv), notes
    /// (.md, .txt, .json), images (.png) and the demo marker.</summary>
    private static bool IsDemoCopyFileName(string fileName)
        => Path.GetExtension(fileName).ToLowerInvariant() is ".csv" or ".md" or ".txt" or ".json" or ".png";

    /// <summary>The example's own record files, the demo marker aside.</summary>
    private static bool IsDemoRosterFileName(string fileName)
        => IsDemoCopyFileName(fileName)
           && !string.Equals(fileName, DemoHouseholds.MarkerFileName, StringComparison.OrdinalIgnoreCase);
}
