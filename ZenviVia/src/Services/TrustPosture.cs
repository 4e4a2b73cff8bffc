/*
 * Builds the trust summary shown to the user from a single pre-gathered input record: one card per
 * concern (data folder, encryption, backups, app lock, license, tax tables, network catalog), each
 * carrying a key, kicker, title, detail text, link, action label, tone and short status text.
 * Build calls every card builder in a fixed order, rolls the card tones up into one overall tone
 * with a matching headline and summary, and copies every card that is not Good into an attention
 * list. The builders share no state and read only the input, so the same input always yields the
 * same snapshot. In a partner-scoped session every card comes out Good, so that snapshot's overall
 * tone is Good and its attention list is empty.
 */
namespace ZenviVia.Services;

/// <summary>
/// TrustPosture — the app's inspectable "where your data lives and what is protected"
/// surface: the person should be able to see whether their data folder is local,
/// protected, backed up, locked, and using current tax tables without getting
/// exiled to a separate help page.
/// </summary>
public static class TrustPosture
{
    /// <summary>
    /// Tone values stored on each card and on the snapshot; the roll-up and the attention filter
    /// compare tones by exact string equality against these three constants.
    /// </summary>
    public const string Good = "good";
    public const string Watch = "watch";
    public const string NeedsReview = "needs-review";
    /// <summary>
    /// Runs all seven card builders against the same input, then derives the overall tone,
    /// headline, summary and attention list from the finished cards, so the roll-up always reflects
    /// every card.
    /// </summary>
    public static TrustPostureSnapshot Build(TrustPostureInput input)
    {
        // List order is display order, and the attention list below keeps the same order because
        // it filters this list without re-sorting.
        var cards = new List<TrustPostureCard>
        {
            BuildDataLocation(input),
            BuildEncryption(input),
            BuildBackup(input),
            BuildAppLock(input),
            BuildLicense(input),
            BuildTaxRules(input),
            BuildCloudCatalog(input)
        };

        // Worst tone wins: a single NeedsReview card makes the whole snapshot NeedsReview;
        // otherwise a single Watch card makes it Watch; only all-Good cards give Good.
        string tone = cards.Any(c => c.Tone == NeedsReview) ? NeedsReview
            : cards.Any(c => c.Tone == Watch) ? Watch
            : Good;

        // Headline for the overall tone; any tone other than the two named ones falls to the
        // steady wording.
        string label = tone switch
        {
            NeedsReview => "A few protections need attention.",
            Watch => "Your local setup is mostly steady.",
            _ => "Your local setup looks steady."
        };

        string summary = tone switch
        {
            NeedsReview => "BrimeMex found at least one protection or maintenance item worth handling before you rely heavily on today's read.",
            Watch => "The core local-first protections are visible here. A few optional settings could make this setup stronger.",
            _ => "The important local-first controls BrimeMex can inspect from this machine are in place."
        };

        // Every card whose tone is Watch or NeedsReview becomes an attention item carrying the
        // card's key, title, detail, link, action label and tone.
        var attention = cards
            .Where(c => c.Tone != Good)
            .Select(c => new TrustAttentionItem(c.Key, c.Title, c.Detail, c.Href, c.ActionLabel, c.Tone))
            .ToList();

        return new TrustPostureSnapshot(label, summary, tone, cards, attention);
    }

    /// <summary>
    /// Partner scope is checked before the folder error, so a partner session never sees the folder
    /// error or the machine path.
    /// </summary>
    private static TrustPostureCard BuildDataLocation(TrustPostureInput input)
    {
        if (input.IsPartnerScoped)
        {
            return new TrustPostureCard(
                "data-folder",
                "Data folder",
                "Financial file stays local by default",
                "This scoped view is served by the license holder's local BrimeMex app. The machine path is shown only in holder sessions.",
                "",
                "",
                Good,
                "Holder-controlled");
        }

        // A folder error made only of whitespace counts as no error and falls through to the
        // normal Good card.
        if (!string.IsNullOrWhiteSpace(input.FolderError))
        {
            return new TrustPostureCard(
                "data-folder",
                "Data folder",
                "Data folder needs attention",
                "BrimeMex couldn't read the data folder cleanly. Open Data health for the details.",
                "/DataHealth",
                "Review data health",
                NeedsReview,
                "Local files");
        }

        // The detail text here is the data folder path itself, shown only in holder sessions
        // because the partner branch returns first.
        return new TrustPostureCard(
            "data-folder",
            "Data folder",
            "Financial file stays local by default",
            input.DataFolder,
            "/DataHealth",
            "Open data health",
            Good,
            "Local files");
    }

