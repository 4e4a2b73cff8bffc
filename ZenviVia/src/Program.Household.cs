/*
 * Registers and starts the household side of the app on top of DataService. At registration time
 * it reads the saved port and runs the one-time legacy migration under the data-folder write
 * lease. It registers the licence, household and background services as singletons, with several
 * interfaces resolving to the same concrete instance. After the app is built, it recovers an
 * interrupted account-source change and may make a startup backup. It then installs the request
 * gates in a fixed order and maps the local JSON API. Apart from the upload endpoints, which do
 * their own caller check, each endpoint is limited to first-party origins.
 */
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia;

/// <summary>
/// The half of the start that stands on DataService: the household's services, the background work,
/// the gates in the order the code implies, the startup recovery and backup, and the local API. Its
/// partial methods are declared in Program.cs, so the start runs without them until this file builds.
/// </summary>
public partial class Program
{
    /// <summary>
    /// Reads the preferences file directly because services do not exist yet. The port stays as
    /// passed in when the file is missing, the property is absent or not an Int32, or reading or
    /// parsing throws one of the caught exceptions. A saved value is passed through
    /// AppPortRange.Sanitize before it replaces the port.
    /// </summary>
    static partial void PreferredPortFromPreferences(string dataFolder, ref int port)
    {
        try
        {
            var prefsPath = Path.Combine(dataFolder, "app-preferences.json");
            if (!File.Exists(prefsPath)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(prefsPath));
            if (doc.RootElement.TryGetProperty(nameof(AppPreferences.AppPort), out var value) && value.TryGetInt32(out var saved))
                port = AppPortRange.Sanitize(saved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
    }

    static partial void AddHouseholdServices(WebApplicationBuilder builder, string dataFolder)
    {
        var config = builder.Configuration;
        var services = builder.Services;

        // The activation gate is on in every environment: no environment name, variable or setting
        // turns it off, so the explore trial (example data) is the only way in without a licence.
        const bool activationGateEnabled = true;
        // The explore decision is made once, here, and stored in configuration as
        // ExploreActiveAtStartup so later readers see a plain flag.
        if (ExploreModeService.ShouldResumeAtStartup(config, activationGateEnabled))
            config["ExploreActiveAtStartup"] = "true";

        // The legacy one-file migration runs once, here, while this process holds the data-folder
        // write lease; its result is the singleton LegacyMigrationRecoveryGate reads.
        MigrationResult migration;
        // The lease covers only the migration call and is released when the using block ends,
        // before any service is registered.
        using (DataService.AcquireDataWriteLeaseFor(dataFolder))
            migration = new SchemaMigration(dataFolder).RunIfNeeded();
        Console.WriteLine("BrimeMex data folder " + dataFolder + ": " + migration);

        services.AddHttpContextAccessor();
        services.AddSingleton<DataService>();
        // The already-built instance is registered, so the gate holds this process's migration
        // result rather than running the migration again.
        services.AddSingleton(new LegacyMigrationRecoveryGate(migration));

        // Licence, activation and legal acceptance.
        services.AddSingleton<LicenseService>();
        services.AddSingleton<DeviceFingerprintService>();
        services.AddSingleton<ActivationService>();
        // These factories resolve the ActivationService singleton, so both interfaces share one
        // instance and its state instead of getting a second activation service.
        services.AddSingleton<IBusinessEntitlement>(sp => sp.GetRequiredService<ActivationService>());
        services.AddSingleton<IMobileSyncActivationContext>(sp => sp.GetRequiredService<ActivationService>());
        services.AddSingleton<LegalAcceptanceService>();
        // This is built by a factory because the gateEnabled flag is a plain value that the
        // container cannot supply.
        services.AddSingleton(sp => new ExploreModeService(
            sp.GetRequiredService<LicenseService>(), sp.GetRequiredService<DataService>(), gateEnabled: activationGateEnabled));
        services.AddSingleton<BillingService>();

        // The household's own services.
        services.AddSingleton<PreferencesService>();
        services.AddSingleton<HouseholdBasicsService>();
        services.AddSingleton<LockService>();
        services.AddSingleton<AccountSourceRecoveryGate>();
        services.AddSingleton<BackupService>();
        // The interface resolves to the BackupService singleton, so both names reach the same
        // instance.
        services.AddSingleton<IBackupService>(sp => sp.GetRequiredService<BackupService>());
        services.AddSingleton<UnfinishedChangeSetAside>();
        services.AddSingleton<SchemaStateService>();
        services.AddSingleton<GlideKeyStore>();
        services.AddSingleton<CategorizationService>();
        services.AddSingleton<GlideService>();
        services.AddSingleton<DownloadsWatcherService>();
        services.AddSingleton<PriceFetchService>();
        services.AddSingleton<InvoiceService>();
        services.AddSingleton<InvoiceEmailDraftService>();
        services.AddSingleton<AdvisorPacketPdfService>();
        services.AddSingleton<RecoveryKeySetupService>();
        services.AddSingleton<ExtensionImportService>();
        services.AddSingleton<ExtensionImportStaging>();
        services.AddSingleton<CapturedPdfQueueService>();
        services.AddSingleton<IReceiptCheckFileSystem, ReceiptCheckFileSystem>();
        services.AddSingleton<ReceiptCheckService>();
        services.AddSingleton<BusinessReportService>();
        services.AddSingleton<AllDataExportService>();
        services.AddSingleton<BiggestLeverService>();
        services.AddSingleton<BtPayoffSimulator>();
        // The phone continuity key custodian and review inbox (PhoneContinuityRegistration).
        services.AddPhoneContinuityUserFiles();

        // Background work.
        services.AddSingleton<WeeklyDigestNotifier>();
        // The hosted service is the same singleton instance, so anything that injects
        // WeeklyDigestNotifier talks to the instance that is running in the background.
        services.AddHostedService(sp => sp.GetRequiredService<WeeklyDigestNotifier>());
        services.AddHostedService<DesktopBillReminder>();
        services.AddHostedService<ActivationReverifyService>();

    }

    /// <summary>Recovery of an interrupted account-source change runs after DataService is built and before any request is served.</summary>
    static partial void PrepareHousehold(WebApplication app)
    {
        // Resolving DataService here constructs it, so the recovery runs against the live data
        // service before any request is served. The backup comes after the recovery.
        var data = app.Services.GetRequiredService<DataService>();
        var recovery = StartupAccountSourceRecovery.Run(
            app.Services.GetRequiredService<AccountSourceRecoveryGate>(), data, app.Logger);
        app.Logger.LogInformation("Startup account-source recovery: {Result}", recovery);
        RunStartupBackupIfDue(app);
    }

    /// <summary>The gates, most restrictive first; each lets through what the ones after it need.</summary>
    static partial void UseHouseholdGates(WebApplication app)
    {
        // Middleware runs in registration order, so this order sets which gate answers first. The
        // legacy-migration gate comes before activation, acceptance, account-source recovery,
        // unlock, lock and the business tier.
        app.UseMiddleware<LegacyMigrationRecoveryGateMiddleware>();
        app.UseMiddleware<ActivationGateMiddleware>();
        app.UseMiddleware<AcceptanceGateMiddleware>();
        app.UseMiddleware<AccountSourceRecoveryGateMiddleware>();
        app.UseMiddleware<DataUnlockGateMiddleware>();
        // The lock gate is added only when LockService.GateEnabled allows it for this environment.
        // Otherwise requests pass from the unlock gate straight to the business-tier gate.
        if (LockService.GateEnabled(app.Environment))
            app.UseMiddleware<LockGateMiddleware>();
        app.UseMiddleware<BusinessTierGateMiddleware>();
    }

    /// <summary>The startup backup the preferences ask for, at most once every AutoBackupMinHoursBetween hours.</summary>
    private static void RunStartupBackupIfDue(WebApplication app)
    {
        try
        {
            // The backup is skipped when the preference is off. Otherwise the first auto backup
            // that ListBackups returns is treated as the newest. With AutoBackupMinHoursBetween at
            // 24, a backup 10 hours old skips this start and one 30 hours old leads to a new one.
            // A negative setting is clamped to 0, so a backup is made on every start unless one
            // claims a future time.
            var prefs = app.Services.GetRequiredService<PreferencesService>().Get();
            if (!prefs.AutoBackupOnStartup) return;
            var backup = app.Services.GetRequiredService<BackupService>();
            var newest = backup.ListBackups().FirstOrDefault(b => b.IsAutoBackup);
            if (newest is not null && DateTime.Now - newest.CreatedAt < TimeSpan.FromHours(Math.Max(0, prefs.AutoBackupMinHoursBetween)))
                return;
            var made = backup.CreateBackup("auto-backup-");
            app.Logger.LogInformation("Startup backup {File}", made.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only I/O, access and invalid-operation failures are logged and passed over, so
            // startup goes on without a backup. Any other exception reaches PrepareHousehold.
            app.Logger.LogWarning(ex, "The startup backup was not made");
        }
    }

    /// <summary>The local API the pages, the browser extension and the desktop shell call.</summary>
    static partial void MapHouseholdApi(WebApplication app)
    {
        // Reports whether the legacy-migration gate is still blocking, so the caller can tell a
        // ready app from one that needs recovery.
        app.MapGet("/api/shell/ready", (LegacyMigrationRecoveryGate migration) =>
            Results.Ok(new { ok = true, recoveryRequired = migration.Blocking })).RequireFirstPartyOrigin();

        // Browser extension captures: staged for review, never imported straight away.
        app.MapPost("/api/import-from-extension", async (HttpRequest request, ExtensionImportStaging staging, CancellationToken ct) =>
        {
            // The caller check comes before the form is read. A request with no form, no file, or
            // an empty first file gets the same no_file answer. Only the first file is used.
            if (!LocalApiGuard.IsAllowedUploadCaller(request)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!request.HasFormContentType) return Results.BadRequest(new { ok = false, error = "no_file", message = "Nothing was saved: no file was sent." });
            var form = await request.ReadFormAsync(ct);
            var file = form.Files.FirstOrDefault();
            if (file is null || file.Length == 0) return Results.BadRequest(new { ok = false, error = "no_file", message = "Nothing was saved: no file was sent." });
            // The whole upload is copied into memory before staging. The file name is cut to its
            // last segment by Path.GetFileName. A missing or non-numeric site id becomes 0.
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            var meta = new ExtensionImportStaging.StagedMetadata
            {
                FileName = Path.GetFileName(file.FileName),
                SourceUrl = form["source_url"],
                AccountLast4 = form["account_last4"],
                DetectedFormat = form["detected_format"],
                RequestUrl = form["request_url"],
                PageTitle = form["page_title"],
                PrivateRefreshIntentId = form["private_refresh_intent_id"],
                PrivateRefreshFinancialSiteId = int.TryParse(form["private_refresh_financial_site_id"], out var siteId) ? siteId : 0,
                PrivateRefreshSiteName = form["private_refresh_site_name"],
                PrivateRefreshInstitutionId = form["private_refresh_institution_id"],
                PrivateRefreshCaptureEvidence = form["private_refresh_capture_evidence"],
            };
            try
            {
                // Only the staging lock and size exceptions become JSON answers, 423 and 413. Any
                // other failure is not caught here.
                var captureId = await staging.WriteAsync(buffer.ToArray(), meta, ct);
                return Results.Ok(new { ok = true, captureId, staged = true });
            }
            catch (ExtensionStagingLockedException ex)
            {
                return Results.Json(new { ok = false, error = "data_locked", message = ex.Message }, statusCode: StatusCodes.Status423Locked);
            }
            catch (ExtensionCaptureTooLargeException ex)
            {
                return Results.Json(new { ok = false, error = "too_large", message = ex.Message }, statusCode: StatusCodes.Status413PayloadTooLarge);
            }
        });

        // PDF statements captured by the extension go to the captured-PDF queue.
        app.MapPost("/api/intake-pdf", async (HttpRequest request, DataService data, CancellationToken ct) =>
        {
            if (!LocalApiGuard.IsAllowedUploadCaller(request)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!request.HasFormContentType) return Results.BadRequest(new { ok = false, error = "no_file" });
            var form = await request.ReadFormAsync(ct);
            var file = form.Files.FirstOrDefault();
            if (file is null || file.Length == 0) return Results.BadRequest(new { ok = false, error = "no_file" });
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            // A missing source_url becomes "". BankHostname is filled only when that text parses
            // as an absolute URI, and is "" otherwise.
            var sourceUrl = (string?)form["source_url"] ?? "";
            try
            {
                var stored = data.SaveCapturedPdf(buffer.ToArray(), new CapturedPdfCapture
                {
                    OriginalFileName = Path.GetFileName(file.FileName),
                    SourceUrl = sourceUrl,
                    BankHostname = Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) ? uri.Host : "",
                    PrivateRefreshIntentId = form["private_refresh_intent_id"],
                    PrivateRefreshFinancialSiteId = int.TryParse(form["private_refresh_financial_site_id"], out var siteId) ? siteId : 0,
                    PrivateRefreshSiteName = form["private_refresh_site_name"],
                    PrivateRefreshInstitutionId = form["private_refresh_institution_id"],
                    PrivateRefreshCaptureEvidence = form["private_refresh_capture_evidence"],
                    CapturedVia = "extension",
                });
                return Results.Ok(new { ok = true, fileName = stored });
            }
            catch (CapturedPdfLockedException ex)
            {
                return Results.Json(new { ok = false, error = "data_locked", message = ex.Message }, statusCode: StatusCodes.Status423Locked);
            }
            catch (CapturedPdfTooLargeException ex)
            {
                return Results.Json(new { ok = false, error = "too_large", message = ex.Message }, statusCode: StatusCodes.Status413PayloadTooLarge);
            }
        });

        // AI categorization: the server does the suggesting; applying, rules and categories are local.
        app.MapGet("/api/categorize-usage", async (CategorizationService cat, CancellationToken ct) =>
        {
            // The categorization service decides both the body and the status code, and the
            // endpoint passes them through unchanged.
            var answer = await cat.UsageAsync(ct);
            return Results.Json(answer.Body, statusCode: answer.Status);
        }).RequireFirstPartyOrigin();
        app.MapPost("/api/categorize/suggest", async (ZenviVia.Models.CategorizeSuggestRequest request, CategorizationService cat, CancellationToken ct) =>
        {
            var answer = await cat.SuggestAsync(request, ct);
            return Results.Json(answer.Body, statusCode: answer.Status);
        }).RequireFirstPartyOrigin();
        app.MapPost("/api/categorize/apply", (ZenviVia.Models.CategorizeApplyRequest request, DataService data) =>
        {
            // Updates with a non-positive transaction or category id are dropped. For duplicates
            // of one transaction the last update wins, and a missing source becomes "ai". For
            // example, (5→3) then (5→7) writes category 7 to transaction 5.
            var updates = (request.Updates ?? new())
                .Where(u => u.TransactionId > 0 && u.CategoryId > 0)
                .GroupBy(u => u.TransactionId)
                .ToDictionary(g => g.Key, g => (g.Last().CategoryId, g.Last().Source ?? "ai"));
            return Results.Ok(new { ok = true, updated = data.UpdateLedgerTransactionCategoriesDetailed(updates) });
        }).RequireFirstPartyOrigin();
        app.MapPost("/api/categorize/sweep-rules", (DataService data) =>
        {
            // The middle count of the sweep result is discarded; the response gives only the
            // scanned and categorized counts.
            var (scanned, _, categorized) = data.SweepRulesOverUncategorized();
            return Results.Ok(new { ok = true, updated = categorized, scanned });
        }).RequireFirstPartyOrigin();
        app.MapPost("/api/categories/add", (ZenviVia.Models.CategoryAddRequest request, DataService data) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest(new { ok = false, error = "invalid_category_names" });
            try
            {
                // A missing IsIncome is treated as false. An existing category is reported through
                // alreadyExisted, and a name collision becomes 409.
                var added = data.AppendCategory(request.Name, request.IsIncome ?? false);
                return Results.Ok(new { ok = true, id = added.CategoryId, name = added.Name, alreadyExisted = added.AlreadyExisted });
            }
            catch (CategoryNameCollisionException)
            {
                return Results.Json(new { ok = false, error = "category_name_collision" }, statusCode: StatusCodes.Status409Conflict);
            }
        }).RequireFirstPartyOrigin();
        app.MapPost("/api/categorize/by-payee", (ZenviVia.Models.CategorizeByPayeeRequest request, DataService data) =>
        {
            if (string.IsNullOrWhiteSpace(request.Pattern) || request.CategoryId <= 0)
                return Results.BadRequest(new { ok = false, error = "invalid_request" });
            // The payee rule is saved only when the pattern matched at least one transaction.
            var written = data.CategorizeByPayeePattern(request.Pattern, request.CategoryId);
            if (written > 0) data.UpsertPayeeRule(request.Pattern, request.CategoryId);
            return Results.Ok(new { ok = true, updated = written });
        }).RequireFirstPartyOrigin();
        app.MapPost("/api/categorize/payee-rename/add", (ZenviVia.Models.PayeeRenameAddRequest request, DataService data) =>
        {
            if (string.IsNullOrWhiteSpace(request.Pattern) || string.IsNullOrWhiteSpace(request.DisplayName))
                return Results.BadRequest(new { ok = false, error = "invalid_request" });
            return Results.Ok(new { ok = data.UpsertPayeeRename(request.Pattern, request.DisplayName) });
        }).RequireFirstPartyOrigin();

        // A business report as CSV: ?report=profit-loss (or another report key) for a year, or a from/to span.
        app.MapGet("/api/business/reports/export", (string? report, int? year, DateTime? from, DateTime? to, BusinessReportService reports) =>
        {
            // The from/to span is used only when both are given and from is not after to.
            // Otherwise the report covers the given year, or the current year when none is given.
            var period = from is { } start && to is { } end && start <= end
                ? new BusinessReportPeriod(start.Date, end.Date)
                : BusinessReportPeriod.ForYear(year ?? DateTime.Today.Year);
            // A missing report key is sent as "". BuildCsv returns null for a key it does not
            // know, and that becomes 404 unknown_report.
            var csv = reports.BuildCsv(report ?? "", period);
            return csv is null
                ? Results.NotFound(new { ok = false, error = "unknown_report" })
                : Results.File(System.Text.Encoding.UTF8.GetBytes(csv.Content), "text/csv", csv.FileName);
        }).RequireFirstPartyOrigin();

        app.MapPost("/api/glide/ask", async (ZenviVia.Models.GlideAskRequest request, GlideService glide, CancellationToken ct) =>
        {
            var answer = await glide.AskAsync(request, ct);
            return Results.Json(answer.Body, statusCode: answer.Status);
        }).RequireFirstPartyOrigin();

        // Transaction splits: save the allocation lines, or unsplit.
        app.MapPut("/api/transactions/{id:int}/splits", (int id, ZenviVia.Models.SplitsSaveRequest request, DataService data) =>
        {
            // The id in the route must equal the id in the body, or nothing is saved.
            if (request.TransactionId != id) return Results.BadRequest(new { ok = false, error = "transaction_mismatch" });
            // A missing Splits list saves no lines. Each line gets "" for missing notes and false
            // for a missing business flag.
            var lines = (request.Splits ?? new()).Select(s => (s.CategoryId, s.Amount, s.Notes ?? "", s.Business ?? false));
            return Results.Ok(new { ok = true, saved = data.SaveSplitsForTransaction(id, lines) });
        }).RequireFirstPartyOrigin();
        // Removes every split of the transaction and returns what DeleteAllSplitsForTransaction
        // reports.
        app.MapDelete("/api/transactions/{id:int}/splits", (int id, DataService data) =>
            Results.Ok(new { ok = true, removed = data.DeleteAllSplitsForTransaction(id) })).RequireFirstPartyOrigin();
    }
}
