/*
 * Runs the credit-card page: adding cards, optionally prefilled from an open card account on
 * Accounts, and managing perk rows and deletion for each card. GET loads owner suggestions and,
 * given a fromAccount id, builds a CardAccountPrefill from the accounts and card summaries. Every
 * POST first passes OnPageHandlerExecuting, then the handler's explore guard, then a DataService
 * call. Most handlers then store a TempData message and anchor and redirect, so the message
 * survives one GET. The one exception is an account-based add with an unusable balance or limit,
 * which re-renders the page directly so the typed values stay.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.RazorPages;
using static ZenviVia.Services.DataService;

namespace ZenviVia.Pages;

public partial class CardsModel : PageModel
{
    /// <summary>
    /// Shared by every handler. All reads and writes of cards, accounts and perks go through it.
    /// </summary>
    private readonly DataService _data;
    public DataService Data => _data;

    [BindProperty]
    public NewCardForm NewCard { get; set; } = new();

    [BindProperty]
    public NewCardPerkForm Perk { get; set; } = new();

    /// <summary>
    /// Not kept between requests, so each path that renders the page reloads it: OnGet and
    /// KeepDraftUntilAnswered. Blank names are dropped, and names differing only in case count
    /// once.
    /// </summary>
    public List<string> OwnerSuggestions { get; private set; } = [];

    public CardsModel(DataService data) => _data = data;

    /// <summary>
    /// TempData values outlive the redirect that follows each POST and are read by the next GET.
    /// </summary>
    [TempData] public string? SuccessMessage { get; set; }
    [TempData] public string? Anchor { get; set; }

    /// <summary>
    /// Stays null unless OnGet got a positive fromAccount on a request not scoped to a partner, or
    /// a draft was kept.
    /// </summary>
    public CardAccountPrefill? Prefill { get; private set; }

    /// <summary>
    /// Set only when KeepDraftUntilAnswered renders the page directly. After a redirect it is null
    /// again.
    /// </summary>
    public string? DraftProblem { get; private set; }

    public void OnGet(int? fromAccount = null)
    {
        LoadOwnerSuggestions();
        // The `is > 0` pattern rejects null, zero and negative ids together. Partner-scoped
        // requests never get a prefill.
        if (fromAccount is > 0 && !_data.IsRequestScopedToPartner)
            Prefill = PrefillFromAccount(fromAccount.Value);
    }

    private void LoadOwnerSuggestions()
    {
        OwnerSuggestions = _data.LoadPartners("partners.csv")
            .Select(p => p.ShortName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Looks the account up among the card-map rows built from the accounts and card summaries, and
    /// returns Withheld or Filled with the page's message. With fillForm false it only rebuilds the
    /// message, leaving NewCard as bound from the POST.
    /// </summary>
    private CardAccountPrefill PrefillFromAccount(int accountId, bool fillForm = true)
    {
        var row = AccountsBalancePresentation
            .Build(_data.GetAccountsSummary(), _data.GetCreditCardSummary(), _data.ParseMoney)
            .CardMapRows
            .FirstOrDefault(r => r.AccountId == accountId);

        if (row == null)
            return CardAccountPrefill.Withheld("That link doesn't match an open credit-card account on Accounts, so the form below is blank. Fill it in by hand, or start again from the card's row on Accounts.");

        // When adding is not offered, the message depends on why. A positive DirectCandidateCount
        // means a card row already exists. Otherwise CardNotCounted picks between "see its
        // Accounts row" and "same name already listed".
        if (!row.CardAddOffered)
        {
            if (row.CardFact?.DirectCandidateCount > 0)
                return CardAccountPrefill.Withheld($"{row.Name} already has a row in the list below, so this form is blank — a second row would count its debt twice.");
            return CardAccountPrefill.Withheld(row.CardNotCounted
                ? $"{row.Name} can't be filled in from Accounts, so the form below is blank. Its row on Accounts says why."
                : $"{row.Name} can't be filled in from Accounts, so the form below is blank. The list below already has a card by that name.");
        }

        if (fillForm)
        {
            NewCard.CardName = row.Name;
            // Only the digits of the account's last four are copied, so this matches the
            // DigitsOnly comparison made on save.
            NewCard.Last4 = Account.DigitsOnly(row.Last4);
            NewCard.Owner = row.Owner;
            NewCard.Issuer = row.Institution;
            NewCard.FromAccountId = row.AccountId;
        }

        string balanceSentence;
        // There are three balance cases. With no recorded balance, the field stays blank. A
        // negative balance also stays blank; for example, -12.5 is shown as "-$12.50" through
        // Math.Abs and a literal minus sign. Any other balance, zero included, is copied.
        if (!row.HasBalance)
        {
            balanceSentence = "No balance is recorded for it there, so Current balance is blank — enter what the card owes now, or 0 if it owes nothing.";
        }
        else if (row.Balance < 0)
        {
            // A negative balance is never copied as a debt.
            balanceSentence = $"Accounts records its balance as -{Math.Abs(row.Balance):C2}, so Current balance is blank — enter what the card owes now, or 0 if it owes nothing.";
        }
        else
        {
            // Copied only when filling the form. On a kept draft, the user's typed balance wins.
            if (fillForm)
                NewCard.CurrentBalance = row.Balance;
            balanceSentence = row.AsOf.HasValue
                ? $"Current balance is the {row.Balance:C2} recorded there as of {row.AsOf:MMM d, yyyy} — change it if the card has moved since."
                : $"Current balance is the {row.Balance:C2} recorded there — change it if the card has moved since.";
        }

        return CardAccountPrefill.Filled(
            $"Filled in from the {row.Name} account on Accounts. Its name and last four digits stay as the account has them, so the two count as one card. "
            + balanceSentence
            + " Add the credit limit and save, and its balance counts toward net worth from this page.");
    }

    /// <summary>
    /// Runs before every handler. On a partner-scoped POST it sets Result to a redirect to this
    /// page, which stops the handler from running, so those requests can't change data.
    /// </summary>
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
            context.Result = RedirectToPage();
        base.OnPageHandlerExecuting(context);
    }

    public IActionResult OnPostCreateCard()
    {
        // Keeps fromAccount in the redirect so the GET rebuilds the prefill. The fields come back
        // from the account, not from what was typed.
        IActionResult BackToForm() => NewCard.FromAccountId is > 0
            ? RedirectToPage(new { fromAccount = NewCard.FromAccountId })
            : RedirectToPage();

        // Each handler starts with this guard, and a non-null result is returned as is.
        if (ExploreGuards.ExploreOwnDataBoundary(this, "add-card") is { } exploreBlocked)
            return exploreBlocked;

        if (string.IsNullOrWhiteSpace(NewCard.CardName))
        {
            SuccessMessage = "⚠️ Card name is required.";
            Anchor = "card-msg";
            return BackToForm();
        }

        // A positive FromAccountId marks an add from Accounts. Zero or null means a manual add.
        var createsAccount = NewCard.FromAccountId is > 0;
        if (createsAccount)
        {
            var fromAccount = _data.LoadAccounts().FirstOrDefault(a => a.AccountId == NewCard.FromAccountId);
            // If the account no longer loads, this check is skipped. Otherwise the name must
            // plausibly match the account and the last-four digits must be equal, so the card and
            // the account count as one.
            if (fromAccount is not null
                && !(Account.CouldBeTheSameCard(fromAccount.AccountName, NewCard.CardName) && Account.DigitsOnly(fromAccount.Last4) == Account.DigitsOnly(NewCard.Last4)))
            {
                SuccessMessage = "⚠️ Not added: the card name and last four digits have to match the " + fromAccount.AccountName.Trim() + " account, so the two count as one card. Nothing was changed.";
                Anchor = "card-msg";
                return BackToForm();
            }

            // Runs before the generic limit check, so an account-based add with a bad balance or
            // limit stays on the page with what was typed.
            if (KeepDraftUntilAnswered() is { } needsAnswer)
                return needsAnswer;
        }

        // A missing limit becomes 0 and is rejected together with negative limits. This also keeps
        // the utilization division below from dividing by zero.
        var limit = NewCard.CreditLimit ?? 0m;
        if (limit <= 0)
        {
            SuccessMessage = "⚠️ Add the credit limit — it's what drives the utilization number.";
            Anchor = "card-msg";
            return BackToForm();
        }

        // On a manual add, a blank balance is saved as 0. On an account add,
        // KeepDraftUntilAnswered has already required a non-negative amount.
        var balance = NewCard.CurrentBalance ?? 0m;
        // From an account, the balance was read off the Accounts page; save it paired with that account.
        if (createsAccount)
        {
            // Returns false when the account no longer offers adding. The card is then saved by
            // neither path.
            if (!_data.AddCreditCardUnlessAlreadyTracked(NewCard.CardName, NewCard.Owner, NewCard.Issuer, NewCard.Last4, balance, limit,
                    NewCard.PurchaseApr, NewCard.PromoEnds,
                    NewCard.MinPayment ?? 0m, NewCard.PaymentDueDate, NewCard.Autopay, NewCard.Notes,
                    NewCard.FromAccountId))
            {
                SuccessMessage = "⚠️ Not added: this account no longer offers Add to Credit Cards. A second row for the same card would count its debt twice. Nothing was changed.";
                Anchor = "card-msg";
                return BackToForm();
            }
        }
        else
        {
            _data.AddCreditCard(NewCard.CardName, NewCard.Owner, NewCard.Issuer, NewCard.Last4, balance, limit,
                NewCard.PurchaseApr, NewCard.PromoEnds,
                NewCard.MinPayment ?? 0m, NewCard.PaymentDueDate, NewCard.Autopay, NewCard.Notes);
        }

        // For example, a balance of 450 on a limit of 1500 gives 450 / 1500 × 100 = 30.0, rounded
        // to one decimal.
        var util = Math.Round(balance / limit * 100m, 1);
        SuccessMessage = $"✓ Added {NewCard.CardName.Trim()} — {balance:C0} of {limit:C0} ({util}% utilization). It's in the list below."
            + (createsAccount ? " That balance now counts toward net worth." : "")
            + (NewCard.PromoEnds is not null ? " Its 0% promo also shows up on Balance transfers." : "");
        Anchor = "card-msg";
        return RedirectToPage();
    }

    // Keeps a form that came from Accounts on the page, with what was typed, until its balance and
    // credit limit are usable. The prefill message is rebuilt without touching the typed fields; if
    // the account no longer offers it, the page starts over from the link.
    private IActionResult? KeepDraftUntilAnswered()
    {
        // Builds the key "NewCard.CurrentBalance", the prefix-plus-property form model binding
        // uses for the bound NewCard property.
        var balanceKey = nameof(NewCard) + "." + nameof(NewCardForm.CurrentBalance);
        var problems = new List<string>();
        // Text that fails to parse leaves the property null, so the invalid state is checked
        // first. That way "abc" gets the "has to be an amount" message rather than "is blank".
        if (ModelState.GetFieldValidationState(balanceKey) == ModelValidationState.Invalid)
            problems.Add("Current balance has to be an amount. Enter what the card owes now, or 0 if it owes nothing.");
        else if (NewCard.CurrentBalance is null)
            problems.Add("Current balance is blank. Enter what the card owes now, or 0 if it owes nothing.");
        else if (NewCard.CurrentBalance < 0)
            problems.Add("Current balance is what the card owes, so it can't be negative. Enter what it owes now, or 0 if it owes nothing.");
        if ((NewCard.CreditLimit ?? 0m) <= 0)
            problems.Add("Add the credit limit — it's what drives the utilization number.");
        if (problems.Count == 0)
            return null;

        // The `!` holds because this method is only called when FromAccountId is positive.
        var prefill = PrefillFromAccount(NewCard.FromAccountId!.Value, fillForm: false);
        // If the account has since stopped offering the add, the draft is dropped and the GET
        // shows the withheld message.
        if (!prefill.IsFilled)
            return RedirectToPage(new { fromAccount = NewCard.FromAccountId });

        // Page() renders without a redirect, so bound NewCard keeps the typed fields, and the
        // suggestions must be loaded again here.
        LoadOwnerSuggestions();
        Prefill = prefill;
        DraftProblem = "⚠️ Not added yet, and nothing was saved. " + string.Join(" ", problems);
        return Page();
    }

    // CardKey lets a save made from a card panel send the page back to that card; without one
    // it falls back to going to the perk's own last four digits.
    public IActionResult OnPostAddPerk(string? cardKey = null)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "add-card-perk") is { } exploreBlocked)
            return exploreBlocked;

        // A missing card name or title redirects back to the card. Nothing is saved.
        if (string.IsNullOrWhiteSpace(Perk.CardName) || string.IsNullOrWhiteSpace(Perk.Title))
        {
            SuccessMessage = "⚠️ Card and perk title are required.";
            return RedirectToCard(cardKey ?? Perk.Last4);
        }

        var p = new CardPerk
        {
            CardName = Perk.CardName, Last4 = Perk.Last4, Type = Perk.Type, Title = Perk.Title,
            Value = Perk.Value, SpendRequired = Perk.SpendRequired ?? 0m, SpendSoFar = Perk.SpendSoFar ?? 0m,
            Deadline = Perk.Deadline, Frequency = Perk.Frequency, ExpectedPost = Perk.ExpectedPost,
            Status = "Active", SourceNote = Perk.SourceNote, Added = DateTime.Today
        };
        // Adjusted for its Type before saving. Every new perk starts with Status "Active" and
        // today's date as Added.
        p.NormalizeForType();
        _data.SaveCardPerk(p);
        SuccessMessage = $"✓ Added {Perk.Title.Trim()} for {Perk.CardName.Trim()}.";
        return RedirectToCard(cardKey ?? Perk.Last4);
    }

    public IActionResult OnPostUpdatePerkSpend(int perkId, decimal spendSoFar, string last4)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "card-perk-spend") is { } exploreBlocked)
            return exploreBlocked;
        // The message shows the amount clamped at zero, so -20 reads as $0.
        SuccessMessage = _data.UpdateCardPerkSpend(perkId, spendSoFar)
            ? $"✓ Saved manual spend at {Math.Max(0m, spendSoFar).ToString("C0", System.Globalization.CultureInfo.CurrentCulture)}."
            : "⚠️ Perk row not found.";
        return RedirectToCard(last4);
    }

    public IActionResult OnPostMarkPerkUsed(int perkId, string last4)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "card-perk-status") is { } exploreBlocked)
            return exploreBlocked;
        SuccessMessage = _data.UpdateCardPerkStatus(perkId, "Used")
            ? "✓ Marked used."
            : "⚠️ Perk row not found.";
        return RedirectToCard(last4);
    }

    public IActionResult OnPostMarkPerkPosted(int perkId, DateTime? postedDate, string last4)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "card-perk-status") is { } exploreBlocked)
            return exploreBlocked;
        SuccessMessage = _data.UpdateCardPerkStatus(perkId, "Posted", postedDate)
            ? "✓ Marked posted."
            : "⚠️ Perk row not found.";
        return RedirectToCard(last4);
    }

    public IActionResult OnPostRenewPerk(int perkId, DateTime nextDeadline, string last4)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "card-perk-renew") is { } exploreBlocked)
            return exploreBlocked;
        // Only data and operation errors, and file-access errors, become messages. Any other
        // exception propagates.
        try
        {
            SuccessMessage = _data.RenewCardPerk(perkId, nextDeadline) is not null
                ? $"✓ Renewed with {nextDeadline:MMM d, yyyy} as the next deadline."
                : "⚠️ Perk row not found.";
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            SuccessMessage = "⚠️ Nothing was renewed. The perk row is unchanged. " + ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SuccessMessage = "⚠️ Nothing was renewed. The perk row is unchanged. The data folder could not be written. Try again once it is available.";
        }
        return RedirectToCard(last4);
    }

    public IActionResult OnPostIgnorePerk(int perkId, string last4)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "card-perk-ignore") is { } exploreBlocked)
            return exploreBlocked;
        SuccessMessage = _data.UpdateCardPerkStatus(perkId, "Ignored")
            ? "✓ Hidden from the card panel."
            : "⚠️ Perk row not found.";
        return RedirectToCard(last4);
    }

    public IActionResult OnPostDeletePerk(int perkId, string last4)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "card-perk-delete") is { } exploreBlocked)
            return exploreBlocked;
        // The removal result carries Deleted and a Label used in the message.
        var removal = _data.DeleteCardPerk(perkId);
        SuccessMessage = removal.Deleted
            ? $"✓ Removed the perk row {removal.Label}."
            : "⚠️ That perk row is already gone — nothing changed.";
        return RedirectToCard(last4);
    }

    public IActionResult OnPostDeleteCard(string cardName, string cardLast4, string last4)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "delete-card") is { } exploreBlocked)
            return exploreBlocked;
        // A failed removal reports a Reason. The card is kept, and the page returns to the card's
        // panel rather than the page top.
        var removal = _data.DeleteCreditCard(cardName, cardLast4);
        if (removal.Deleted)
        {
            SuccessMessage = $"✓ Removed {removal.Label} from your cards. Any matching account on Accounts keeps its transactions and balances and reads as not tracked again.";
            Anchor = "card-msg";
            return RedirectToPage();
        }

        // For "ambiguous", the first attachment entry is shown as the description of the
        // duplicate. For "attached", all the entries are described.
        var message = removal.Reason switch
        {
            "not_found" => "⚠️ That card is no longer in your card list — nothing changed.",
            "ambiguous" => $"⚠️ {removal.Label} has {removal.Attachments![0]}, so BrimeMex cannot tell which row you mean. Nothing was changed — fix the duplicate in credit-card-tracker.csv first.",
            "attached" => $"⚠️ {removal.Label} still has {AccountsModel.DescribeAttachments(removal.Attachments!)}, so removing it would orphan those records. Nothing was changed. "
                + "Remove its perk rows (hidden rows still count) and delete its balance transfers on Balance transfers first — or, to retire the card and keep every record, close the matching account on Accounts.",
            _ => "⚠️ Couldn't remove that card — nothing changed.",
        };

        SuccessMessage = message;
        return RedirectToCard(last4);
    }

    /// <summary>
    /// Every perk handler and failed card deletion ends here. A blank key gives a plain redirect.
    /// Otherwise the key is trimmed and escaped into a fragment, so " 1234 " becomes
    /// "/Cards#card-1234".
    /// </summary>
    private IActionResult RedirectToCard(string? last4)
    {
        Anchor = "card-msg";
        var key = (last4 ?? "").Trim();
        return string.IsNullOrWhiteSpace(key)
            ? RedirectToPage()
            : Redirect("/Cards#card-" + Uri.EscapeDataString(key));
    }
}

/// <summary>
/// Bound from the add-card form. Nullable amounts keep a blank field apart from 0, which
/// KeepDraftUntilAnswered depends on.
/// </summary>
public class NewCardForm
{
    public string CardName { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string Last4 { get; set; } = "";
    public decimal? CurrentBalance { get; set; }
    public decimal? CreditLimit { get; set; }
    public string PurchaseApr { get; set; } = "";
    public DateTime? PromoEnds { get; set; }
    public decimal? MinPayment { get; set; }
    public DateTime? PaymentDueDate { get; set; }
    public string Autopay { get; set; } = "";
    public string Notes { get; set; } = "";

    // The Accounts account the card was registered from. Set only from the read-only prefill link;
    // a save that carries it also records that balance as belonging to that account.
    public int? FromAccountId { get; set; }
}

// What the form knows about why it was opened this way. Carried from OnGet to the Razor page
// through Prefill.
public sealed record CardAccountPrefill(bool IsFilled, string Message)
{
    /// <summary>
    /// Filled means NewCard was populated from the account. Withheld means the form stays blank and
    /// Message explains why.
    /// </summary>
    public static CardAccountPrefill Filled(string message) => new(true, message);
    public static CardAccountPrefill Withheld(string message) => new(false, message);
}

/// <summary>
/// Bound from the add-perk form. Type and Frequency default to "SignupBonus" and "OneTime" when not
/// posted. The two nullable spend amounts become 0 when the perk is built.
/// </summary>
public class NewCardPerkForm
{
    public string CardName { get; set; } = "";
    public string Last4 { get; set; } = "";
    public string Type { get; set; } = "SignupBonus";
    public string Title { get; set; } = "";
    public string Value { get; set; } = "";
    public decimal? SpendRequired { get; set; }
    public decimal? SpendSoFar { get; set; }
    public DateTime? Deadline { get; set; }
    public string Frequency { get; set; } = "OneTime";
    public DateTime? ExpectedPost { get; set; }
    public string SourceNote { get; set; } = "";
}
