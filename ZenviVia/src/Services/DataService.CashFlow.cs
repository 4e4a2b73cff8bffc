/*
 * Keeps monthly cash-flow commitment plans in a CSV file and checks the ledger for a transaction
 * that matches the active plan. LoadCashFlowCommitments parses the rows, drops those with no
 * usable id or amount, and sorts them newest first. InstallCashFlowCommitment reloads the plans
 * inside WithDataWriteLock, gives the new plan the next id and rewrites the whole file through
 * WriteCashFlowCommitments. GetCashFlowCommitmentTracker takes the first Active plan in load
 * order. It asks FindCommitmentMatch for a recent outflow that is close in amount and whose payee
 * tokens, once payment words are stripped, equal the tokens of the plan's destination. The token
 * helpers lowercase the text and split it on anything that is not a letter, digit, mark or number
 * rune.
 */
using System.Globalization;
using System.Text;

namespace ZenviVia.Services;

public partial class DataService
{
    public List<CashFlowCommitmentPlan> LoadCashFlowCommitments()
    {
        // An unparsable or missing Id becomes 0, and a negative amount clamps to 0; the Where
        // below drops both kinds of row. Blank Cadence and Status fall back to Monthly and Active.
        // A row with no CreatedUtc gets DateTime.MinValue and sorts after every dated row.
        return ReadCsv(CashFlowCommitmentsFile)
            .Select(r => new CashFlowCommitmentPlan
            {
                Id = int.TryParse(r.GetValueOrDefault("Id", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : 0,
                Amount = Math.Max(0m, ParseMoney(r.GetValueOrDefault("Amount", ""))),
                Destination = r.GetValueOrDefault("Destination", "").Trim(),
                Cadence = string.IsNullOrWhiteSpace(r.GetValueOrDefault("Cadence", ""))
                    ? "Monthly" : r.GetValueOrDefault("Cadence", "").Trim(),
                StartBy = ParseDate(r.GetValueOrDefault("StartBy", "")),
                IfThenPlan = r.GetValueOrDefault("IfThenPlan", "").Trim(),
                Status = string.IsNullOrWhiteSpace(r.GetValueOrDefault("Status", ""))
                    ? "Active" : r.GetValueOrDefault("Status", "").Trim(),
                CreatedUtc = ParseDate(r.GetValueOrDefault("CreatedUtc", "")) ?? DateTime.MinValue,
                Notes = r.GetValueOrDefault("Notes", "").Trim()
            })
            .Where(p => p.Id > 0 && p.Amount > 0)
            .OrderByDescending(p => p.CreatedUtc)
            .ThenByDescending(p => p.Id)
            .ToList();
    }

    public CashFlowCommitmentPlan InstallCashFlowCommitment(
        decimal amount,
        string destination,
        string ifThenPlan,
        DateTime? startBy)
    {
        // Loading, choosing the id and rewriting the file all happen in one callback, so the id is
        // computed from the same rows that get written back.
        return WithDataWriteLock(() =>
        {
            var plans = LoadCashFlowCommitments();
            // The next id is one more than the largest loaded id, so ids 3 and 7 give 8. Rows the
            // loader dropped are not counted and are not written back either.
            int nextId = plans.Count == 0 ? 1 : plans.Max(r => r.Id) + 1;
            var plan = new CashFlowCommitmentPlan
            {
                Id = nextId,
                Amount = SavedMoney.ToCents(Math.Max(0m, amount)),
                Destination = string.IsNullOrWhiteSpace(destination)
                    ? "Long-term transfer" : destination.Trim(),
                Cadence = "Monthly",
                StartBy = startBy?.Date,
                IfThenPlan = string.IsNullOrWhiteSpace(ifThenPlan)
                    ? "When my income lands, I will set up this automatic transfer at the bank or provider that already moves the money."
                    : ifThenPlan.Trim(),
                Status = "Active",
                CreatedUtc = DateTime.UtcNow
            };
            // Older plans keep their Active status. The tracker picks the newest by CreatedUtc,
            // and since that is saved as a date only, plans installed on the same day tie and the
            // higher Id wins.
            plans.Add(plan);
            WriteCashFlowCommitments(plans);
            return plan;
        });
    }

    public CashFlowCommitmentTracker GetCashFlowCommitmentTracker(DateTime? asOf = null)
    {
        // Load order is newest CreatedUtc first, then highest Id, so this is the most recently
        // installed Active plan.
        var active = LoadCashFlowCommitments().FirstOrDefault(p => p.Status == "Active");
        if (active is null)
        {
            return new CashFlowCommitmentTracker
            {
                Title = "No installed commitment yet",
                Detail = "When the plan has room, record the transfer you intend to set up at your bank, payroll, brokerage, or card servicer. The next import can look for evidence that it landed."
            };
        }

        CashFlowCommitmentMatch? match = FindCommitmentMatch(active, asOf ?? DateTime.Today);
        if (match is not null)
        {
            return new CashFlowCommitmentTracker
            {
                Plan = active,
                Match = match,
                Tone = "good",
                Title = "Installed commitment appears in the ledger",
                Detail = $"A {SavedMoney.Exact(match.Amount)} transaction on {match.Date:MMM d}" +
                    (string.IsNullOrWhiteSpace(match.Payee) ? "" : $" ({match.Payee.Trim()})") +
                    $" lines up with the {active.AmountLabel}/mo commitment. Treat this as local evidence, not a bank connection."
            };
        }

        return new CashFlowCommitmentTracker
        {
            Plan = active,
            Tone = "review",
            Title = "Commitment recorded; waiting for import evidence",
            Detail = $"Look for a {active.AmountLabel}/mo transfer to {active.Destination}. Once the downloaded transactions show it, BrimeMex can mark this loop as landed."
        };
    }

    private CashFlowCommitmentMatch? FindCommitmentMatch(CashFlowCommitmentPlan plan, DateTime asOf)
    {
        // The search window opens seven days before StartBy, or before the creation date when
        // StartBy is empty. With StartBy on the 10th, candidates run from the 3rd through asOf.
        DateTime start = (plan.StartBy ?? plan.CreatedUtc.Date).AddDays(-7);
        // The tolerance is 5% of the plan amount but never less than 2. A 300 plan accepts 285 to
        // 315, while a 30 plan gets 2 rather than 1.50.
        decimal tolerance = Math.Max(2m, plan.Amount * 0.05m);
        // The provider tokens filter candidates, so a match also needs a payee naming the
        // destination's provider; when the destination names none, only a payee made of nothing
        // but payment words (such as ONLINE TRANSFER) matches.
        var provider = CommitmentProvider(plan.Destination);

        // Only outflows (negative amounts) dated inside the window that the register filter does
        // not exclude become candidates.
        List<Transaction> ledger = LoadTransactions();
        List<Transaction> candidates = ledger
            .Where(t => t.Date >= start && t.Date <= asOf && t.Amount < 0
                && !TransactionRegisterFilter.IsExcluded(t))
            .ToList();

        List<Account> creditAccounts = LoadAccounts()
            .Where(a => Account.IsCreditCardShape(a.AccountType))
            .ToList();
        HashSet<int> cardAccountIds = creditAccounts
            .Where(a => a.AccountId > 0)
            .Select(a => a.AccountId)
            .ToHashSet();
        HashSet<string> cardAccountNames = creditAccounts
            .Select(a => a.AccountName.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Amounts are compared as absolute values against the plan amount. Either the cleaned
        // payee or the raw payee can satisfy the provider test, and the newest qualifying
        // transaction is the one returned.
        return EligibleChargeTransactions(EligibleChargeGroups(candidates).SelectMany(g => g).ToList())
            .Where(t => Math.Abs(Math.Abs(t.Amount) - plan.Amount) <= tolerance
                && (CommitmentPayeeNamesProvider(t.Payee ?? "", provider)
                    || CommitmentPayeeNamesProvider(t.RawPayee ?? "", provider)))
            .OrderByDescending(t => t.Date)
            .Select(t => new CashFlowCommitmentMatch
            {
                Date = t.Date.Date,
                Amount = Math.Abs(t.Amount),
                Payee = string.IsNullOrWhiteSpace(t.Payee) ? t.RawPayee : t.Payee,
                Account = t.Account,
                Category = t.Category
            })
            .FirstOrDefault();
    }

    private static IEnumerable<string> CommitmentTokens(string? text)
    {
        // Null or blank text yields no tokens, which the provider and payee checks treat as an
        // empty name.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        // Unicode symbols and punctuation are not payee words. Keep
        // them out so a decorative note does not decide whether a charge is a
        // user act or generated review work.
        var tokens = new List<string>();
        var token = new StringBuilder();
        // FormC composition puts precomposed and combining forms of the same accented letter into
        // one form before comparison, and invariant lowercasing makes the tokens case-free.
        string normalized = text.Normalize(NormalizationForm.FormC).ToLowerInvariant();
        foreach (System.Text.Rune rune in normalized.EnumerateRunes())
        {
            UnicodeCategory category = System.Text.Rune.GetUnicodeCategory(rune);
            // Marks are kept so a combining accent stays inside its word. Any other rune ends the
            // current token, so "Vanguard-IRA" splits into "vanguard" and "ira".
            bool keep = System.Text.Rune.IsLetterOrDigit(rune)
                || category is UnicodeCategory.NonSpacingMark
                    or UnicodeCategory.SpacingCombiningMark
                    or UnicodeCategory.EnclosingMark
                    or UnicodeCategory.LetterNumber
                    or UnicodeCategory.OtherNumber;
            if (keep)
            {
                token.Append(rune.ToString());
            }
            else if (token.Length > 0)
            {
                tokens.Add(token.ToString());
                token.Clear();
            }
        }
        // The last token has no trailing separator to flush it, so it is added here.
        if (token.Length > 0)
        {
            tokens.Add(token.ToString());
        }

        return tokens;
    }

    private static List<string> CommitmentProvider(string? destination)
    {
        var name = CommitmentTokens(destination).ToList();
        // Only one trailing purpose word is removed, and only at the end of the name.
        if (name.Count > 0 && CommitmentPurposeSuffixes.Contains(name[^1]))
        {
            name.RemoveAt(name.Count - 1);
        }
        // The name counts as a provider only if some word contains a letter and is not a generic,
        // purpose or filler word. When it qualifies, the whole remaining list is returned, filler
        // words included, so the payee must contain those words too.
        return name.Any(w => w.EnumerateRunes().Any(System.Text.Rune.IsLetter)
                && !GenericCommitmentWords.Contains(w)
                && !CommitmentPurposeSuffixes.Contains(w)
                && w is not ("bank" or "money" or "transfer" or "of" or "to" or "at" or "and" or "the" or "for"))
            ? name
            : new List<string>();
    }

    private static bool CommitmentPayeeNamesProvider(string name, List<string> provider)
    {
        // Words that appear in the provider name are never stripped, even when they are also
        // descriptor words.
        bool Required(string word) => provider.Contains(word, StringComparer.OrdinalIgnoreCase);
        // Processor prefixes are removable unless the approved name is identical.
        var fields = CommitmentTokens(name).ToList();
        // Payment descriptor words are stripped from the front of the payee until a provider word
        // or a non-descriptor word is reached.
        while (fields.Count > 0 && !Required(fields[0])
            && CommitmentPaymentDescriptors.Contains(fields[0]))
        {
            fields.RemoveAt(0);
        }
        // Trailing purpose words, descriptor words and "bank" are stripped from the end under the
        // same rule about protected provider words.
        while (fields.Count > 0 && !Required(fields[^1])
            && (CommitmentPurposeSuffixes.Contains(fields[^1])
                || CommitmentPaymentDescriptors.Contains(fields[^1])
                || fields[^1] is "bank"))
        {
            fields.RemoveAt(fields.Count - 1);
        }
        // The match needs the same words in the same order, compared without regard to case. An
        // empty provider matches only a payee whose tokens were all stripped away.
        return provider.SequenceEqual(fields, StringComparer.OrdinalIgnoreCase);
    }

    private void WriteCashFlowCommitments(IEnumerable<CashFlowCommitmentPlan> plans)
    {
        var sb = new StringBuilder();
        // The loader reads columns by name, so this order only fixes the file layout. Rows are
        // written in ascending Id even though the loader returns them newest first.
        sb.AppendLine("Id,Amount,Destination,Cadence,StartBy,IfThenPlan,Status,CreatedUtc,Notes");
        foreach (var plan in plans.OrderBy(p => p.Id))
        {
            sb.Append(plan.Id.ToString(CultureInfo.InvariantCulture)).Append(',');
            // The amount is always written with two decimals in invariant culture, so the file
            // parses the same way under any locale.
            sb.Append(plan.Amount.ToString("0.00", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(CsvEscape(plan.Destination)).Append(',');
            sb.Append(CsvEscape(plan.Cadence)).Append(',');
            sb.Append(plan.StartBy?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "").Append(',');
            sb.Append(CsvEscape(plan.IfThenPlan)).Append(',');
            sb.Append(CsvEscape(plan.Status)).Append(',');
            // Only the date part of CreatedUtc is kept. DateTime.MinValue is written as blank, and
            // a blank reads back as MinValue on load.
            sb.Append(plan.CreatedUtc == DateTime.MinValue
                ? ""
                : plan.CreatedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',');
            sb.AppendLine(CsvEscape(plan.Notes));
        }
        // Every call rewrites the whole file from the given plans rather than appending to it.
        WriteDataText(CashFlowCommitmentsFile, sb.ToString());
    }
}