    /// <summary>
    /// Checks run in a fixed order: partner scope, then a read error, then the locked state, and
    /// only then the configured mode, so a locked key reports Watch whatever mode is set.
    /// </summary>
    private static TrustPostureCard BuildEncryption(TrustPostureInput input)
    {
        if (input.IsPartnerScoped)
        {
            return HolderControlledCard(
                "encryption",
                "At-rest encryption",
                "Encryption is managed by the license holder",
                "This partner-scoped session can see the trust summary, but encryption controls stay with the local holder session.");
        }

        // An unreadable encryption state is the only NeedsReview outcome for this card.
        if (input.EncryptionError)
        {
            return new TrustPostureCard(
                "encryption",
                "At-rest encryption",
                "Encryption marker needs attention",
                "The encryption state could not be read cleanly. Check this before changing security settings or restoring data.",
                "/DataSecurity",
                "Open data security",
                NeedsReview,
                "Needs review");
        }

        if (input.EncryptionLocked)
        {
            return new TrustPostureCard(
                "encryption",
                "At-rest encryption",
                "Passphrase encryption is on",
                "The data key is currently locked for this session. Unlock it before relying on pages that read protected data.",
                "/UnlockData",
                "Unlock data",
                Watch,
                "Locked");
        }

        // The default arm treats every mode other than Os and Passphrase as encryption off.
        return input.EncryptionMode switch
        {
            DataService.EncMode.Os => new TrustPostureCard(
                "encryption",
                "At-rest encryption",
                "Encrypted with this computer's secure keystore",
                "Encryption is on; new and changed files are encrypted at rest and unlock automatically when you sign in to this computer.",
                "/DataSecurity",
                "Review data security",
                Good,
                "On"),
            DataService.EncMode.Passphrase => new TrustPostureCard(
                "encryption",
                "At-rest encryption",
                "Encrypted with your passphrase",
                "Encryption is on; new and changed files are encrypted at rest and require your passphrase after app start.",
                "/DataSecurity",
                "Review data security",
                Good,
                "On"),
            _ => new TrustPostureCard(
                "encryption",
                "At-rest encryption",
                "At-rest encryption is off",
                "Your files are plain CSVs on this machine. That keeps them portable, but encryption is worth considering on shared or travel computers.",
                "/DataSecurity",
                "Turn on encryption",
                Watch,
                "Off")
        };
    }

