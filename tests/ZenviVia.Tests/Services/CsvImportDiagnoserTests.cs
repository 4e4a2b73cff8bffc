/*
 * Checks how imported CSV rows become signed amounts, each read through ImportAmountSigns.TryRead
 * with the same money parser. It covers the diagnoser's guessed mapping, a direction column that
 * signs a plain amount, and a header-matched preset that combines separate outflow and inflow
 * columns.
 */
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

public class CsvImportDiagnoserTests
{
    [Fact]
    public void DiagnosedMappingReadsSignedAmounts()
    {
        string[] headers = ["Date", "Description", "Amount"];
        string[][] rows = [["2026-01-05", "Coffee", "-4.50"], ["2026-01-06", "Paycheck", "1,200.00"], ["2026-01-07", "Rent", "-950.00"]];
        var diagnosis = CsvImportDiagnoser.Diagnose(headers, rows);
        // The third column is labelled as a signed amount, so the sign comes from the text itself.
        Assert.Equal(["Date", "Description", "Amount (signed)"], diagnosis.Mapping);

        // Select is lazy: the per-row asserts run only when the final Assert.Equal enumerates the
        // sequence.
        var amounts = rows.Select(row =>
        {
            Assert.Equal(ImportAmountReadStatus.Ok, ImportAmountSigns.TryRead(diagnosis.Mapping, row,
                ImportTextParsing.TryParseImportTransactionMoney, out var amount, out _));
            return amount;
        });
        // The thousands separator in 1,200.00 still reads as 1200.
        Assert.Equal([-4.50m, 1200m, -950m], amounts);
    }

    [Fact]
    public void DirectionColumnSignsTheAmountAndRefusesOtherWords()
    {
        string[] mapping = ["Date", "Amount (signed)", "Direction (debit/credit)"];
        // DR in the direction column turns 12.00 into -12.
        Assert.Equal(ImportAmountReadStatus.Ok, ImportAmountSigns.TryRead(mapping, ["2026-01-05", "12.00", "DR"],
            ImportTextParsing.TryParseImportTransactionMoney, out var debit, out _));
        Assert.Equal(-12m, debit);
        // A word the direction column does not know is refused, and the error returns that word.
        Assert.Equal(ImportAmountReadStatus.UnsupportedDirection, ImportAmountSigns.TryRead(mapping, ["2026-01-05", "12.00", "Pending"],
            ImportTextParsing.TryParseImportTransactionMoney, out _, out var error));
        Assert.Equal("Pending", error);
    }

    [Fact]
    public void PresetMappingCombinesSplitInflowAndOutflow()
    {
        string[] headers = ["Account", "Flag", "Date", "Payee", "Category Group/Category", "Memo", "Outflow", "Inflow", "Cleared"];
        var preset = ImportPresets.Match(headers);
        Assert.Equal("YNAB", preset?.Name);
        var mapping = preset!.BuildMapping(headers);

        // A $42.10 outflow with an empty inflow reads as -42.10.
        Assert.Equal(ImportAmountReadStatus.Ok, ImportAmountSigns.TryRead(mapping,
            ["Checking", "", "01/05/2026", "Grocer", "Food", "", "$42.10", "", "Cleared"],
            ImportTextParsing.TryParseImportTransactionMoney, out var spent, out _));
        Assert.Equal(-42.10m, spent);
        // With both outflow and inflow empty, the amount is reported as missing rather than read
        // as zero.
        Assert.Equal(ImportAmountReadStatus.Missing, ImportAmountSigns.TryRead(mapping,
            ["Checking", "", "01/06/2026", "Employer", "Income", "", "", "", "Cleared"],
            ImportTextParsing.TryParseImportTransactionMoney, out _, out _));
    }
}
