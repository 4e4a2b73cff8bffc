using System.Globalization;

namespace ZenviVia.Services;

public partial class DataService
{
    // What the user would be undoing by deleting this card: the tracker row itself, the perks
    // and balance transfers attached to it, and accounts linked by last4.
    public CreditCardRemovalAssessment AssessCreditCardRemoval(string cardName, string last4)
    {
        string name = (cardName ?? "").Trim();
        string digits = Account.DigitsOnly(last4);
        // A blank name never matches a card and reports the card as absent.
        if (name.Length == 0) return new CreditCardRemovalAssessment(name, digits, false, 0, 0, 0, false);

        List<Dictionary<string, string>> tracker = DataFileExists("credit-card-tracker.csv") ? ReadCsv("credit-card-tracker.csv") : new List<Dictionary<string, string>>();
        int rows = tracker.Count(row => IsThisCard(row, name, digits));
        if (rows == 0) return new CreditCardRemovalAssessment(name, digits, false, 0, 0, 0, false);

        string key = CardPerk.MakeCardKey(name, last4);
        int perks = LoadCardPerks().Count(p => string.Equals(p.CardKey, key, StringComparison.OrdinalIgnoreCase));
        // When several tracker rows match, the first one is the row whose attachments are counted.
        int thisRow = tracker.FindIndex(row => IsThisCard(row, name, digits));

        // A balance transfer belongs to the first tracker row that carries its card identity.
        List<(string Name, string Last4)> trackerIdentities = tracker.Select(c => BtCardIdentity(c.GetValueOrDefault("Card Name"), c.GetValueOrDefault("Last 4"))).ToList();
        // Derived BTs are excluded. A BT counts here only if its identity's first match in the
        // tracker is this card's row, so a duplicate tracker row claims none.
        int bts = LoadBalanceTransfers("balance-transfers.csv", true).Where(bt => !bt.IsDerived).Count(bt =>
            trackerIdentities.IndexOf(BtCardIdentity(bt.ToCardName, bt.ToCardLast4)) == thisRow);

        // Blank digits never link an account, even to accounts with no card digits.
        bool accountLinked = LoadAccounts().Any(a => Account.DigitsOnly(a.Last4) == digits && !string.IsNullOrWhiteSpace(digits));
        return new CreditCardRemovalAssessment(name, digits, true, rows, perks, bts, accountLinked);
    }

    // Deletes a tracker row only after reassessing it under the write lock, and only when nothing
    // still refers to it.
    public RecordRemovalResult DeleteCreditCard(string cardName, string last4)
    {
        string label = (cardName ?? "").Trim();
        return WithDataWriteLock(() =>
        {
            // Reassessing inside the lock means the attachment check and the delete see the same
            // data.
            CreditCardRemovalAssessment assessment = AssessCreditCardRemoval(cardName, last4);
            if (!assessment.Exists) return RecordRemovalResult.NotFound(label);
            if (!assessment.IsEmpty)
            {
                // A single tracker row with attachments is reported as attached. Several matching
                // rows are reported as ambiguous.
                return assessment.TrackerRows <= 1
                    ? RecordRemovalResult.Attached(label, assessment.Attachments)
                    : RecordRemovalResult.Ambiguous(label, assessment.Attachments[0]);
            }

            string digitsForMatch = Account.DigitsOnly(last4);
            int removed = RemoveCsvRows(
                "credit-card-tracker.csv",
                row => IsThisCard(row, label, digitsForMatch));
            // Any count other than exactly one row is reported as not found rather than as a
            // deletion.
            if (removed != 1) return RecordRemovalResult.NotFound(label);
            return RecordRemovalResult.DeletedRows(label, removed);
        });
    }

    // True when a tracker row refers to the card: the same trimmed name, ignoring case, and the
    // same last-four digits.
    private static bool IsThisCard(Dictionary<string, string> row, string name, string digits)
        => string.Equals(row.GetValueOrDefault("Card Name", "").Trim(), name, StringComparison.OrdinalIgnoreCase)
           && Account.DigitsOnly(row.GetValueOrDefault("Last 4", "")) == digits;

    // A card perk is removed by its id.
    public RecordRemovalResult DeleteCardPerk(int perkId)
    {
        // Ids are positive, so zero or negative never matches a perk and skips the lock.
        if (perkId <= 0) return RecordRemovalResult.NotFound("");
        return WithDataWriteLock(() =>
        {
            CardPerk? perk = LoadCardPerks().FirstOrDefault(p => p.PerkId == perkId);
            if (perk == null) return RecordRemovalResult.NotFound("");
            string label = perk.Title.Trim().Length > 0 ? perk.Title.Trim() : $"perk {perkId}";

            // Record the highest id before the row goes, so it is never issued again.
            RaiseRecordIdHighWater(CardPerkIdStore, RecordIdsIn(CardPerksFileName, "PerkId"));
            int removed = RemoveCsvRows(CardPerksFileName, row => MatchesCardPerk(row, perkId));
            return removed > 0 ? RecordRemovalResult.DeletedRows(label, removed) : RecordRemovalResult.NotFound(label);
        });
    }

    // Deletes one credit score by every field it was recorded with. There is no id column to key
    // on, the way a subscription or card perk has one, so the match spells the date and score
    // back out and compares model, notes and source as well — the same date and number can
    // legitimately occur twice across two providers, and deleting "the 728" must not silently
    // take the one the other provider reported too.
    public RecordRemovalResult DeleteCreditScore(DateTime date, int score, string? model, string? source, string? notes)
    {
        string label = $"{score} on {date:MMM d, yyyy}";
        // Cells are normalised the same way on both sides, then compared ordinally, so case
        // differences count as different scores.
        string modelName = ScoreCell(model);
        string sourceName = ScoreCell(source);
        string noteText = ScoreCell(notes);
        return WithDataWriteLock(() =>
        {
            // At most one row: a duplicated snapshot keeps its other copy.
            int removed = RemoveCsvRows("credit-scores.csv",
                row => DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) && d.Date == date.Date
                       && int.TryParse(row.GetValueOrDefault("Score"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) && s == score
                       && string.Equals(ScoreCell(row.GetValueOrDefault("Model")), modelName, StringComparison.Ordinal)
                       && string.Equals(ScoreCell(row.GetValueOrDefault("Source")), sourceName, StringComparison.Ordinal)
                       && string.Equals(ScoreCell(row.GetValueOrDefault("Notes")), noteText, StringComparison.Ordinal),
                1);
            return removed == 1 ? RecordRemovalResult.DeletedRows(label, removed) : RecordRemovalResult.NotFound(label);
        });
    }
}
