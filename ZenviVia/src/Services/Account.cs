/*
 * Holds one account's stored fields plus static rules that turn form input into a stored type and
 * subtype pair and classify such pairs. FindAccountKind maps retired kind names and then matches
 * an offered list. TryResolveAccountKind shapes the subtype through KindSubtype, and
 * CanonicalizeAccountKind applies the same mapping to stored pairs. IsLiabilityShape sorts pairs
 * into assets and liabilities, handing Business subtypes to a word parser that tokenizes the text,
 * normalizes words and reads from the right for the deciding head. IsInvestedOrRestricted marks
 * the invested or restricted bucket, and the card helpers match accounts to cards by name and
 * last-4 digits.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

public class Account
{
    public int AccountId { get; set; }

    public string AccountName { get; set; } = "";
    public string Institution { get; set; } = "";
    public string AccountType { get; set; } = "";
    public string AccountSubtype { get; set; } = "";
    public string Owner { get; set; } = "";
    public DateTime? OpenedDate { get; set; }
    /// <summary>Last-4 account number.</summary>
    public string Last4 { get; set; } = "";
    /// <summary>APY text as entered, e.g. "4.3%" / "0.01%". Free text, like Owner.</summary>
    public string Apy { get; set; } = "";
    public bool Closed { get; set; }
    public string Notes { get; set; } = "";

    /// <summary>Optional link to another account's ID.</summary>
    public int? LinkedPartnerId { get; set; }

    /// <summary>Whether this account is a liability by its own shape: a Loan, a Credit Card,
    /// a Business account with a liability subtype, or a Retirement "loan-out".</summary>
    [JsonIgnore]
    public bool IsLiability => IsLiabilityShape(AccountType, AccountSubtype);

    /// <summary>Key-less form of <see cref="IsLiability"/> for callers that have plain types.
    /// Loan and Credit Card types are liabilities whatever their subtype; a Business type
    /// classifies by its subtype; a Retirement subtype containing "loan-out" is a liability.</summary>
    public static bool IsLiabilityShape(string? accountType, string? accountSubtype)
    {
        // A null type or subtype is treated as empty, so a null type falls through every test and
        // gives false.
        var at = accountType ?? "";
        var st = accountSubtype ?? "";
        // This is a prefix test, so any type starting with "Loan", such as "Loans", is a liability
        // whatever its subtype.
        if (at.StartsWith("Loan", StringComparison.OrdinalIgnoreCase)) return true;
        if (IsCreditCardShape(at)) return true;
        // A Business type always returns here with the subtype parser's answer and never reaches
        // the Retirement test.
        if (at.StartsWith("Business", StringComparison.OrdinalIgnoreCase))
            return IsBusinessLiabilitySubtype(st);
        // Example: ("Retirement", "401k Loan-Out") is a liability, while ("Retirement", "401k") is
        // not.
        if (at.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)
            && st.Contains("loan-out", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Finds the offered kind matching a posted value. Retired kind values
    /// (Investment, HSA, 529) are mapped to their current kind first.</summary>
    public static AccountKindChoice? FindAccountKind(
        string? postedValue, IReadOnlyList<AccountKindChoice> offered)
    {
        // Null or whitespace-only input yields null without looking at the offered list.
        var value = (postedValue ?? "").Trim();
        if (value.Length == 0) return null;
        // The retired-value dictionary ignores case, so "investment" becomes "Brokerage" and "hsa"
        // becomes "HSA"; an offered list without the mapped kind then gives null.
        if (RetiredKindValues.TryGetValue(value, out var mapped)) value = mapped;

        // AccountKindChoice is a struct, so a miss returns the default value whose Value is null,
        // which the next line turns into a null result. If values repeat, the first match wins.
        var selected = offered.FirstOrDefault(
            kind => kind.Value.Equals(value, StringComparison.OrdinalIgnoreCase));
        if (selected.Value is null) return null;
        return selected;
    }

    /// <summary>Resolve a posted kind and typed subtype to the stored type and subtype pair.
    /// Returns false when the value resolves to no offered kind and is not a Liquid
    /// free-text pair.</summary>
    public static bool TryResolveAccountKind(string? postedValue, string? typedSubtype,
        IReadOnlyList<AccountKindChoice> offered,
        out string accountType, out string accountSubtype)
    {
        var subtype = (typedSubtype ?? "").Trim();
        var offeredKind = FindAccountKind(postedValue, offered);
        // Example with AccountKindChoices: posted "Savings" with typed "Reserve" gives ("Liquid",
        // "Savings Reserve").
        if (offeredKind is { } kind)
        {
            accountType = kind.AccountType;
            accountSubtype = KindSubtype(subtype, kind);
            return true;
        }

        // Free text is accepted only for Liquid with a typed subtype.
        if (string.Equals((postedValue ?? "").Trim(), "Liquid", StringComparison.OrdinalIgnoreCase)
            && subtype.Length > 0)
        {
            // AccountKindChoices has no kind valued "Liquid", so with that list this branch is how
            // a Liquid pair gets a custom subtype, stored as typed, e.g. ("Liquid", "Petty cash");
            // "Liquid" with an empty subtype fails.
            accountType = "Liquid";
            accountSubtype = subtype;
            return true;
        }

        // Out values are empty strings on failure, so callers must check the return value before
        // using them.
        accountType = "";
        accountSubtype = "";
        return false;
    }

    /// <summary>
    /// Rewrites a stored pair whose type is a retired kind value into the current kind's type and
    /// subtype; any other pair comes back as given, with nulls turned into empty strings and no
    /// trimming.
    /// </summary>
    public static (string AccountType, string AccountSubtype) CanonicalizeAccountKind(string? accountType,
        string? accountSubtype)
    {
        if (!RetiredKindValues.TryGetValue((accountType ?? "").Trim(), out var kindValue))
            return (accountType ?? "", accountSubtype ?? "");

        // Every value the retired dictionary maps to is a Value in AccountKindChoices, so First
        // finds a match; a mapping to a value absent from that list would make First throw.
        var kind = AccountKindChoices.First(k => k.Value == kindValue);
        // Example: ("Investment", "Roth") becomes ("Liquid", "Brokerage Roth"), and ("529", "")
        // becomes ("Liquid", "529").
        return (kind.AccountType, KindSubtype((accountSubtype ?? "").Trim(), kind));
    }

    /// <summary>
    /// Builds the stored subtype for a matched kind from typed text that both callers have already
    /// trimmed.
    /// </summary>
    private static string KindSubtype(string typed, AccountKindChoice kind)
    {
        // Empty text takes the kind's default, e.g. "Checking"; kinds with no default return an
        // empty subtype here.
        if (typed.Length == 0) return kind.DefaultSubtype;
        if (kind.DefaultSubtype.Length == 0) return typed; // no common family: typed text is the subtype

        // A typed subtype that already names the kind's family (markers match as WORDS — a
        // "saving" token is not savings) is kept as typed; otherwise the default is prefixed.
        var words = Regex.Split(typed.ToLowerInvariant(), @"[^a-z0-9]+");
        // Multi-word markers such as "money market" match as a substring ignoring case;
        // single-word markers must equal a whole token of the lowercased text split on
        // non-alphanumerics.
        bool IsMarked(string marker) => marker.Contains(' ')
            ? typed.Contains(marker, StringComparison.OrdinalIgnoreCase)
            : words.Contains(marker);
        // Examples for Savings: "High-yield savings" is kept since "savings" is a token, while
        // "Saving goal" has no marker word and becomes "Savings Saving goal".
        return kind.SubtypeMarkers.Any(IsMarked) ? typed : $"{kind.DefaultSubtype} {typed}";
    }

    /// <summary>Whether an account falls in the "invested or restricted" bucket: an
    /// investment or brokerage account, or one restricted to education (529) or health (HSA)
    /// savings. Everything else is the liquid portion of net worth.</summary>
    public static bool IsInvestedOrRestricted(string? accountType, string? accountSubtype)
    {
        var at = accountType ?? "";
        var st = accountSubtype ?? "";
        // These are plain substring tests, unlike the whole-word test in IsRestrictedUse, so a
        // type such as "Investments" also counts.
        if (at.Contains("Investment", StringComparison.OrdinalIgnoreCase)
            || at.Contains("Brokerage", StringComparison.OrdinalIgnoreCase)
            || st.Contains("Brokerage", StringComparison.OrdinalIgnoreCase)) return true;
        // Any other pair counts only when it names 529 or HSA.
        return IsRestrictedUse(at, st);
    }

    /// <summary>529 education or HSA health account. Kind words match as whole words only.</summary>
    public static bool IsRestrictedUse(string? accountType, string? accountSubtype)
    {
        // String concatenation treats null as empty, so nulls need no guard. Example: ("Liquid",
        // "529 plan") splits into liquid, 529, plan and is restricted; "HSA2" stays the single
        // token "hsa2" and is not.
        var words = Regex.Split((accountType + " " + accountSubtype).ToLowerInvariant(), @"[^a-z0-9]+");
        return words.Contains("529") || words.Contains("hsa");
    }

    /// <summary>
    /// True only when the trimmed type equals, ignoring case, one of the five AccountTypeChoices
    /// values; "Loan", which appears only in InventoryAccountKindChoices, is not bounded.
    /// </summary>
    public static bool IsBoundedAccountType(string? accountType)
    {
        var value = (accountType ?? "").Trim();
        if (value.Length == 0) return false;

        foreach (var choice in AccountTypeChoices)
        {
            if (choice.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Looks up an exact listed Business subtype label, ignoring case and surrounding spaces. On a
    /// miss it returns false with isLiability left false; on a hit isLiability carries the listed
    /// role.
    /// </summary>
    public static bool TryGetStructuredBusinessRole(string? accountSubtype, out bool isLiability)
    {
        isLiability = false;
        var subtype = (accountSubtype ?? "").Trim();
        if (subtype.Length == 0) return false;

        foreach (var choice in BusinessSubtypeChoices)
        {
            if (subtype.Equals(choice.Label, StringComparison.OrdinalIgnoreCase))
            {
                isLiability = choice.IsLiability;
                return true;
            }
        }
        return false;
    }

    /// <summary>How a Business subtype classifies. A listed Business subtype uses its listed
    /// role; other text is split into words and read backward, and the rightmost asset head or
    /// debt word decides.</summary>
    public static bool IsBusinessLiabilitySubtype(string? accountSubtype)
    {
        // An empty subtype is treated as an asset.
        var subtype = (accountSubtype ?? "").Trim();
        if (subtype.Length == 0) return false;
        // A listed label decides outright, so "Business Certificate of Deposit" is an asset
        // without any word parsing.
        if (TryGetStructuredBusinessRole(subtype, out var structuredLiability))
            return structuredLiability;

        // Tokens carry lowercase text plus start and end offsets, which the delimiter and
        // joined-word checks rely on.
        var words = TokenizeSubtypeWords(subtype);
        if (words.Count == 0) return false;

        // A debt role that ends at a non-space delimiter marks a liability.
        if (HasDelimitedBusinessDebtToken(subtype, words)) return true;

        // texts mirrors words as plain strings for the head scan, while words keeps the offsets
        // for the role checks.
        var texts = words.Select(token => token.Value).ToList();

        // Trailing account numbers and Account/Balance wrappers are never the head.
        int cut = -1;
        // Reads right to left and stops at the first word that is an asset head or a debt token,
        // so the word nearest the end decides. Example: "Operating Checking 1234" skips 1234 and
        // stops on checking; "Equipment Loan" stops on loan.
        for (int i = texts.Count - 1; i >= 0; i--)
        {
            var word = texts[i];
            if (IsAccountNumberFragment(word)
                || IsBusinessSubtypeTrailingWrapper(word)) continue;
            if (IsBusinessAssetHeadAt(texts, i)) { cut = i; break; }
            if (IsBusinessDebtToken(word)) { cut = i; break; } // nearer word concludes debt
        }
        // When the scan found no head, or stopped on a debt word, this block is skipped and the
        // final test decides.
        if (cut >= 0 && IsBusinessAssetHeadAt(texts, cut))
        {
            // Debt secured or backed by an asset stays a liability.
            if (HasCollateralizedBusinessDebtRoleBeforeHead(words, cut)) return true;
            // Normalizing strips trailing digits and wrappers, so a head such as "cd01" still
            // reads as "cd".
            var headText = NormalizeBusinessSemanticWord(texts[cut]);
            var cd = headText == "cd" || headText == "cds";
            // Scans left from the word before the head with the payoff barrier on: "Loan payoff
            // CD" finds no debt and is an asset, while "Loan payoff balance CD" does, because
            // balance sets the debt flag before payoff is reached.
            bool debt = HasBusinessDebtRoleThrough(words, cut - 1, allowPayoffAssetBarrier: true);
            // Only a CD head preceded by a debt role can still be a liability.
            if (!(cd && debt)) return false;
        }
        // Reached when the head is a debt word, no head was found, or a CD follows a debt role;
        // any debt token anywhere then marks a liability, e.g. "Loan CD".
        return texts.Any(IsBusinessDebtToken);
    }

    /// <summary>
    /// Recognizes "&lt;debt role&gt; secured by &lt;asset&gt;" or "backed by": the two words before
    /// the head must be "secured" or "backed" and then "by", with a debt role ending just before
    /// them. Example: "Loan secured by savings" is a liability.
    /// </summary>
    private static bool HasCollateralizedBusinessDebtRoleBeforeHead(
        IReadOnlyList<SubtypeToken> tokens, int assetHeadIndex)
    {
        // Requiring an index of at least 3 guarantees a word exists before "secured by".
        if (assetHeadIndex >= 3
            && tokens[assetHeadIndex - 1].Value.Equals("by", StringComparison.Ordinal)
            && tokens[assetHeadIndex - 2].Value is "secured" or "backed"
            && HasBusinessDebtRoleThrough(tokens, assetHeadIndex - 3, false)) return true;
        return false;
    }

    /// <summary>
    /// Checks each adjacent token pair, and where the gap holds a character other than whitespace,
    /// such as "-" or "/", a debt role ending at the left token means liability. Example: "Loan -
    /// Operating Savings" is a liability although savings comes last.
    /// </summary>
    private static bool HasDelimitedBusinessDebtToken(string subtype, IReadOnlyList<SubtypeToken> tokens)
    {
        for (int i = 0; i < tokens.Count - 1; i++)
        {
            // Pairs split only by a case change touch with an empty gap and never count as
            // delimited.
            if (HasNonWhitespaceSeparator(subtype, tokens[i].End, tokens[i + 1].Start)
                && HasBusinessDebtRoleThrough(tokens, i, false)) return true;
        }
        return false;
    }

    /// <summary>
    /// Walks left from tokenIndex looking for a debt head; an asset head, or running past the first
    /// token, ends the walk with false.
    /// </summary>
    private static bool HasBusinessDebtRoleThrough(
        IReadOnlyList<SubtypeToken> tokens, int tokenIndex, bool allowPayoffAssetBarrier)
    {
        // The flag records a balance wrapper or a word such as payable or outstanding seen so far;
        // it only affects how a payoff word is treated.
        bool debt = false;
        while (tokenIndex >= 0)
        {
            var word = tokens[tokenIndex].Value;
            if (IsAccountNumberFragment(word) || IsBusinessSubtypeTrailingWrapper(word))
            {
                var canonicalWrapper = NormalizeBusinessSemanticWord(word);
                // Account numbers and wrappers are skipped, and a balance wrapper also sets the
                // flag.
                if (canonicalWrapper is "balance" or "balances") debt = true;
                tokenIndex--;
                continue;
            }
            if (IsBusinessAssetHead(word))
            {
                return false;
            }
            if (word.Equals("payoff", StringComparison.Ordinal))
            {
                // With the barrier on, a payoff reached before any debt wording ends the walk as
                // not debt; otherwise payoff is skipped.
                if (allowPayoffAssetBarrier && !debt) return false;
                tokenIndex--;
                continue;
            }
            // A recognized debt phrase ending at this token settles the walk as debt.
            if (IsCanonicalBusinessDebtHeadEndingAt(tokens, tokenIndex)) return true;

            if (word is "amount" or "amounts" or "payable" or "principal" or "principals"
                or "facilities" or "outstanding" or "payables" or "facility") debt = true;
            tokenIndex--;
        }
        return false;
    }

    /// <summary>
    /// Decides whether a debt head ends at tokenIndex, first by known multi-word phrases, then by
    /// rejoining the tokens that touch it with no gap.
    /// </summary>
    private static bool IsCanonicalBusinessDebtHeadEndingAt(IReadOnlyList<SubtypeToken> tokens, int tokenIndex)
    {
        if (IsCanonicalDelimitedBusinessDebtHead(tokens, tokenIndex)) return true;

        int startIndex = tokenIndex;
        // Tokens split only at a case change share an end and start offset, so this walks back
        // over one joined word; "BizCredit" rejoins as "bizcredit".
        while (startIndex > 0 && tokens[startIndex - 1].End == tokens[startIndex].Start)
        {
            startIndex--;
        }

        var candidate = string.Concat(tokens.Skip(startIndex).Take(tokenIndex - startIndex + 1)
            .Select(token => token.Value));
        var normalized = NormalizeBusinessSemanticWord(candidate);
        const string anyCreditHead = "credit";
        // Bare "credit" fails the length test, so only a longer word containing it, such as
        // "bizcredit", counts, and words ending in "creditunion" are excluded.
        bool compactDebt = IsBusinessLoanWord(candidate)
            || IsClosedBusinessDebtCompound(candidate)
            || (normalized.Length > anyCreditHead.Length
                && normalized.Contains(anyCreditHead, StringComparison.Ordinal)
                // "credit union" stays an asset.
                && !normalized.EndsWith("creditunion", StringComparison.Ordinal));
        // A rejoined word that also reads as an asset head is not debt.
        return compactDebt && !IsBusinessAssetHead(candidate);
    }

    /// <summary>
    /// True when the text between two token offsets holds any non-whitespace character; end is the
    /// next token's start.
    /// </summary>
    private static bool HasNonWhitespaceSeparator(string subtype, int start, int end)
    {
        var separator = subtype.AsSpan(start, end - start);
        for (int i = 0; i < separator.Length; i++)
        {
            if (!char.IsWhiteSpace(separator[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// Matches a debt phrase ending at tokenIndex: a loan word or "loc", "credit card", "line of
    /// credit", "revolving credit", "credit" followed by account or line, "credit line", "credit
    /// facility", a word starting with "creditor", and account or note payable.
    /// </summary>
    private static bool IsCanonicalDelimitedBusinessDebtHead(
        IReadOnlyList<SubtypeToken> tokens, int tokenIndex)
    {
        var word = tokens[tokenIndex].Value;
        if (IsBusinessLoanWord(word) || word.Equals("loc", StringComparison.Ordinal)) return true;
        if ((word == "card" || word == "cards")
            && tokenIndex >= 1
            && tokens[tokenIndex - 1].Value.Equals("credit", StringComparison.Ordinal)) return true;
        if (word.Equals("credit", StringComparison.Ordinal) && tokenIndex >= 2
            && tokens[tokenIndex - 1].Value.Equals("of", StringComparison.Ordinal)
            && tokens[tokenIndex - 2].Value is "line" or "lines") return true;
        if (word.Equals("credit", StringComparison.Ordinal) && tokenIndex >= 1
            && tokens[tokenIndex - 1].Value.Equals("revolving", StringComparison.Ordinal))
            return true;
        if (word.Equals("credit", StringComparison.Ordinal) && tokenIndex + 1 < tokens.Count
            && tokens[tokenIndex + 1].Value is "account" or "accounts" or "line" or "lines") return true;
        if ((word == "line" || word == "lines")
            && tokenIndex >= 1
            && tokens[tokenIndex - 1].Value.Equals("credit", StringComparison.Ordinal)) return true;
        if ((word == "facility" || word == "facilities")
            && tokenIndex >= 1
            && tokens[tokenIndex - 1].Value.Equals("credit", StringComparison.Ordinal)) return true;
        if (word.StartsWith("creditor", StringComparison.Ordinal)) return true;
        // Account payable / Notes payable.
        return word.StartsWith("payable", StringComparison.Ordinal) && tokenIndex >= 1
            && tokens[tokenIndex - 1].Value is "account" or "accounts" or "note" or "notes";
    }

    // Closed word lists; forms are listed explicitly, with no inflectional stemming.
    private static readonly string[] BusinessAssetHeadNouns = [
        "savings", "checking", "fund", "funds", "deposit", "deposits", "reserve", "reserves",
        "escrow", "sweep", "market", "receivable", "receivables", "security", "securities",
        "cd", "cds", "right", "rights", "asset", "assets", "share", "shares"];
    /// <summary>
    /// Exact debt words used by IsBusinessDebtToken.
    /// </summary>
    private static readonly string[] BusinessDebtWords = ["loan", "loans", "loc"];
    /// <summary>
    /// Words that wrap a head without naming it; NormalizeBusinessSemanticWord also strips them as
    /// suffixes.
    /// </summary>
    private static readonly string[] BusinessSubtypeTrailingWrappers = [
        "account", "accounts", "acct", "accts", "balance", "balances"
    ];
    /// <summary>
    /// Prefixes that make a word a debt token, e.g. "mortgages" or "payables".
    /// </summary>
    private static readonly string[] BusinessDebtStems = [
        "credit", "mortgage", "payable"];

    /// <summary>
    /// Repeats until nothing changes: strips trailing digits, then one "x" left before them, then a
    /// wrapper that is a strict suffix. Example: "loanacct1234" drops 1234 and then acct, giving
    /// "loan", and "checkingx5678" gives "checking". A bare wrapper such as "account" stays, since
    /// the suffix must be shorter than the word.
    /// </summary>
    private static string NormalizeBusinessSemanticWord(string word)
    {
        var normalized = word;
        bool changed = true;
        while (changed && normalized.Length > 0)
        {
            changed = false;
            int end = normalized.Length;
            while (end > 0 && char.IsDigit(normalized[end - 1])) end--;
            if (end < normalized.Length)
            {
                normalized = normalized[..end];
                // The length check keeps a lone "x", as left by "x1234", intact.
                if (normalized.Length > 1 && normalized.EndsWith("x", StringComparison.Ordinal))
                {
                    normalized = normalized[..^1];
                }
                changed = true;
            }
            var wrapper = BusinessSubtypeTrailingWrappers
                .OrderByDescending(wrapper => wrapper.Length)
                .FirstOrDefault(wrapper => normalized.Length > wrapper.Length
                    && normalized.EndsWith(wrapper, StringComparison.Ordinal));
            if (wrapper is not null)
            {
                normalized = normalized[..^wrapper.Length];
                changed = true;
            }
        }
        return normalized;
    }

    /// <summary>
    /// True when a word normalizes to a wrapper, e.g. "acct5678" or "balances".
    /// </summary>
    private static bool IsBusinessSubtypeTrailingWrapper(string word)
        => BusinessSubtypeTrailingWrappers.Contains(NormalizeBusinessSemanticWord(word), StringComparer.Ordinal);

    /// <summary>
    /// A broad test in which any word containing "credit" counts; in the head scan an asset head at
    /// the same position is tested first, so "credit union" stops there as an asset.
    /// </summary>
    private static bool IsBusinessDebtToken(string word)
        => BusinessDebtWords.Contains(word, StringComparer.Ordinal)
           || IsBusinessLoanWord(word)
           // Compact debt phrases written as one word ("creditcard", "lineofcredit").
           || IsClosedBusinessDebtCompound(word)
           || word.Contains("credit", StringComparison.Ordinal)
           || BusinessDebtStems.Any(stem => word.StartsWith(stem, StringComparison.Ordinal));

    /// <summary>
    /// Example: "autoloan" and "loanbalance" are loan words, while "loaner", "loaned", "loaning"
    /// and words starting with "sloan" are not.
    /// </summary>
    private static bool IsBusinessLoanWord(string word) => word == "loan" || word == "loans"
        || (word.Length >= 6 && word.EndsWith("loan", StringComparison.Ordinal))
        || (word.Length >= 7 && word.EndsWith("loans", StringComparison.Ordinal))
        || (word.StartsWith("loan", StringComparison.Ordinal)
            && word[4..] is "account" or "balance" or "payable" or "accounts"
                or "facility" or "balances" or "payables" or "acct" or "accts" or "facilities")
        || (word.Contains("loan", StringComparison.Ordinal)
            && !word.StartsWith("loaner", StringComparison.Ordinal)
            && !word.StartsWith("loaned", StringComparison.Ordinal)
            && !word.StartsWith("loaning", StringComparison.Ordinal)
            && !word.StartsWith("sloan", StringComparison.Ordinal));

    /// <summary>
    /// Works on the normalized word, so "creditcardacct" still matches.
    /// </summary>
    private static bool IsClosedBusinessDebtCompound(string word)
    {
        var normalized = NormalizeBusinessSemanticWord(word);
        return normalized.EndsWith("creditcard", StringComparison.Ordinal)
            || normalized.EndsWith("creditcards", StringComparison.Ordinal)
            || normalized.EndsWith("lineofcredit", StringComparison.Ordinal)
            || normalized.EndsWith("linesofcredit", StringComparison.Ordinal)
            || normalized.EndsWith("creditfacility", StringComparison.Ordinal)
            || normalized.EndsWith("creditfacilities", StringComparison.Ordinal);
    }

    /// <summary>
    /// Splits at any character that is not a letter or digit and inside runs at
    /// IsJoinedSubtypeWordBoundary, lowercasing each token and recording Start inclusive and End
    /// exclusive in the original text.
    /// </summary>
    private static List<SubtypeToken> TokenizeSubtypeWords(string subtype)
    {
        var tokens = new List<SubtypeToken>();
        int tokenStart = -1;
        for (int i = 0; i < subtype.Length; i++)
        {
            if (char.IsLetterOrDigit(subtype[i]))
            {
                if (tokenStart < 0) tokenStart = i;
                else if (IsJoinedSubtypeWordBoundary(subtype, i))
                {
                    // A joined split closes the token and opens the next at the same index,
                    // leaving a zero-width gap.
                    tokens.Add(new SubtypeToken(
                        subtype[tokenStart..i].ToLowerInvariant(), tokenStart, i));
                    tokenStart = i;
                }
            }
            else if (tokenStart >= 0)
            {
                tokens.Add(new SubtypeToken(
                    subtype[tokenStart..i].ToLowerInvariant(), tokenStart, i));
                tokenStart = -1;
            }
        }
        // Flushes a token that runs to the end of the text.
        if (tokenStart >= 0) tokens.Add(new SubtypeToken(subtype[tokenStart..].ToLowerInvariant(), tokenStart, subtype.Length));
        return tokens;
    }

    /// <summary>
    /// Splits after a digit run ("401k" gives 401 and k), before a capital that follows a lowercase
    /// letter, and before the last capital of a run followed by lowercase ("HELOCLoan" gives heloc
    /// and loan). Letters followed by digits stay joined, as in "Acct1234".
    /// </summary>
    private static bool IsJoinedSubtypeWordBoundary(string subtype, int index)
    {
        var current = subtype[index];
        var previous = subtype[index - 1];
        // "CDs" never splits between C and D, and a capital pair followed by a plural s and then
        // the end or a non-lowercase character stays whole, so "ATMs" is one token.
        bool cdPlural = previous == 'C' && current == 'D'
            && index + 1 < subtype.Length && subtype[index + 1] == 's';
        bool acronymPlural = char.IsUpper(current) && char.IsUpper(previous)
            && index + 1 < subtype.Length && subtype[index + 1] == 's'
            && (index + 2 >= subtype.Length || !char.IsLower(subtype[index + 2]));
        return (!char.IsDigit(current) && char.IsDigit(previous))
            || (char.IsUpper(current) && !cdPlural && !acronymPlural
                && (char.IsLower(previous)
                    || (char.IsUpper(previous) && index + 1 < subtype.Length
                        && char.IsLower(subtype[index + 1]))));
    }

    /// <summary>
    /// A word is an asset head when its normalized form equals a listed noun, ends in a listed noun
    /// of four or more letters such as "opsavings", or is a payable-on-death compound; "cd" and
    /// "cds" match only whole.
    /// </summary>
    private static bool IsBusinessAssetHead(string word)
    {
        var normalized = NormalizeBusinessSemanticWord(word);
        return IsClosedBusinessAssetCompound(normalized)
            || BusinessAssetHeadNouns.Any(noun => normalized.Equals(noun, StringComparison.Ordinal)
                || (noun.Length >= 4
                    && normalized.Length > noun.Length
                    && normalized.EndsWith(noun, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Adds two-word asset heads the single-word test cannot see: "credit union" and "payable on
    /// death" or "payable upon death".
    /// </summary>
    private static bool IsBusinessAssetHeadAt(IReadOnlyList<string> words, int wordIndex)
    {
        if (IsBusinessAssetHead(words[wordIndex])) return true;
        // "Credit union" names a depository institution, so its head is an asset.
        if (words[wordIndex].Equals("union", StringComparison.Ordinal)
            && wordIndex >= 1
            && words[wordIndex - 1].Equals("credit", StringComparison.Ordinal)) return true;
        return words[wordIndex].Equals("death", StringComparison.Ordinal)
            && wordIndex >= 2
            && words[wordIndex - 1] is "on" or "upon"
            && words[wordIndex - 2].StartsWith("payable", StringComparison.Ordinal);
    }

    /// <summary>
    /// Expects a word that has already been normalized.
    /// </summary>
    private static bool IsClosedBusinessAssetCompound(string word)
        => word.EndsWith("deathcd", StringComparison.Ordinal)
           || word.EndsWith("deathcds", StringComparison.Ordinal)
           || word.EndsWith("payableondeath", StringComparison.Ordinal)
           || word.EndsWith("payableupondeath", StringComparison.Ordinal);

    /// <summary>
    /// Strips leading x, # and * and requires only digits to remain, so "x1234" and "1234" match
    /// but a bare "x" does not.
    /// </summary>
    private static bool IsAccountNumberFragment(string word)
    {
        if (word.Length == 0) return false;
        var digits = word.TrimStart('x', '#', '*');
        return digits.Length > 0 && digits.All(char.IsDigit);
    }

    /// <summary>
    /// A prefix test that ignores case; null gives false.
    /// </summary>
    public static bool IsCreditCardShape(string? accountType)
        => accountType?.StartsWith("Credit Card", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>Whether an account and a card are the same card: the names match and, when
    /// both carry last-4 digits, those digits match too.</summary>
    public static bool SameCard(string? accountName, string? accountLast4, string? cardName, string? cardLast4)
    {
        if (!CouldBeTheSameCard(accountName, cardName)) return false;
        var accountDigits = DigitsOnly(accountLast4);
        var cardDigits = DigitsOnly(cardLast4);
        // Missing digits on either side do not block a match: ("Visa", "1234") matches ("visa",
        // "") but not ("Visa", "5678").
        return accountDigits.Length == 0 || cardDigits.Length == 0
            || string.Equals(accountDigits, cardDigits, StringComparison.Ordinal);
    }

    /// <summary>
    /// Trimmed names are compared ignoring case, and two empty names never match.
    /// </summary>
    public static bool CouldBeTheSameCard(string? accountName, string? cardName)
    {
        var name = (accountName ?? "").Trim();
        return string.Equals(name, (cardName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            && name.Length > 0;
    }

    /// <summary>
    /// Keeps only digit characters, so "x-1234" gives "1234"; null or empty gives an empty string.
    /// </summary>
    public static string DigitsOnly(string? value)
        => string.IsNullOrEmpty(value) ? "" : new string(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Value is lowercase text, and Start and End index the original subtype string, with End
    /// exclusive.
    /// </summary>
    private readonly record struct SubtypeToken(string Value, int Start, int End);

    /// <summary>
    /// Label is matched whole, ignoring case, by TryGetStructuredBusinessRole, and IsLiability is
    /// the role it reports.
    /// </summary>
    public readonly record struct BusinessSubtypeChoice(string Label, bool IsLiability);

    /// <summary>
    /// These labels override word parsing in IsBusinessLiabilitySubtype.
    /// </summary>
    public static readonly IReadOnlyList<BusinessSubtypeChoice> BusinessSubtypeChoices = new[]
    {
        new BusinessSubtypeChoice("Business Checking", false),
        new BusinessSubtypeChoice("Business Savings", false),
        new BusinessSubtypeChoice("Business Money Market", false),
        new BusinessSubtypeChoice("Business Credit Card", true),
        new BusinessSubtypeChoice("Business Loan", true),
        new BusinessSubtypeChoice("Business Line of Credit", true),
        new BusinessSubtypeChoice("Business Merchant Cash Advance", true),
        new BusinessSubtypeChoice("Business Equipment Financing", true),
        new BusinessSubtypeChoice("Business Certificate of Deposit", false),
        new BusinessSubtypeChoice("Business Bank Account", false),
    };

    /// <summary>The five broad account types.</summary>
    public static readonly IReadOnlyList<AccountTypeChoice> AccountTypeChoices = new AccountTypeChoice[]
    {
        new("Liquid", "Liquid (checking, savings, brokerage)"),
        new("Retirement", "Retirement (401k, IRA, pension)"),
        new("Credit Card", "Credit Card"),
        new("Real Estate", "Real Estate"),
        new("Business", "Business (counts on /Business, not personal Net Worth)"),
    };

    /// <summary>
    /// Value is what IsBoundedAccountType compares, and Label is display text.
    /// </summary>
    public readonly record struct AccountTypeChoice(string Value, string Label);

    /// <summary>
    /// Value is matched against posted input and AccountType is stored. DefaultSubtype fills or
    /// prefixes the subtype, and when it is empty, typed text passes through unchanged.
    /// SubtypeMarkers say when typed text already names the family.
    /// </summary>
    public readonly record struct AccountKindChoice(string Value, string Label,
        string AccountType, string DefaultSubtype, string[] SubtypeMarkers);

    // Offered account kinds, separate from the broad AccountTypeChoices.
    public static readonly IReadOnlyList<AccountKindChoice> AccountKindChoices = new AccountKindChoice[]
    {
        new("Checking", "Checking", "Liquid", "Checking", ["checking"]),
        new("Savings", "Savings or money market", "Liquid", "Savings", ["savings", "money market"]),
        new("Brokerage", "Brokerage or taxable investment", "Liquid", "Brokerage", ["brokerage"]),
        new("529", "529 education savings", "Liquid", "529", ["529"]),
        new("HSA", "HSA (health savings account)", "Retirement", "HSA", ["hsa", "health savings"]),
        new("Retirement", "Retirement account (401k, IRA, pension)", "Retirement", "", []),
        new("Credit Card", "Credit Card", "Credit Card", "", []),
        new("Real Estate", "Real Estate", "Real Estate", "", []),
        new("Business", "Business (counts on /Business, not personal Net Worth)", "Business", "", []),
    };

    /// <summary>
    /// The same kinds plus a Loan kind that stores type "Loan", which IsLiabilityShape treats as a
    /// liability; pass this list as the offered list wherever loans may be chosen.
    /// </summary>
    public static readonly IReadOnlyList<AccountKindChoice> InventoryAccountKindChoices =
        AccountKindChoices.Append(new AccountKindChoice(
            "Loan", "Loan (mortgage, auto, student, personal)", "Loan", "", []))
        .ToArray();

    // Retired kind values mapped to the kind that now stands for them.
    private static readonly IReadOnlyDictionary<string, string> RetiredKindValues =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Investment"] = "Brokerage",
            ["HSA"] = "HSA",
            ["529"] = "529",
        };
}
