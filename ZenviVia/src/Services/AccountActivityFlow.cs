using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// Reads account-activity transactions: transfers between the user's own accounts that carry
/// the account-activity stamp, and whether such a transfer counts as funding toward a goal.
/// </summary>
public static class AccountActivityFlow
{
    /// <summary>The prefix stamped on the transfer group id of every account-activity transaction.</summary>
    public const string StampPrefix = "acct-activity-";

    /// <summary>How many trailing words of the label are tested against the funding terms.</summary>
    private const int MaxFundingWords = 2;

    /// <summary>
    /// The terms that mark external funding: a contribution or a loan repayment. Plural forms
    /// are listed alongside the singulars because the label is free text.
    /// </summary>
    private static readonly HashSet<string> ExternalFunding = new(StringComparer.OrdinalIgnoreCase)
    {
        "contribution", "contributions", "loan repayment", "loan repayments",
    };

    /// <summary>
    /// Words that, directly before a funding term, mean the entry is not new funding: a
    /// <c>rollover</c> or a <c>conversion</c> contribution is not a contribution.
    /// </summary>
    private static readonly HashSet<string> DisqualifyingModifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "rollover", "rollovers",
        "conversion", "conversions", "converted",
        "recharacterization", "recharacterized",
        "excess", "returned",
        "reversal", "reversed", "reversing",
        "corrective", "correction", "corrected", "adjusted", "adjustment",
        "forfeiture", "forfeited",
        // Direction words: a "transfer contribution" or "withdrawal contribution" names a move
        // between accounts, not external funding.
        "transfer", "transfers", "transferred", "withdrawal", "withdrawn",
    };

    /// <summary>True when a transaction's stamped origin marks it account activity.</summary>
    public static bool IsAccountActivity(string? transferGroupId) =>
        transferGroupId is not null && transferGroupId.StartsWith(StampPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Does a stamped account-activity transaction read as an external contribution or loan
    /// repayment rather than a generic transfer?
    ///
    /// The label is the description, or the payee when the description is blank. It counts
    /// when its last one or two words, in any case, are a funding term and the word right
    /// before that term is not a disqualifying modifier:
    /// <list type="bullet">
    /// <item>"Opening our CD" / "IRA cleanup" / "401k transfer" / "savings transfers" /
    ///   "401(k) rollover contribution" → false;</item>
    /// <item>"IRA contribution" / "ira   contribution" / "401(k) contribution" /
    ///   "loan repayment" / "Loan Repayments" → true.</item>
    /// </list>
    /// A transaction without the stamp, or without any label, reads false.
    /// </summary>
    public static bool CountsAsGoalFunding(LedgerTransaction? t)
    {
        // Transfers without the stamp never count, whatever their label says.
        if (t is null || !IsAccountActivity(t.TransferGroupId))
        {
            return false;
        }

        // The description wins; the payee is read only when the description is blank.
        var label = String.IsNullOrWhiteSpace(t.Description) ? t.Payee : t.Description;
        if (String.IsNullOrWhiteSpace(label))
        {
            return false;
        }

        // The last two words first, then the last word alone, so "loan repayment" is matched
        // as a whole and "IRA contribution" through its last word.
        var words = Tokenize(label);
        // A label made only of punctuation or symbols yields no words.
        if (words.Length == 0)
        {
            return false;
        }

        // Two words are tried first; a one-word label tries only one. For "IRA contribution", "IRA
        // contribution" misses, then "contribution" matches with "IRA" beside it, so it counts.
        for (var n = Math.Min(MaxFundingWords, words.Length); n >= 1; n--)
        {
            if (ExternalFunding.Contains(String.Join(' ', words, words.Length - n, n)))
            {
                // Minus one when the funding term is the whole label, which then counts with
                // nothing to disqualify it.
                var beside = words.Length - n - 1;
                // The first match decides: "rollover loan repayment" matches two words with
                // "rollover" beside them and reads false, without trying "repayment" alone.
                return beside < 0 || !DisqualifyingModifiers.Contains(words[beside]);
            }
        }

        return false;
    }

    /// <summary>The words that make up a label: runs of letters and digits, split by everything else, so "401(k) rollover" reads 401, k, rollover and "401k transfer" reads 401k, transfer, whatever spacing or punctuation the description carried.</summary>
    private static string[] Tokenize(string label)
    {
        var words = new List<string>();
        var start = -1;
        for (var i = 0; i < label.Length; i++)
        {
            // Char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
            var letterOrDigit = Char.IsLetterOrDigit(label[i]);
            if (letterOrDigit && start < 0)
            {
                start = i;
            }
            else if (!letterOrDigit && start >= 0)
            {
                words.Add(label[start..i]);
                start = -1;
            }
        }

        // Keeps the last word when the label ends on a letter or digit.
        if (start >= 0)
        {
            words.Add(label[start..]);
        }

        return words.ToArray();
    }
}
