using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace ZenviVia.Pages;

/// <summary>
/// Caps the whole request near 24 KB. Picked files are held to 16 KB again in ReadPickedFile.
/// </summary>
[RequestSizeLimit(24 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 24 * 1024, ValueLengthLimit = 16 * 1024)]
public sealed class PhoneContinuityModel(DataService data, IServiceProvider services) : PageModel
{
    private readonly DataService data = data;
    private readonly IServiceProvider services = services;
    private const string CouldNotComplete =
        "Continuity could not complete. Your previous decision remains authoritative. " +
        "Check enrollment or explicitly recover the interrupted review before retrying.";
    private const int MaxPickedFileBytes = 16 * 1024;

    /// <summary>
    /// Resolved on each use. The filter first checks with GetService that these are registered.
    /// </summary>
    private ProtectedPhoneContinuityKeyCustodian Keys =>
        services.GetRequiredService<ProtectedPhoneContinuityKeyCustodian>();
    private PhoneReviewInboxService Inbox =>
        services.GetRequiredService<PhoneReviewInboxService>();
    /// <summary>
    /// Empty or whitespace when the session has no signed-in household. Handlers must be gated on
    /// NoHousehold before using it.
    /// </summary>
    private string Household =>
        services.GetRequiredService<IMobileSyncActivationContext>()
            .CaptureMobileSyncActivation().HouseholdId;
    public string? Error { get; private set; }
    public string? Message { get; private set; }
    public ContinuityEnrollmentOffer? Offer { get; private set; }
    public ContinuityEnrollmentResponse? EnrollmentResponse { get; private set; }
    public ContinuityReviewView? Review { get; private set; }
    public IReadOnlyList<MobilePairedDeviceRecord> Devices { get; private set; } = [];

    /// <summary>The record that stopped the mobile path, or <see cref="ContinuityHold.None"/>.</summary>
    public ContinuityHold Hold { get; private set; } = ContinuityHold.None;

    /// <summary>When continuity enrollment cannot be protected at all, this says why and what a
    /// person can do about it; otherwise null.</summary>
    public string? EnrollmentUnavailable { get; private set; }

    /// <summary>"Enroll your phone again." as a complete self-contained sentence: an unprotected
    /// computer is not enrolled at all, so nothing here asks the person to repeat an enrollment that
    /// was never begun.</summary>
    private string EnrollAgain(string sentence) =>
        ProtectedPhoneContinuityKeyCustodian.EnrollmentUnavailableReason(data.HomeDataFolder) ?? sentence;

    /// <summary>Decisions waiting for a person to review.</summary>
    public IReadOnlyList<ContinuityInboxItem> Waiting { get; private set; } = [];

    /// <summary>Which waiting decisions no longer line up with the enrollment on this computer,
    /// so the page names them instead of presenting them as ready to decide.</summary>
    public IReadOnlySet<string> Undecidable { get; private set; } = new HashSet<string>();

    /// <summary>How many waiting decisions can no longer be decided on this computer.</summary>
    public int WaitingFromUnpairedPhones => Waiting.Count(
        i => Undecidable.Contains(i.Binding.HandoffId));

    /// <summary>The exact acknowledgement a person must type before setting anything aside.</summary>
    [BindProperty] public string SetAsideConfirmation { get; set; } = "";

    [BindProperty] public string DeviceId { get; set; } = "";
    [BindProperty] public string SourceHouseholdId { get; set; } = "";
    [BindProperty] public IFormFile? PickedFile { get; set; }
    // This page moves only continuity enrollment, offer, response, receipt, and
    // authorized non-secret review summaries. Passwords and save tokens have no
    // field here.
    [BindProperty] public string ResponseJson { get; set; } = "";
    [BindProperty] public string ComparedFingerprint { get; set; } = "";
    [BindProperty(SupportsGet = true)] public string HandoffId { get; set; } = "";
    [BindProperty] public string ExpectedRevision { get; set; } = "";

    /// <summary>This browser session has no signed-in household.</summary>
    public bool NoHousehold { get; private set; }

    /// <summary>An account change has not finished, so ordinary requests are not allowed.</summary>
    public bool AccountChangeUnfinished { get; private set; }

    /// <summary>Only the hold's exits are offered: there is no household, or an account change
    /// has not finished.</summary>
    public bool ExitOnly => NoHousehold || AccountChangeUnfinished;

    /// <summary>
    /// Null while an account change is unfinished or with no household, so hold reads and
    /// set-asides then are not tied to a household.
    /// </summary>
    private string? HouseholdHash =>
        !AccountChangeUnfinished && !string.IsNullOrWhiteSpace(Household)
            ? PhoneReviewInboxService.TargetHouseholdHash(Household)
            : null;