    /// <summary>
    /// Tone starts from backup age, can then be lowered by link and skipped-file problems in the
    /// newest backup, and the action label depends on both; partner, demo and exploring sessions
    /// return earlier with a Good card.
    /// </summary>
    private static TrustPostureCard BuildBackup(TrustPostureInput input)
    {
        if (input.IsPartnerScoped)
        {
            return HolderControlledCard(
                "backup",
                "Backups",
                "Backups are managed by the license holder",
                "This partner-scoped session can see the trust summary, but backup controls stay with the local holder session.");
        }

        // Example data never asks for a backup, so a demo or exploring session never raises backup
        // attention.
        if (input.IsDemo || input.IsExploring)
        {
            return new TrustPostureCard(
                "backup",
                "Backups",
                "Backups are optional for example data",
                "This is example household data. Create backups when you start using your own real data folder.",
                "",
                "",
                Good,
                "Example data");
        }

        // Built before the no-backup check because both the no-backup card and the normal card end
        // with this sentence.
        string autoBackupSentence = input.AutoBackupOnStartup
            ? " Auto-backup on startup is on."
            : " Auto-backup on startup is off.";

        // Either a missing timestamp or a count of zero or less means no usable backup, giving
        // NeedsReview even if the other value looks valid.
        if (input.LastBackupAt is not { } lastBackupAt || input.BackupCount <= 0)
        {
            return new TrustPostureCard(
                "backup",
                "Backups",
                "No backup has been created yet",
                $"One backup zip protects the current data folder before experiments, restores, or machine trouble.{autoBackupSentence}",
                "/Backup",
                "Create a backup",
                NeedsReview,
                "None yet");
        }

        // Age is counted in whole calendar days between the two dates; a backup dated after the
        // as-of date clamps to zero rather than going negative.
        int ageDays = Math.Max(0, (input.AsOf.Date - lastBackupAt.Date).Days);
        string lastText = lastBackupAt.ToLocalTime().ToString("MMM d, yyyy h:mm tt");
        // Age thresholds: 30 days gives Good, 40 days gives Watch (over 35), 100 days gives
        // NeedsReview (over 90); exactly 35 still reads Good and exactly 90 still reads Watch.
        string tone = ageDays > 90 ? NeedsReview : ageDays > 35 ? Watch : Good;
        string label = tone switch
        {
            NeedsReview => "Backup is stale",
            Watch => "Backup is worth refreshing",
            _ => "Recent backup is available"
        };

        // A zip's value is what it kept, not that it exists: a newest backup that
        // leaves linked content out is called out in the detail text.
        string firstOmittedDirectoryLinkSentence = input.NewestBackupLinksLeftOut > 0
            ? " " + BackupService.NewestBackupLinksLeftOutSentence(input.NewestBackupLinksLeftOut)
            : input.NewestBackupLinksLeftOutUnreadable
                ? " BrimeMex cannot read the newest backup's record of what it leaves out, so it may not hold what a junction or symbolic link in your data folder points to; Backups marks it."
                : "";

        // ...and it lowers the tone even while the age still reads current.
        if (firstOmittedDirectoryLinkSentence.Length > 0 && tone == Good)
        {
            // Link problems only lift a Good tone to Watch; a backup already Watch or NeedsReview
            // from its age keeps the age-based tone and label.
            tone = Watch;
            label = input.NewestBackupLinksLeftOut > 0
                ? "Newest backup leaves a linked folder out"
                : "Newest backup's record of linked folders can't be read";
        }

        // Any non-null list adds the sentence and can lower the tone, even an empty one. Null means no
        // skipped-files report.
        string firstSkippedFilesSentence = input.NewestBackupSkippedFiles is { } skippedFiles
            ? " " + BackupService.NewestBackupIncompleteSentence(skippedFiles, input.NewestBackupSkippedFilesFullyNamed)
            : "";

        // Skipped files lift Good to Watch and relabel a Watch card, including one set by the link
        // check just above, so when both problems exist the incomplete label wins; NeedsReview
        // from age is left alone.
        if (firstSkippedFilesSentence.Length > 0 && tone != NeedsReview)
        {
            tone = Watch;
            label = "Newest backup is incomplete";
        }

        // True when either content check added a sentence, regardless of whether it changed the
        // tone.
        bool promisedContentSkipped = firstOmittedDirectoryLinkSentence.Length > 0
            || firstSkippedFilesSentence.Length > 0;
        // A content problem on a backup 35 days old or younger points to the backups page instead
        // of asking for a fresh backup; for example age 40 with links left out gives Watch from
        // age and "Refresh backup".
        string actionLabel = tone == Good || (promisedContentSkipped && ageDays <= 35)
            ? "Open backups"
            : "Refresh backup";

        // Detail text order: count and newest backup, then the skipped-files sentence, then the
        // link sentence, then the auto-backup sentence; singular wording applies only when the
        // count or age is exactly 1.
        return new TrustPostureCard(
            "backup",
            "Backups",
            label,
            $"{input.BackupCount:N0} backup{(input.BackupCount == 1 ? "" : "s")} on this machine. Newest: {lastText} ({ageDays:N0} day{(ageDays == 1 ? "" : "s")} ago)."
                + firstSkippedFilesSentence
                + firstOmittedDirectoryLinkSentence
                + autoBackupSentence,
            "/Backup",
            actionLabel,
            tone,
            $"{ageDays:N0} days");
    }

