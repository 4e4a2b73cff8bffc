using System;
using System.Collections.Generic;
using ZenviVia.Core;

namespace ZenviVia.Services
{
    /// <summary>
    /// Works out whether the sign of an import's single amount column is settled, and words the question when it isn't.
    ///
    /// • A single amount column can be read as written (<c>Amount (signed)</c>) or flipped (<c>Amount (outflow)</c>),
    ///   and some exports, card exports in particular, write a purchase as a positive number. The preview can't tell
    ///   which from the numbers alone, so it asks, once per file.
    /// • Amounts are counted with <see cref="CsvImportDiagnoser.TryReadMoneyShape"/>, so only amounts whose notation
    ///   is unambiguous go into the counts the question quotes.
    /// </summary>
    public static class ImportSignConvention
    {
        /// Whether the destination is one whose purchases the bank writes as positive numbers.
        public static bool IsCardDestination(Account account) =>
            account != null && (Account.IsCreditCardShape(account.AccountType) ||
                                (account.AccountType ?? "").StartsWith("Business", StringComparison.OrdinalIgnoreCase) &&
                                (account.AccountSubtype ?? "").Contains("Credit Card", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The sign the preview couldn't choose for itself, as a question and the sentence that accompanies it —
        /// or <c>null</c> when the file doesn't present one, which is most of the time.
        ///
        /// The mapping has to pick exactly one single-column amount reading; a mapping with an inflow column or a
        /// direction column already says which way each row runs. A preset that maps the column to this reading
        /// itself has decided the sign, unless it is marked as unconfirmed.
        ///
        /// <c>answer</c> is the last thing the person settled about this file; when it still describes this column
        /// and this reading, the answer stands and the question is quiet. <c>sourceUrl</c> helps match the file
        /// to a known preset.
        /// </summary>
        public static ImportSignQuestion Ask(string[] headers, IReadOnlyList<string[]> rows, string sourceUrl,
                                             IReadOnlyList<string> mapping, bool destinationIsCard,
                                             ImportSignAnswer answer = null)
        {
            ArgumentNullException.ThrowIfNull(headers);
            ArgumentNullException.ThrowIfNull(rows);
            ArgumentNullException.ThrowIfNull(mapping);

            int signed = 0, outflow = 0, amountColumn = -1;
            // Every column of the mapping is scanned, so a second amount reading is still counted
            // and refused below rather than the first one winning.
            for (int c = 0; c < mapping.Count; c++)
                switch (mapping[c])
                {
                    case "Amount (signed)": signed++; amountColumn = c; break;
                    case "Amount (outflow)": outflow++; amountColumn = c; break;
                    case "Amount (inflow)":
                    case "Direction (debit/credit)": return null; // A two-sided export already says which is which.
                }
            // No single-column amount, or two of them, leaves no one sign to ask about.
            if (signed + outflow != 1)
                return null;
            string reading = signed == 1 ? "Amount (signed)" : "Amount (outflow)";
            // When the person's answer still describes this column and this reading, the answer stands, and the
            // question is quiet rather than the preview re-asking every time it's opened for one file.
            if (answer != null && answer.Column == amountColumn &&
                string.Equals(answer.Reading, reading, StringComparison.Ordinal))
                return null;
            // A matched preset can end the question outright, so it is looked up before any
            // counting.
            var preset = ImportPresets.Match(headers, sourceUrl);
            if (preset != null && (preset.AmountDirectionHeader.Length != 0 || preset.RowsAreAccountActivity ||
                                   !string.Equals(preset.TargetType, "transactions", StringComparison.Ordinal)))
                return null; // A statement, or an investment account, is not an ordinary register's import.
            // A preset whose own mapping gives this reading has decided the sign, unless it is marked unconfirmed.
            bool presetSettled = preset != null && amountColumn < headers.Length &&
                                 string.Equals(ImportPresets.BuildMapping(preset, headers)[amountColumn], reading, StringComparison.Ordinal);
            if (presetSettled && !preset.AmountSignUnconfirmed)
                return null;

            // The reasons are tried in order, so a file that fits several is asked about under the
            // first: an unconfirmed preset, then a disputed layout, then a flipped reading, then a
            // card destination.
            ImportSignQuestionReason reason;
            if (presetSettled)
                reason = ImportSignQuestionReason.UnconfirmedPreset;          // BrimeMex doesn't know which way its numbers run.
            else if (preset == null && ImportPresets.AmountSignDisputed(headers, sourceUrl))
                reason = ImportSignQuestionReason.SharedLayout;               // This column layout, already used by banks that disagree.
            else if (reading == "Amount (outflow)")
                reason = ImportSignQuestionReason.FlippedUnverified;   // The mapping flips every sign, and nothing vouches for it.
            else if (destinationIsCard)
                reason = ImportSignQuestionReason.CardDestination;     // Card exports write purchases as positive numbers.
            else
                return null; // A signed reading into an ordinary account needs no question.

            // Counting happens only once a question will be asked, so files with a settled sign
            // never have their rows scanned.
            var (positive, negative) = CountSigns(rows, amountColumn);
            // When the header row is itself data, its cell is no name, and the column is named by
            // position instead.
            string header = amountColumn < headers.Length && !CsvImportDiagnoser.LooksLikeDataRow(headers)
                ? (headers[amountColumn] ?? "").Trim() : "";
            // Columns are numbered from one for the person reading, so column index 2 shows as
            // "column 3".
            string label = header.Length > 0 ? "“" + header + "”" : "column " + (amountColumn + 1);
            string inColumn = header.Length > 0 ? "in the " + label + " column" : "in " + label;
            return new ImportSignQuestion(amountColumn, label, reason, positive, negative, reading,
                Message(reason, label, inColumn, reading, positive, negative, preset?.Name));
        }

        private static string Message(ImportSignQuestionReason reason, string label, string inColumn,
                                      string current, int positive, int negative, string presetName)
        {
            string situation = reason switch
            {
                ImportSignQuestionReason.SharedLayout =>
                    "Banks that export this column layout disagree on how they write a purchase: some as a negative " +
                    "number, others (American Express, for one) as a positive one.",
                ImportSignQuestionReason.UnconfirmedPreset =>
                    "BrimeMex hasn’t yet confirmed which way the " + presetName + " export writes a purchase.",
                ImportSignQuestionReason.CardDestination =>
                    "Rows from this file are going into a credit card account, and some card exports write a purchase " +
                    "as a positive number.",
                _ => "No bank export BrimeMex has checked vouches for that reading of this file.",
            };

            // The counts are what the file actually says, and only half of an answer: refunds and payments can
            // outnumber purchases in a month, so a month's rows can be mostly negative while every purchase is positive.
            int rows = positive + negative;
            // With 3 positive and 1 negative amount this reads "3 of 4 amounts in the “Amount”
            // column are positive"; zeros and unreadable cells are in neither count.
            string counts = $"{positive} of {rows} amount{(rows == 1 ? "" : "s")} {inColumn} {(positive == 1 ? "is" : "are")} " +
                            "positive — a count can’t settle this, since refunds and payments can outnumber purchases in a month.";
            string now = current == "Amount (outflow)"
                ? "" + label + " is read as “Amount (outflow)”, which flips every sign: a positive amount counts as money out."
                : "" + label + " is read as written: a positive amount counts as money in.";
            return situation + " " + now + " " + counts + " Are purchases shown as positive numbers in this file? " +
                   "If they are, " + label + " needs to be read as “Amount (outflow)”; if they are negative, as “Amount (signed)”. " +
                   "Answering once settles it for this file.";
        }

        private static (int Positive, int Negative) CountSigns(IReadOnlyList<string[]> rows, int column)
        {
            int positive = 0, negative = 0;
            foreach (var row in rows)
            {
                // Counted only where the amount's notation is unambiguous; zeros count neither way.
                if (row != null && column < row.Length && CsvImportDiagnoser.TryReadMoneyShape(row[column], out decimal value) &&
                    value != 0)
                {
                    // Zero was excluded above, so anything not positive here is negative.
                    if (value > 0) positive++; else negative++;
                }
            }
            return (positive, negative);
        }
    }
}