    /// <summary>
    /// Runs before every handler. It hides the page when continuity services are missing, and in
    /// exit-only mode it lets through only the listed exit handlers.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        // services.GetService: the continuity services may not be registered.
        if (data.IsRequestScopedToPartner || services.GetService<PhoneReviewInboxService>() is null
            || services.GetService<ProtectedPhoneContinuityKeyCustodian>() is null)
        {
            context.Result = NotFound();
            return;
        }
        NoHousehold = string.IsNullOrWhiteSpace(Household);
        // services.GetService: the recovery gate may not be registered either.
        var sourceGate = services.GetService<AccountSourceRecoveryGate>();
        AccountChangeUnfinished = sourceGate is not null && !sourceGate.AllowsOrdinaryRequests;
        // In exit-only mode the page is reachable only while a hold blocks writes. Otherwise it
        // returns 404 so no ordinary action runs.
        if (ExitOnly)
        {
            // Only the exit handlers are offered, and only while the hold blocks writes.
            if (!ReadHold().HoldsWrites || !HoldExitHandlers.Contains(context.HandlerMethod?.MethodInfo.Name ?? ""))
            {
                context.Result = NotFound();
                return;
            }

            // The page state changes between requests; never cache it.
            Response.Headers.CacheControl = "no-store";
            return;
        }
        Response.Headers.CacheControl = "no-store";
        // Only active pairings are listed. Revoked devices and those with pending relay activation
        // or denial are left out.
        Devices = services.GetRequiredService<MobilePairedDeviceRegistry>().ForHousehold(Household)
            .Where(d => !d.IsRevoked && !d.RelayActivationPending && !d.RelayDenyPending).ToList();
    }

    /// <summary>Reads the hold and whether enrollment is available, then the waiting decisions and
    /// which of them can no longer be decided. A list that cannot be read is left empty.</summary>
    public override void OnPageHandlerExecuted(PageHandlerExecutedContext context)
    {
        // Runs after every handler, so the hold and enrollment status reflect what the handler
        // just changed.
        Hold = ReadHold();
        EnrollmentUnavailable = ProtectedPhoneContinuityKeyCustodian.EnrollmentUnavailableReason(data.HomeDataFolder);
        // The waiting list is not read in exit-only mode, because Household may be empty there.
        if (ExitOnly) return;
        try
        {
            Waiting = data.ListContinuityItemsAwaitingReview(
                PhoneReviewInboxService.TargetHouseholdHash(Household));
        }
        catch (Exception ex) when (Expected(ex)) { Waiting = []; }
        try
        {
            var decidable = Inbox.CanStillBeDecided(Household);
            // Ordinal handoff ids. Items the decider rejects are flagged instead of offered for
            // accept or reject.
            Undecidable = Waiting.Where(i => !decidable(i.Binding))
                .Select(i => i.Binding.HandoffId).ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception ex) when (Expected(ex)) { Undecidable = new HashSet<string>(); }
    }

    /// <summary>The current hold, or no hold at all when it cannot be read, so a state that
    /// cannot be read does not take the page down.</summary>
    private ContinuityHold ReadHold()
    {
        // Unreadable hold state counts as no hold. In exit-only mode that also refuses the exit
        // handlers, because the filter requires HoldsWrites.
        try { return data.ReadContinuityHold(HouseholdHash); }
        catch (Exception ex) when (Expected(ex)) { return ContinuityHold.None; }
    }

    public void OnGet()
    {
        // Review is loaded only with a handoff id outside exit-only mode, since an empty household
        // would make the lookup meaningless.
        Run(() => { if (!string.IsNullOrEmpty(HandoffId) && !ExitOnly) Review = Inbox.Review(Household, HandoffId); });
    }

    public void OnPostBegin()
    {
        try
        {
            // Begin replaces earlier keys, which is why the message says the previous enrollment
            // is inactive.
            Offer = Keys.Begin(Household, DeviceId, SourceHouseholdId);
            Message = "New continuity keys created. Previous continuity enrollment is no longer active.";
        }
        catch (ContinuityEnrollmentUnavailableException ex) { Error = ex.Message; }
        catch (Exception ex) when (Expected(ex)) { Error = CouldNotComplete; }
    }

    public IActionResult OnPostSaveOffer() => Download(() =>
    {
        var offer = Keys.CurrentOffer(Household, DeviceId);
        return (offer.PairingId + ".gpmenrollment", Encoding.UTF8.GetBytes(ProtectedPhoneContinuityKeyCustodian.Serialize(offer)));
    });

    public void OnPostInspectEnrollment()
    {
        Run(() =>
        {
            EnrollmentResponse = Keys.InspectResponse(Household, ReadPickedFile());
            // The inspected response is round-tripped through the form, so Confirm parses the same
            // bytes the person compared fingerprints against.
            ResponseJson = ProtectedPhoneContinuityKeyCustodian.Serialize(EnrollmentResponse);
        });
    }

    public void OnPostConfirmEnrollment()
    {
        Run(() =>
        {
            var response = ProtectedPhoneContinuityKeyCustodian.Parse<ContinuityEnrollmentResponse>(
                Encoding.UTF8.GetBytes(ResponseJson));
            Keys.Confirm(Household, response, ComparedFingerprint);
            Message = "Continuity enrollment confirmed. Every proposed balance still requires your review.";
        });
    }

    public void OnPostRevoke()
    {
        Run(() =>
        {
            Keys.Revoke(Household, DeviceId);
            Message = "Continuity keys revoked on this desktop. Local records remain unchanged.";
        });
    }

    public IActionResult OnPostImport()
    {
        try
        {
            var bytes = ReadPickedFile();
            using var source = new MemoryStream(bytes);
            var receipt = Inbox.ReceiveFromUserFile(source, Household);
            // Redirects to the received handoff, so a refresh does not import the file again.
            return RedirectToPage(new { handoffId = receipt.Binding.HandoffId });
        }
        catch (ContinuityInboxFullException ex) { Error = ex.Message; return Page(); }
        catch (Exception ex) when (Expected(ex))
        { Error = "The file could not be received. Check enrollment and recover any interrupted review before retrying."; return Page(); }
    }

    public void OnPostAccept() => Decide(accept: true);
    public void OnPostReject() => Decide(accept: false);

    private void Decide(bool accept)
    {
        Run(() =>
        {
            var receipt = Inbox.Decide(Household, HandoffId, ExpectedRevision, accept);
            Review = Inbox.Review(Household, HandoffId);
            // Any decision other than accepted or rejected is reported as a conflict that added
            // nothing.
            Message = receipt.Decision == "accepted"
                ? "The reviewed balance was accepted on this desktop. Save its signed receipt for the phone."
                : receipt.Decision == "rejected"
                    ? "The balance was not accepted. Save its signed receipt for the phone."
                    : "The desktop found a conflict. No proposed balance was added.";
        });
    }

    /// <summary>Completes a committed decision this desktop already holds the outcome of.
    /// Changes nothing about the balance.</summary>
    public void OnPostRecover()
    {
        Run(() =>
        {
            data.RecoverCommittedContinuityDecision(PhoneReviewInboxService.TargetHouseholdHash(Household));
            Message = "Committed continuity recovery completed. You can retry the interrupted action.";
        });
    }

    /// <summary>Sets the unfinished decision aside once the person has typed the acknowledgement.
    /// Nothing is added to any balance record.</summary>
    public void OnPostSetAsideDecision()
    {
        RunExit(() =>
        {
            // No expected balance state: the decision is set aside without checking whether the
            // balance was already applied.
            var set = data.SetAsideUnfinishedContinuityDecision(SetAsideConfirmation, HouseholdHash);
            Message = "The unfinished decision was set aside, and " + Reopened + ". " +
                "Setting it aside did not change your balance records. " +
                $"A copy of the review list is in your data folder as {set.CopyName}.";
        },
        "BrimeMex couldn't set it aside, so the review list was left as it was. A spare copy of it may be in your " +
        "data folder. Reload this page to see what applies now.");
    }

    /// <summary>For the balance that is already in this computer's records: records the unfinished
    /// decision as accepted. Refuses, without changing anything, if the balance is not verifiably
    /// already there.</summary>
    public void OnPostRecordAccepted()
    {
        try
        {
            // Passes the literal acknowledgement itself, because this path is guarded by
            // expectBalanceSaved and not by what the person typed.
            var set = data.SetAsideUnfinishedContinuityDecision(
                "SET ASIDE", HouseholdHash,
                expectBalanceSaved: true);
            Message = "The balance was already in your records, so it is now recorded as accepted, and " +
                Reopened + ". Your balance records were left as they were. " +
                $"A copy of the review list is in your data folder as {set.CopyName}. " +
                "You can save the balance's signed receipt for the phone after you open the same phone file.";
        }
        catch (ContinuityExitRefusedException ex) { Error = ex.Message; }
        catch (Exception ex) when (Expected(ex))
        {
            Error = "BrimeMex couldn't record the balance as accepted, so the review list was left as it was. A spare copy of it may be in your " +
                    "data folder. Reload this page to see what applies now.";
        }
    }

    /// <summary>Gated on the plain acknowledgment like the confirmations above. Renames the review
    /// list's file and revokes the continuity keys of every enrolled phone on this computer.</summary>
    public void OnPostSetAsideInbox()
    {
        RunExit(() =>
        {
            // The failure text is built lazily, since EnrollAgain reads the enrollment status at
            // the time of failure.
            string removed = Inbox.SetAsideUnreadableInbox(SetAsideConfirmation);
            Message = $"The review list's file was renamed to {removed} in your data folder, and {Reopened}. " +
                "The continuity keys for every enrolled phone on this computer were revoked. " +
                EnrollAgain("Enroll your phone again before you save another balance file.");
        },
        () => "BrimeMex couldn't finish setting the review list aside. The continuity keys for phones on this computer may already have been revoked. " +
              EnrollAgain("Enroll your phone again before you save another balance file.") + " Reload this page to see what applies now.");
    }

    /// <summary>What a set-aside reopened: the phone balance hold while an account change is
    /// unfinished, otherwise desktop changes.</summary>
    private string Reopened => AccountChangeUnfinished
        ? "the phone balance hold is cleared"
        : "desktop changes are open again";

    /// <summary>The acknowledgment, then the action, then a failure message when the action
    /// fails.</summary>
    private void RunExit(Action action, string failed) => RunExit(action, () => failed);

    private void RunExit(Action action, Func<string> failed)
    {
        // The typed acknowledgement is checked before any action, so a wrong phrase changes
        // nothing.
        if (!DataService.IsContinuitySetAsideAcknowledged(SetAsideConfirmation))
        {
            Error = "Type SET ASIDE to confirm. Nothing was changed.";
            return;
        }
        // Refusal messages from the exit are shown as they are. Other expected failures get the
        // fixed text for that action.
        try { action(); }
        catch (ContinuityExitRefusedException ex) { Error = ex.Message; }
        catch (Exception ex) when (Expected(ex)) { Error = failed(); }
    }

    public void OnPostSetAsideUnpaired()
    {
        RunExit(() =>
        {
            var set = Inbox.SetAsideFromUnpairedPhones(Household, SetAsideConfirmation);
            // With a Count of 1: "1 balance was ... and was set aside". Other counts use the
            // plural forms.
            Message = $"{set.Count} balance{(set.Count == 1 ? " was" : "s were")} from a phone pairing that is no longer active and {(set.Count == 1 ? "was" : "were")} set aside. " +
                "Your balance records were not changed. " +
                $"A copy of the review list is in your data folder as {set.CopyName}.";
        },
        "BrimeMex couldn't set those balances aside, so the review list was left as it was. A spare copy of it may be in your " +
        "data folder. Reload this page to see what applies now.");
    }

    public IActionResult OnPostReceipt() => Download(() => Inbox.ReceiptForUserSave(Household, HandoffId));

    private IActionResult Download(Func<(string Name, byte[] Bytes)> open)
    {
        try
        {
            var returned = open();
            // Sent as an octet stream so the browser saves the file instead of showing it.
            return File(returned.Bytes, "application/octet-stream", returned.Name);
        }
        catch (Exception ex) when (Expected(ex))
        {
            Error = "The continuity file is unavailable. Reload and check the current enrollment or review.";
            return Page();
        }
    }

    private byte[] ReadPickedFile()
    {
        // Rejects empty files and files whose declared length is over 16 KB. The read loop checks
        // again, because the declared length may not match the stream.
        if (PickedFile is null || PickedFile.Length is < 1 or > MaxPickedFileBytes)
            throw new InvalidDataException("Pick one bounded continuity file.");
        using var input = PickedFile.OpenReadStream();
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        try
        {
            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                // Stops once the bytes read would pass 16 KB. For example, 16,000 bytes plus a
                // 4,096-byte read throws.
                if (output.Length + read > MaxPickedFileBytes)
                    throw new InvalidDataException("File exceeds limit.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) when (Expected(ex)) { Error = CouldNotComplete; }
    }

    /// <summary>
    /// Only these exception types become user messages. Any other exception propagates.
    /// </summary>
    private static bool Expected(Exception ex) => ex is InvalidOperationException or
        InvalidDataException or CryptographicException or FormatException or JsonException or IOException
        or ArgumentException or UnauthorizedAccessException;

    /// <summary>The four handlers that may still act in exit-only mode:
    /// reading state, setting aside a review list that cannot be read, and the two acknowledged
    /// release paths. Every other handler is refused there.</summary>
    private static readonly HashSet<string> HoldExitHandlers = new(StringComparer.Ordinal)
    {
        nameof(OnGet),
        nameof(OnPostSetAsideDecision),
        nameof(OnPostRecordAccepted),
        nameof(OnPostSetAsideInbox),
    };
}