    /// <summary>
    /// Outside partner scope the card is Good when an app password is configured and Watch when it
    /// is not.
    /// </summary>
    private static TrustPostureCard BuildAppLock(TrustPostureInput input)
    {
        if (input.IsPartnerScoped)
        {
            return HolderControlledCard(
                "app-lock",
                "App lock",
                "App lock is managed by the license holder",
                "This partner-scoped session can see the trust summary, but app-lock controls stay with the local holder session.");
        }

        if (input.AppLockConfigured)
        {
            // A positive idle time produces, for example, "1 minute" or "15 minutes"; zero or a
            // negative value reports idle auto-lock as off.
            string idleText = input.LockIdleMinutes > 0
                ? $" Auto-lock after {input.LockIdleMinutes} minute{(input.LockIdleMinutes == 1 ? "" : "s")} idle."
                : " Auto-lock on idle is off; manual and launch lock still work.";

            return new TrustPostureCard(
                "app-lock",
                "App lock",
                "App lock is enabled",
                "The app asks for a password on launch." + idleText,
                "/License",
                "Manage app lock",
                Good,
                "On");
        }

        return new TrustPostureCard(
            "app-lock",
            "App lock",
            "App lock is off",
            "Anyone with access to this signed-in computer session can open BrimeMex. Use a password if this machine is shared.",
            "/License",
            "Set app password",
            Watch,
            "Off");
    }

    /// <summary>
    /// Branch order matters: partner scope, example-data sessions, Activated, NetworkError and
    /// Unknown are each handled before the remaining states fall to NeedsReview.
    /// </summary>
    private static TrustPostureCard BuildLicense(TrustPostureInput input)
    {
        if (input.IsPartnerScoped)
        {
            return HolderControlledCard(
                "license",
                "License",
                "License is managed by the license holder",
                "This partner-scoped session can see the trust summary, but license controls stay with the local holder session.");
        }

        // An exploring session is always treated as example data, but a demo that is already
        // Activated falls through and shows the active license card.
        if (input.IsExploring || (input.IsDemo && input.ActivationState != ActivationState.Activated))
        {
            return new TrustPostureCard(
                "license",
                "License",
                "Running unactivated",
                "License checks are not part of this example-data session.",
                "",
                "",
                Good,
                "Example data");
        }

        if (input.ActivationState == ActivationState.Activated)
        {
            // The verified date is shown without a time; without a recorded timestamp the card
            // stays Good and says it is waiting for one.
            string checked_ = input.LicenseLastVerifiedAt is { } verifiedAt
                ? $" Last verified {verifiedAt.ToLocalTime():MMM d, yyyy}."
                : " Waiting for the first recorded verification timestamp.";

            return new TrustPostureCard(
                "license",
                "License",
                "License is active",
                $"Key {input.LicenseKeyMasked}.{checked_}",
                "/License",
                "Open license",
                Good,
                "Active");
        }

        if (input.ActivationState == ActivationState.NetworkError)
        {
            return new TrustPostureCard(
                "license",
                "License",
                "License check could not reach the server",
                "A temporary network problem can happen. Review the License page if the app says the grace period is ending.",
                "/License",
                "Review license",
                Watch,
                "Network issue");
        }

        if (input.ActivationState == ActivationState.Unknown)
        {
            // Unknown is the honest "not verified yet" rather than a problem to
            // fix, so the action opens the license page instead of asking to fix it.
            return new TrustPostureCard(
                "license",
                "License",
                "License has not been checked yet",
                "BrimeMex has not recorded a license check in this session yet. If the app is still starting, this can clear on its own.",
                "/License",
                "Open license",
                Watch,
                "Not checked yet");
        }

        // Every activation state not handled above ends here as NeedsReview, with its plain-text
        // name used both in the detail sentence and as the status text.
        string stateText = PlainActivationState(input.ActivationState);
        return new TrustPostureCard(
            "license",
            "License",
            "License needs attention",
            "Current activation state: " + stateText + ".",
            "/License",
            "Fix license",
            NeedsReview,
            stateText);
    }

