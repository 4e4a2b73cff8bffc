/*
 * Razor Pages model behind the first-run setup checklist. OnGet reads the data folder through
 * DataService and HouseholdBasicsService, then builds the step list, groups it into phases and
 * works out whether the business-routing question is still open. The POST handlers load or clear
 * the example household, save or reset the business-routing answer, and finish by redirecting.
 * They report their outcome through a TempData flash message, so it survives the redirect. Loading
 * and clearing the example household both run inside BackupService.RunDataFolderTransition, which
 * can take a safety backup before the folder changes.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// Request-scoped page model. None of the step, phase or routing properties is filled until OnGet
/// runs, so POST handlers cannot rely on them and only redirect.
/// </summary>
public class SetupModel : PageModel
{
    /// <summary>
    /// Source for every summary OnGet reads and the target of the demo load and clear operations.
    /// It is also exposed to the view through Data.
    /// </summary>
    private readonly DataService _data;
    private readonly BackupService _backup;
    /// <summary>
    /// Holds captured imports waiting to be promoted. It is drained only after a successful demo
    /// clear, and only once legal terms are accepted.
    /// </summary>
    private readonly ExtensionImportStaging _staging;
    private readonly ExtensionImportService _importer;
    private readonly LegalAcceptanceService _acceptance;
    /// <summary>
    /// Stores the business-routing answer as a household fact under BusinessRouteFactKey.
    /// </summary>
    private readonly HouseholdBasicsService _basics;
    private readonly ILogger<SetupModel> _log;

    public List<SetupStep> Steps { get; private set; } = new();
    public List<SetupPhase> Phases { get; private set; } = new();
    /// <summary>
    /// Takes one of the values "unanswered", "yes", "no" or "later", as produced by
    /// ResolveBusinessRoutingState.
    /// </summary>
    public string BusinessRoutingState { get; private set; } = "unanswered";
    /// <summary>
    /// Built from SetupPathChoices, using only whether an example-household source folder exists.
    /// </summary>
    public IReadOnlyList<SetupPathChoice> PathChoices { get; private set; } = Array.Empty<SetupPathChoice>();

    public SetupModel(DataService data, BackupService backup, LicenseService license,
                      ExtensionImportStaging staging, ExtensionImportService importer,
                      LegalAcceptanceService acceptance, HouseholdBasicsService basics,
                      ILogger<SetupModel> log)
    {
        // Only the services used by the handlers below are kept in fields.
        _data = data; _backup = backup; _staging = staging; _importer = importer;
        _acceptance = acceptance; _basics = basics;
        _log = log;
    }

    // The page builds data summaries straight off the request-scoped DataService and
    // state-changing handlers call its mutating methods, so a household link must be refused
    // here — not just hidden: a POST never depends on a rendered button being present.
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        // Setting context.Result keeps the selected handler from running, so a partner-scoped
        // request gets the redirect and no handler body executes.
        base.OnPageHandlerExecuting(context);
    }

    /// <summary>
    /// Exposes the request's DataService to the Razor view.
    /// </summary>
    public DataService Data => _data;
    public bool IsDemoData { get; private set; }
    public string CurrentDemoId { get; private set; }
    public bool DemoSourceAvailable { get; private set; }

    // Whether any money-state data exists (non-demo and matching what the dashboard
    // checks: accounts, cards, transactions). Combined with IsDemoData to decide whether
    // to offer the first-session money doorways in the view.
    public bool HasMoneyStateData { get; private set; }

    /// <summary>
    /// Exploring right now (ExploreModeService reflection) — every prompt on Setup renders
    /// for walking through rather than for saving, and the sandbox-framing note shows.
    /// </summary>
    public bool IsExploring { get; private set; }
    /// <summary>
    /// Example: a real folder with no accounts, cards or transactions offers the doorways. Once any
    /// one of those exists, or the folder holds example data, the doorways are not offered.
    /// </summary>
    public bool OfferMoneyStateDoorways => !IsDemoData && !HasMoneyStateData;

    /// <summary>
    /// Fact key shared by saving, clearing and reading the routing answer. OnGet matches it
    /// case-insensitively.
    /// </summary>
    public const string BusinessRouteFactKey = "business_owner_scope";

    /// <summary>
    /// Whether to offer the business-routing question on Setup.
    /// Shows in unanswered state OR in exploring mode (every prompt renders there).
    /// Once answered, the question hides, but the saved answer stays visible
    /// and reversible through Household Basics and scope controls.
    /// </summary>
    public bool OfferBusinessRoutingQuestion { get; private set; }

    /// <summary>
    /// The label shown for the saved answer. Any state outside the three known answers falls back
    /// to "Not answered".
    /// </summary>
    public string BusinessRoutingLabel => BusinessRoutingState switch
    {
        "yes" => "Yes — business setup leads",
        "no" => "No — business prompts can stay quiet",
        "later" => "Later — this question is paused",
        _ => "Not answered",
    };

    /// <summary>
    /// TempData keeps this message across the redirect that every POST handler returns, so the next
    /// GET can show it.
    /// </summary>
    [TempData]
    public string? FlashMessage { get; set; }

    /// <summary>
    /// Counts every step marked done, required or not, so it can exceed RequiredCompletedCount.
    /// </summary>
    public int CompletedCount => Steps.Count(s => s.Status == "done");
    public int RequiredCount => Steps.Count(s => s.IsRequired);
    public int RequiredCompletedCount => Steps.Count(s => s.IsRequired && s.Status == "done");

    // Progress percentage tracks required steps only. Optional ones are
    // reference material and shouldn't penalize the user for skipping.
    public int ProgressPercent => RequiredCount == 0
        ? 0
        : (int)((double)RequiredCompletedCount / RequiredCount * 100);

    // Counts of optional refinements (bank statements, subscription
    // cross-checks) that have been imported. Optional and not required to be
    // "done," but worth surfacing in a "NextSteps" card as ongoing wins.
    public int OptionalCompletedCount => Steps.Count(s => !s.IsRequired && s.Status == "done");

    // The next step a brand-new user should tackle: first required todo.
    public SetupStep? NextRequiredStep => Steps.FirstOrDefault(s => s.Status == "todo" && s.IsRequired);
    // When all required steps are done, suggest an optional one.
    public SetupStep? NextRefinement => Steps.FirstOrDefault(s => !s.IsRequired && s.Status == "todo");

    /// <summary>
    /// True for a fresh real folder, or whenever the routing question is offered. Example: demo
    /// data with an unanswered question still gives true, because the second operand alone is
    /// enough.
    /// </summary>
    public static bool ShouldOfferFirstSessionDoorways(bool isDemoData, bool hasMoneyStateData, bool offerBusinessRoutingQuestion)
        => ((!isDemoData && !hasMoneyStateData) || offerBusinessRoutingQuestion);

    /// <summary>
    /// A null household is passed straight through to the data layer's demo loader and its link
    /// refusal check.
    /// </summary>
    public IActionResult OnPostLoadDemo(string? household = null)
    {
        // The progress object is shared with the transition so the failure message can describe
        // how far the transition got.
        var progress = new DataFolderTransitionProgress();
        DataFolderTransitionResult<DemoLoadResult> transition;
        try
        {
            // A safety backup is taken only when the folder already holds user data, so loading
            // over an empty folder creates no pre-demo- snapshot.
            transition = _backup.RunDataFolderTransition(
                safetyBackupPrefix: "pre-demo-",
                shouldCreateSafetyBackup: () => _data.HasUserData(),
                transition: () => _data.LoadDemoIntoDataFolder(household),
                progress: progress,
                // Coordinate-driven, NOT exception-driven: the refusal must fire before the
                // "preparing" wording is baked into the write gate, and before anything is
                // captured or snapshotted.
                refuseBeforeSnapshot: () => _data.RefuseDemoLoadOverLinks(household));
        }
        catch (BackupPathNotRepresentableException ex)
        {
            // This catch must stay ahead of the general one. It gives a specific message when the
            // snapshot could not be written because of the data-folder name.
            _log.LogWarning(ex, "Protected setup demo snapshot refused a data-folder name");
            FlashMessage = "⚠ " + ExampleHouseholdTransitionCopy.SnapshotPathNotRepresentable(ex, clearing: false);
            return RedirectToPage();
        }
        catch (Exception ex)
        {
            // Any other failure during the guarded transition ends here, and the message built
            // from progress reports it.
            _log.LogWarning(ex, "Protected setup demo transition failed");
            FlashMessage = "⚠ " + ExampleHouseholdTransitionCopy.LoadFailed(
                progress,
                "We couldn't protect your current folder first, so the example household was not loaded. Check the data folder's free space and permissions, then try again.");
            return RedirectToPage();
        }

        // The backup note is appended whether or not the load succeeded, so the user learns about
        // any snapshot that was taken.
        var backupNote = ExampleHouseholdTransitionCopy.LoadBackupNote(transition.SafetyBackup);
        var requestedResult = transition.Result;
        // The permissions hint is added only to failures that changed something. A refusal that
        // left the folder untouched carries just its own message.
        FlashMessage = requestedResult.Success
            ? requestedResult.Message + " Refresh any open page to see the example household." + backupNote
            : "⚠ " + requestedResult.Message + backupNote + (
                requestedResult.ChangedNothing
                    ? ""
                    : " Check your data folder permissions.");
        if (!requestedResult.Success)
            return RedirectToPage();

        // After a successful load the user goes to the dashboard. Every failure stays on Setup
        // with the flash message.
        return RedirectToPage("/Index");
    }

    public async Task<IActionResult> OnPostClearDemoAsync()
    {
        // Refuses early when the folder is not example data, before any backup or transition
        // starts.
        if (!_data.IsDemoData())
        {
            FlashMessage = "⚠ Nothing to clear — this folder isn't example data.";
            return RedirectToPage();
        }

        var progress = new DataFolderTransitionProgress();
        DataFolderTransitionResult<DemoClearResult> transition;
        try
        {
            // Unlike the load, the backup decision ignores the folder's contents. The refusal
            // check still runs before any snapshot.
            transition = _backup.RunDataFolderTransition(
                safetyBackupPrefix: "pre-clear-",
                // Always treat the folder as holding data so the coordinator takes its safety
                // snapshot, even if a manual edit removed a demo marker and the clear would
                // touch real money.
                shouldCreateSafetyBackup: () => true,
                transition: () => _data.ClearDemoData(),
                progress: progress,
                refuseBeforeSnapshot: () => _data.RefuseDemoClear());
        }
        catch (BackupPathNotRepresentableException ex)
        {
            // Same split as in the load handler, but clearing: true selects the clear-specific
            // wording.
            _log.LogWarning(ex, "Protected setup clear-demo snapshot refused a data-folder name");
            FlashMessage = "⚠ " + ExampleHouseholdTransitionCopy.SnapshotPathNotRepresentable(ex, clearing: true);
            return RedirectToPage();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Protected setup clear-demo transition failed");
            // Reached when the transition throws for any other reason. The fixed sentence tells
            // the user nothing was deleted.
            FlashMessage = "⚠ " + ExampleHouseholdTransitionCopy.ClearFailed(
                progress,
                "We couldn't take a safety backup first, so nothing was deleted. Wait for any other BrimeMex window to finish, check the data folder's free space and permissions, then try again.");
            return RedirectToPage();
        }

        var result = transition.Result;
        // Combines the safety-backup note with a sentence about links left out of the backup that
        // the clear named, if it named one.
        var backupNote =
            ExampleHouseholdTransitionCopy.ClearBackupNote(transition.SafetyBackup)
            + BackupService.LinksLeftOutSentence(
                result.PreDemoBackupNamed, _backup.LinksLeftOutBy(result.PreDemoBackupNamed));

        FlashMessage = result.Success ? result.Message + backupNote : "⚠ " + result.Message + backupNote;
        // A failed clear stops here, and staged captures are not touched.
        if (!result.Success)
            return RedirectToPage();

        // Now that the folder no longer holds example data, promote any staged captures once
        // so the review cue shows up without another export. Only after legal acceptance.
        var pendingReviewCount = 0;
        if (_acceptance.IsCurrentlyAccepted)
        {
            try
            {
                // Promotion runs at most once per clear. Its count decides where the user lands.
                var drain = await _staging.DrainAsync(_importer);
                pendingReviewCount = drain.NeedsReview;
                // Logs only when something actually moved. A drain that only cleaned orphans, with
                // every other count zero, writes nothing.
                if (drain.Drained > 0 || drain.NeedsReview > 0 || drain.Failed > 0 || drain.Expired > 0)
                {
                    _log.LogInformation(
                        "ExtensionImportStaging review promotion post-clear-demo: needs_review={NeedsReview} failed={Failed} expired={Expired} orphans_cleaned={Orphans}",
                        drain.NeedsReview, drain.Failed, drain.Expired, drain.OrphansCleaned);
                }
            }
            catch (Exception ex)
            {
                // A drain failure is logged but not rethrown, because the clear has already
                // succeeded. pendingReviewCount stays 0 and the user returns to Setup.
                _log.LogError(ex, "ExtensionImportStaging.DrainAsync threw post-clear-demo; staged captures remain for next try");
            }
        }

        // Example: a drain reporting 3 captures needing review sends the user to
        // /Import?extensionReviewCount=3#downloads.
        if (pendingReviewCount > 0)
            return Redirect($"/Import?extensionReviewCount={pendingReviewCount}#downloads");

        return RedirectToPage();
    }

    /// <summary>
    /// Accepts "yes", "no" or "later" in any case and with surrounding spaces. Anything else,
    /// including null, is rejected before any save.
    /// </summary>
    public IActionResult OnPostBusinessRoute(string? routeChoice)
    {
        // Example: " Later " becomes "later". A null value becomes "" and fails the check below.
        var choice = (routeChoice ?? "").Trim().ToLowerInvariant();
        if (choice is not ("yes" or "no" or "later"))
        {
            FlashMessage = "⚠ Choose Yes, No, or Later. You can change the answer any time.";
            return RedirectToPage();
        }

        // Exploring: saving a routing answer would leak the sandbox into real settings that
        // outlive the Explore window. No/Later goes back to the dashboard without saving;
        // Yes opens the Business page.
        if (ResolveIsExploring())
        {
            // LocalRedirect is used for the Business quick-start URL because it is a plain path
            // with a query and fragment rather than a page name.
            return choice == "yes"
                ? LocalRedirect("/Business?quickStart=true#business-quick-start")
                : RedirectToPage("/Index");
        }

        // "later" is saved as a snoozed fact rather than an answer. ResolveBusinessRoutingState
        // reads it back as "later" until the snooze date passes.
        if (choice == "later")
        {
            // Saved with Status "ask_later" and SnoozeUntil set to today plus 30 days.
            // ResolveBusinessRoutingState checks both.
            var savedLater = _basics.SaveFact(new HouseholdBasicFact
            {
                Key = BusinessRouteFactKey,
                Label = "Business owner / self-employed scope",
                Value = "Ask later",
                Detail = "The first-run business routing question is paused. Show it again from Household Basics whenever it becomes useful.",
                Source = "Setup routing answer",
                Room = "Business",
                Href = "/Business",
                Status = "ask_later",
                Confidence = "missing",
                SnoozeUntil = DateTime.Today.AddDays(30),
            });
            // SaveFact returning false means nothing was written. The message explains that the
            // answers file could not be read.
            FlashMessage = savedLater
                ? "Business setup is paused for 30 days. It does not count against Setup, and you can bring it back from Household Basics."
                : "⚠ Household Basics couldn't be saved: the file that keeps your answers (household-basics.json) can't be read, so nothing was changed and the file was left as it is. To start fresh, move that file out of your data folder; to get your answers back, copy the file out of a backup.";
            return RedirectToPage();
        }

        var yes = choice == "yes";
        // Yes and No share one fact shape with Status "active". Only the Value and Detail text
        // differ, and ResolveBusinessRoutingState later tells them apart by the Value wording.
        var saved = _basics.SaveFact(new HouseholdBasicFact
        {
            Key = BusinessRouteFactKey,
            Label = "Business owner / self-employed scope",
            Value = yes ? "Business room applies" : "Does not apply right now",
            Detail = yes
                ? "Confirmed in Setup: this household has freelance, 1099, or side-business income."
                : "Confirmed in Setup: freelance, 1099, or side-business records do not apply right now.",
            Source = "Setup routing answer",
            Room = "Business",
            Href = "/Business",
            Status = "active",
            Confidence = "confirmed",
            UpdatedAtUtc = DateTime.UtcNow,
        });
        // On a failed save, Yes does not go on to the Business page. Both answers stay on Setup
        // with the error.
        if (!saved)
        {
            FlashMessage = "⚠ Household Basics couldn't be saved: the file that keeps your answers (household-basics.json) can't be read, so nothing was changed and the file was left as it is. To start fresh, move that file out of your data folder; to get your answers back, copy the file out of a backup.";
            return RedirectToPage();
        }
        // A saved Yes goes straight to the Business quick start with no flash message.
        if (yes)
            return LocalRedirect("/Business?quickStart=true#business-quick-start");

        FlashMessage = "Business prompts can stay quiet for now. The answer remains visible and reversible in Household Basics.";
        return RedirectToPage();
    }

    /// <summary>
    /// Clears the saved fact so OnGet sees "unanswered" again, provided the folder is not demo
    /// data, and offers the question once more.
    /// </summary>
    public IActionResult OnPostResetBusinessRoute()
    {
        // Exploring: there is no stored answer to reset — it never saves — so the response
        // is the same message a real reset gets.
        if (!ResolveIsExploring() && !_basics.ClearFact(BusinessRouteFactKey))
        {
            // Reached only when not exploring and ClearFact reported failure.
            FlashMessage = "⚠ Household Basics couldn't be saved: the file that keeps your answers (household-basics.json) can't be read, so nothing was changed and the file was left as it is. To start fresh, move that file out of your data folder; to get your answers back, copy the file out of a backup.";
            return RedirectToPage();
        }
        // Exploring skips ClearFact because of the short-circuit above, so it always lands here.
        FlashMessage = "Business routing is open again. Choose the answer that fits now.";
        return RedirectToPage();
    }

    /// <summary>
    /// Looks up ExploreModeService from the request services. Defaults to real, matching
    /// ExploreModeService.IsExploring.
    /// </summary>
    private bool ResolveIsExploring()
    {
        // Resolved per request from RequestServices rather than injected. A missing context or an
        // unregistered service leaves explore null.
        var explore = PageContext?.HttpContext?.RequestServices?.GetService(typeof(ExploreModeService)) as ExploreModeService;
        // With no service available the page behaves as real, non-exploring mode.
        return explore != null && explore.IsExploring;
    }

    /// <summary>
    /// Builds all view state for one render. Demo and explore flags are read first, because
    /// OfferBusinessRoutingQuestion and the doorway properties depend on them.
    /// </summary>
    public void OnGet()
    {
        IsDemoData = _data.IsDemoData();
        IsExploring = ResolveIsExploring();
        CurrentDemoId = _data.CurrentDemoHouseholdId();
        // The demo source only has to be findable. No household id is checked.
        DemoSourceAvailable = _data.FindDemoSourceFolder() != null;
        PathChoices = SetupPathChoices.Build(new SetupPathChoiceInput(DemoSourceAvailable));

        var partners = _data.LoadPartners();
        var totals = _data.GetAccountsSummary();
        var creditCardSummary = _data.GetCreditCardSummary();
        var hasTransactions = _data.LoadTransactions().Count > 0;
        // Combines account totals, card summary and whether any transaction exists. This matches
        // the dashboard's test named in the property comment.
        HasMoneyStateData = HouseholdDataPresence.HasAnyData(totals, creditCardSummary, hasTransactions);

        // The snapshot supplies the fact used for the answer itself.
        var snapshot = _basics.GetSnapshot().Facts;
        var storedBusinessFact = snapshot.FirstOrDefault(f =>
            string.Equals(f.Key, BusinessRouteFactKey, StringComparison.OrdinalIgnoreCase));
        // The raw stored profile supplies the fact whose status and snooze date decide the "later"
        // state. It is passed as the second argument below.
        var rawBusinessFact = _basics.LoadProfile()
            .Facts.FirstOrDefault(f => string.Equals(f.Key, BusinessRouteFactKey, StringComparison.OrdinalIgnoreCase));
        BusinessRoutingState = ResolveBusinessRoutingState(storedBusinessFact, rawBusinessFact);
        // Exploring always offers the question. Otherwise it shows only in a real folder whose
        // state is still "unanswered".
        OfferBusinessRoutingQuestion = IsExploring || (!IsDemoData && string.Equals(BusinessRoutingState, "unanswered", StringComparison.Ordinal));
        // Liquid accounts are rows whose Type starts with "Liquid", minus types DataService treats
        // as restricted liquid. A missing Type counts as empty and matches nothing.
        var liquids = totals.Rows.Where(r => (r.GetValueOrDefault("Type") ?? "").StartsWith("Liquid", StringComparison.OrdinalIgnoreCase) && !DataService.IsRestrictedLiquid(r.GetValueOrDefault("Type"))).ToList();
        // Retirement accounts are matched only by a Type prefix of "Retirement",
        // case-insensitively.
        var iras = totals.Rows.Where(r => (r.GetValueOrDefault("Type") ?? "").StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)).ToList();
        var cards = _data.ReadCsv("credit-card-tracker.csv");
        var transfers = _data.LoadBalanceTransfers();
        var retSettings = _data.LoadRetirementInputs();
        var businessSummary = _data.GetBusinessSummary();
        var stagingDir = Path.Combine(_data.DataFolder, "imports");
        // The imports step counts ledger transactions, while HasMoneyStateData above uses
        // LoadTransactions.
        var transactionsImported = _data.LoadLedgerTransactions().Count;
        // Any CSV waiting in the data folder's imports directory marks the imports step "partial".
        // This applies only while no ledger transactions exist.
        var hasStagedExports = Directory.Exists(stagingDir) && Directory.GetFiles(stagingDir, "*.csv").Any();
        var financialSites = _data.LoadFinancialSites();

        // List order matters: NextRequiredStep and NextRefinement take the first match, and each
        // phase keeps its steps in this order. Each step is linked to a phase by its PhaseId.
        Steps = new List<SetupStep>
        {
            new SetupStep
            {
                // Label lists in CurrentState show at most three names and add an ellipsis past
                // three. Example: 4 partners gives "4 partners: A, B, C…", while 1 gives "1
                // partner: A".
                Id = "partners",
                Title = "Add household partners",
                Description = "Identify who's in the financial plan. Add yourself first, then your spouse / partner / dependents.",
                WhyThisMatters = "Every projection — retirement Monte Carlo, household cash flow, tax estimates — needs to know whose finances we're tracking. One person is fine; two if you're married, partnered, or sharing money. We use it for things like Social Security claim-age math and 'should we Roth-convert for the lower-earning partner before age 65.'",
                Status = partners.Count >= 1 ? "done" : "todo",
                CurrentState = partners.Count == 0 ? "No partners yet" : $"{partners.Count} partner{(partners.Count == 1 ? "" : "s")}: {string.Join(", ", partners.Take(3).Select(p => p.ShortName))}{(partners.Count > 3 ? "…" : "")}",
                Link = "/Partners", IsRequired = false,
                Sharpens = "household context",
                Icon = "user", PhaseId = "who",
            },
            new SetupStep
            {
                Id = "security",
                Title = "Turn on disk encryption",
                Description = "BitLocker on Windows, FileVault on Mac, or Linux disk encryption. BrimeMex cannot verify this automatically; use Help for the OS-specific steps.",
                WhyThisMatters = "Your finances live on this computer. Disk encryption reduces the biggest physical-device risk: someone taking the drive and reading files without your OS login. It does not replace a strong Windows/Mac password, and files are still readable while you are signed in.",
                Status = "todo",
                CurrentState = "Verify on your own machine — Help has starting points for Windows, Mac, and Linux.",
                Link = "/Help#security", IsRequired = false,
                Sharpens = "device safety",
                Icon = "lock", PhaseId = "safe",
            },
            new SetupStep
            {
                Id = "liquid",
                Title = "Add your bank accounts",
                Description = "Checking, savings, money market, brokerage cash. The accounts that hold day-to-day money.",
                WhyThisMatters = "These accounts hold money you can spend within a few days without penalty — checking, savings, brokerage cash — and they run your day-to-day life. We need current balances to know what your cushion really is and to watch how it changes month-to-month. A 529 or HSA counts in net worth, not here. Even one account is enough to start.",
                Status = liquids.Count >= 1 ? "done" : "todo",
                CurrentState = liquids.Count == 0 ? "No bank accounts yet" : $"{liquids.Count} account{(liquids.Count == 1 ? "" : "s")}: {string.Join(", ", liquids.Take(3).Select(r => r.GetValueOrDefault("Account Name", "?")))}{(liquids.Count > 3 ? "…" : "")}",
                Link = "/Accounts?add=account#add-account", IsRequired = true,
                Sharpens = "today's liquid picture",
                Icon = "building-bank", PhaseId = "today",
            },
            new SetupStep
            {
                Id = "retirement-accts",
                Title = "Add your retirement accounts",
                Description = "401(k), IRA, Roth, pension, SEP-IRA. Drives the retirement projection.",
                WhyThisMatters = "These are tracked separately because pulling money out before age 59½ usually costs you a 10% penalty plus taxes. Most of retirement planning is the art of arranging WHEN to pull from these without giving too much back to the IRS. We need balances to project where your nest egg is heading.",
                Status = iras.Count >= 1 ? "done" : "todo",
                CurrentState = iras.Count == 0 ? "No retirement accounts yet" : $"{iras.Count} account{(iras.Count == 1 ? "" : "s")}: {string.Join(", ", iras.Take(3).Select(r => r.GetValueOrDefault("Account Name", "?")))}{(iras.Count > 3 ? "…" : "")}",
                Link = "/Accounts?add=account#add-account", IsRequired = false,
                Sharpens = "long-term assets",
                Icon = "coin", PhaseId = "today",
            },
            new SetupStep
            {
                Id = "cards",
                Title = "Add your credit cards",
                Description = "Active credit cards with balances, limits, APRs, and promo periods.",
                WhyThisMatters = "Worth tracking even when balances are zero, because the credit limits matter — utilization (the percentage of your total credit you're using) is one of the biggest factors in your credit score. The card page also surfaces 0% balance-transfer promos, where the tracker shows the monthly payment that clears the balance before the rate resets.",
                Status = cards.Count >= 1 ? "done" : "todo",
                CurrentState = cards.Count == 0 ? "No cards yet" : $"{cards.Count} card{(cards.Count == 1 ? "" : "s")} tracked",
                Link = "/Cards", IsRequired = false,
                Sharpens = "card debt and utilization",
                Icon = "credit-card", PhaseId = "today",
            },
            new SetupStep
            {
                Id = "bts",
                Title = "Track balance transfers (only if you have any)",
                Description = "Active 0% APR promo balance transfers. Auto-tracks days remaining and payoff math.",
                WhyThisMatters = "Skip if you don't have any 0% balance transfers running. If you do, this page tracks promo end dates and calculates the monthly payment that would clear the balance before the interest rate resets. The tracker counts down the days to each deadline so it does not slip by.",
                Status = transfers.Count >= 1 ? "done" : "skipped",
                CurrentState = transfers.Count == 0 ? "Optional — none tracked" : $"{transfers.Count(b => b.IsActive)} active · {transfers.Count} total",
                Link = "/BalanceTransfers", IsRequired = false,
                Sharpens = "promo deadlines",
                Icon = "refresh", PhaseId = "today",
            },
            new SetupStep
            {
                Id = "retirement-goal",
                Title = "Set your retirement target",
                Description = "Annual spending target, return/inflation assumptions, Social Security expectations. Drives the Monte Carlo projection.",
                WhyThisMatters = "This is the annual spending target the retirement model tests against across thousands of possible market futures. You do not need a perfect number on day one; use $80k/yr as a placeholder if you have no idea, then refine it when your assumptions are clearer.",
                Status = retSettings.AnnualSpendingToday > 0 ? "done" : "todo",
                CurrentState = retSettings.AnnualSpendingToday > 0 ? $"Target: {retSettings.AnnualSpendingToday:C0}/yr in today's $ · {retSettings.PreRetReturn:0.#}% / {retSettings.Inflation:0.#}% returns/inflation" : "No target set",
                Link = "/Retirement", IsRequired = false,
                Sharpens = "retirement scenarios",
                Icon = "target", PhaseId = "going",
            },
            new SetupStep
            {
                Id = "imports",
                Title = "Bring in your transaction history",
                Description = "Use the guided Import flow: it asks two quick questions, then auto-detects the format from your bank or budget tool (Chase, Bank of America, Simplifi, Monarch, Mint, Quicken, etc.) and walks you through the column mapping. Powers the spending and cash-flow pages.",
                WhyThisMatters = "Transactions turn balances into context: where money goes, what's recurring, and what's unusual. Even one month of history makes Spending and Cash Flow more useful. The Import page handles plain exports from many banks and budget tools; the browser extension can help capture supported downloads when you choose to use it.",
                Status = transactionsImported > 0 ? "done" : hasStagedExports ? "partial" : "todo",
                CurrentState = transactionsImported <= 0
                    ? "No transactions are saved yet. Open Import to review any waiting files."
                    : $"{transactionsImported:N0} transaction{(transactionsImported == 1 ? "" : "s")} on file ✓",
                Link = "/Import", IsRequired = false,
                Sharpens = "spending and cash-flow context",
                Icon = "download", PhaseId = "history",
            },
            new SetupStep
            {
                Id = "financial-sites",
                Title = "Save your financial site shortcuts",
                Description = "Keep login links, username hints, MFA reminders, and CSV-export crumbs in one local checklist. Passwords stay in your browser or password manager.",
                WhyThisMatters = "Most banks still make you export the file yourself. This gives that monthly ritual a home: open the right site, remember which username you use, find the CSV export path, then bring the file into Import. BrimeMex never asks for bank passwords.",
                Status = financialSites.Count >= 1 ? "done" : "todo",
                CurrentState = financialSites.Count == 0
                    ? "No sites saved yet"
                    : $"{financialSites.Count} site{(financialSites.Count == 1 ? "" : "s")}: {string.Join(", ", financialSites.Take(3).Select(s => s.Name))}{(financialSites.Count > 3 ? "…" : "")}",
                Link = "/FinancialSites", IsRequired = false,
                Sharpens = "your import routine",
                Icon = "bookmark", PhaseId = "history",
            },
            // Lowest priority — most BrimeMex users are households, not
            // businesses. Optional and explicitly skippable from the start.
            // Once the user adds even one business account, mark as done.
            new SetupStep
            {
                Id = "business",
                Title = "Set up business entity (only if you have one)",
                Description = "Track a business: accounts, recurring revenue/expenses, monthly P&L. Skip if not applicable.",
                WhyThisMatters = "Skip if you're salary-only. If you have a business, LLC, sole proprietorship, or freelance income, this tracks it separately from household money so we can build a year-end Schedule C tax pack and project quarterly estimated tax payments. Worth setting up even if your business is small.",
                Status = businessSummary.Accounts.Count >= 1 ? "done" : "skipped",
                CurrentState = businessSummary.Accounts.Count == 0
                    ? "Optional — skip if no business"
                    : $"{businessSummary.Accounts.Count} account{(businessSummary.Accounts.Count == 1 ? "" : "s")} · {businessSummary.RecurringNet:C0}/mo net recurring",
                Link = "/Business", IsRequired = false,
                Sharpens = "business and tax context", Icon = "briefcase", PhaseId = "history",
            },
        };

        // Phase ids here must match the PhaseId values on the steps above. A step with an
        // unmatched PhaseId appears in no phase.
        Phases = new List<SetupPhase>
        {
            new SetupPhase { Id = "who", Title = "First: who's in this plan?", Intro = "We start here because every other number — retirement projections, cash flow, tax estimates — depends on knowing whose finances we're tracking. Just you, or you and a partner." },
            new SetupPhase { Id = "safe", Title = "Lock the doors before unpacking", Intro = "Before you put real financial data on this machine, check the protection around the machine itself. Disk encryption reduces the biggest stolen-device risk, but it is still your OS setting to verify." },
            new SetupPhase { Id = "today", Title = "Tell us where you stand today", Intro = "Start with a snapshot of your accounts — what you own and what you owe. One bank account is enough to begin, and every value can be edited later." },
            new SetupPhase { Id = "going", Title = "Point at where you'd like to be heading", Intro = "A target gives the rest of the app something to compare against. If you have no idea, use a placeholder — half of getting somewhere is just naming a direction." },
            new SetupPhase { Id = "history", Title = "Fill in the past so the charts have something to draw", Intro = "Optional but high-payoff. With transaction history, the dashboard goes from 'snapshot of balances' to 'what's actually happening with your money.' If you're using Simplifi, Monarch, or Mint right now, export and drop the file in — we'll read it." },
        };

        // Fills each phase from the finished Steps list, so phases and the counters read the same
        // step objects.
        foreach (var phase in Phases)
            phase.Steps = Steps.Where(s => s.PhaseId == phase.Id).ToList();
    }

    /// <summary>
    /// Turns the stored routing fact into one of four states. A snooze or ignore on the raw stored
    /// fact wins over any answer on the visible fact.
    /// </summary>
    internal static string ResolveBusinessRoutingState(HouseholdBasicFact? visibleFact, HouseholdBasicFact? storedFact)
    {
        // "ignored" means "later" with no date check at all.
        if (storedFact != null && string.Equals(storedFact.Status, "ignored", StringComparison.OrdinalIgnoreCase))
            return "later";
        if (storedFact != null && string.Equals(storedFact.Status, "ask_later", StringComparison.OrdinalIgnoreCase))
        {
            // An "ask_later" fact with no snooze date stays "later" indefinitely. Example: snoozed
            // until today plus 30 days stays "later" for that month. Once today reaches that date,
            // the check falls through to the visible fact.
            if (!storedFact.SnoozeUntil.HasValue || storedFact.SnoozeUntil.Value.Date > DateTime.Today)
                return "later";
        }

        // No visible fact, or one flagged missing, means the question was never answered.
        if (visibleFact == null || visibleFact.IsMissing)
            return "unanswered";

        var value = visibleFact.Value ?? "";
        // Any non-missing value that neither contains "Does not apply" nor starts with "No "
        // counts as yes. Example: "Business room applies" gives "yes".
        if (!value.Contains("Does not apply", StringComparison.OrdinalIgnoreCase) &&
            !value.StartsWith("No ", StringComparison.OrdinalIgnoreCase))
            return "yes";

        // Example: "Does not apply right now", the value saved for a No answer, ends here as "no".
        return "no";
    }
}