    /// <summary>
    /// A missing year is checked first so the staleness checks only run on a recorded year; stale
    /// is tested before aging, so a table that satisfies both reports NeedsReview.
    /// </summary>
    private static TrustPostureCard BuildTaxRules(TrustPostureInput input)
    {
        if (input.IsPartnerScoped)
        {
            return HolderControlledCard(
                "tax-rules",
                "Tax rules",
                "Tax-rule maintenance is managed by the license holder",
                "This partner-scoped session can see the trust summary, but tax-rule maintenance stays with the local holder session.");
        }

        // Zero or a negative year is treated as not recorded and gives Watch, not NeedsReview.
        if (input.TaxRules.Year <= 0)
        {
            return new TrustPostureCard(
                "tax-rules",
                "Tax rules",
                "Tax table year is not recorded",
                "BrimeMex could not find the tax-rule year marker for planning pages.",
                "/DataHealth",
                "Review data health",
                Watch,
                "Unknown");
        }

        // Stale and aging are judged against the input's as-of date, not the system clock, which
        // keeps this builder free of hidden time dependence.
        if (input.TaxRules.IsStaleAsOf(input.AsOf))
        {
            return new TrustPostureCard(
                "tax-rules",
                "Tax rules",
                "Tax tables are stale",
                $"{input.TaxRules.Year} tax tables are two or more years behind the current year. Update before leaning on tax-sensitive planning.",
                "/Retirement",
                "Review planning math",
                NeedsReview,
                $"{input.TaxRules.Year}");
        }

        if (input.TaxRules.IsAgingAsOf(input.AsOf))
        {
            return new TrustPostureCard(
                "tax-rules",
                "Tax rules",
                "Tax tables are a year old",
                $"{input.TaxRules.Year} tax tables are still usable as a dated estimate; maintenance updates refresh them when new tables ship.",
                "/Retirement",
                "Review planning math",
                Watch,
                $"{input.TaxRules.Year}");
        }

        return new TrustPostureCard(
            "tax-rules",
            "Tax rules",
            "Tax table year is current",
            $"{input.TaxRules.Year} tax tables are recorded for tax-sensitive planning pages.",
            "/Retirement",
            "Review planning math",
            Good,
            $"{input.TaxRules.Year}");
    }

    /// <summary>
    /// This card is always Good; only its detail text varies, by the number of cataloged
    /// touchpoints, and its link targets an anchor on the same page instead of another route.
    /// </summary>
    private static TrustPostureCard BuildCloudCatalog(TrustPostureInput input)
    {
        string key = "cloud-catalog";
        string kicker = "Network touchpoints";
        string title = "Every app network touchpoint is cataloged";
        // The count is formatted with thousands separators, and the word "touchpoint" takes a
        // plural ending for every count except exactly 1.
        string detail = $"{input.CloudTouchpointCount:N0} touchpoint{(input.CloudTouchpointCount == 1 ? "" : "s")} are listed below with what they send, why, the default state, and where you control them.";
        string href = "#network-touchpoints";
        string actionLabel = "Review touchpoints";

        return new TrustPostureCard(
            key,
            kicker,
            title,
            detail,
            href,
            actionLabel,
            Good,
            "Cataloged");
    }

    /// <summary>
    /// Shared shape for cards whose controls belong to the license holder: no link, no action
    /// label, Good tone and a fixed status text, so they never enter the attention list.
    /// </summary>
    private static TrustPostureCard HolderControlledCard(
        string key,
        string kicker,
        string title,
        string detail)
    {
        return new TrustPostureCard(
            key,
            kicker,
            title,
            detail,
            "",
            "",
            Good,
            "Holder-controlled");
    }

    /// <summary>
    /// Maps an activation state to short display text; any state not listed here reads "Needs
    /// review".
    /// </summary>
    private static string PlainActivationState(ActivationState state)
    {
        return state switch
        {
            ActivationState.NoLicenseKey => "No license key",
            ActivationState.LicenseNotFound => "License not found",
            ActivationState.LicenseInactive => "License inactive",
            ActivationState.DeviceCapReached => "Device limit reached",
            ActivationState.LockedGraceExpired => "Grace period expired",
            ActivationState.NetworkError => "Network issue",
            ActivationState.Unknown => "Not checked yet",
            ActivationState.Activated => "Active",
            _ => "Needs review"
        };
    }

}
