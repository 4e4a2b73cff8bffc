/*
 * Exercises DataService built from nothing but a DataFolder setting, with each test on a fresh
 * temp folder. The tests cover repeat-skipping on ledger appends, normalisation of a stored
 * setting, the encrypted business SQLite store, cash classification in the business summary and
 * the estimated-tax jar. Where data is read back, a second DataService is opened on the same
 * folder, so the result comes from what the first one wrote there.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

/// <summary>DataService as the start creates it (its configuration constructor), on a data folder of the test's own.</summary>
public class DataServiceTests
{
    private static DataService Open(string folder) =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["DataFolder"] = folder }).Build());

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call yields a folder name unused
    /// by other tests.
    /// </summary>
    private static string NewFolder() => Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "zenvivia-ds-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void TransactionsAreSavedAndReadBackAndARepeatIsSkipped()
    {
        var data = Open(NewFolder());
        var rows = new[]
        {
            new LedgerTransaction { Date = new DateTime(2026, 3, 2), AccountId = 1, Amount = -42.17m, Payee = "Corner Grocery" },
            new LedgerTransaction { Date = new DateTime(2026, 3, 5), AccountId = 1, Amount = 1500m, Payee = "Payroll" },
        };
        // The first call adds both rows, giving (2, 0). The same rows again add none and count
        // both as repeats, giving (0, 2).
        Assert.Equal((2, 0), data.AppendLedgerTransactions(rows));
        Assert.Equal((0, 2), data.AppendLedgerTransactions(rows));

        // Rows are ordered by date so the assertion does not depend on the order in which they are
        // read.
        var read = Open(data.DataFolder).LoadLedgerTransactions().OrderBy(t => t.Date).ToList();
        Assert.Equal(new[] { -42.17m, 1500m }, read.Select(t => t.Amount));
        Assert.Equal("Corner Grocery", read[0].Payee);
    }

    [Fact]
    public void ASettingIsStoredAndReadBack()
    {
        var data = Open(NewFolder());
        // " ca " comes back from a fresh instance as "CA", so the value is trimmed and upper-cased
        // on the way in.
        data.SaveTaxState(" ca ");
        Assert.Equal("CA", Open(data.DataFolder).LoadRetirementInputs().StateCode);
    }

    [Fact]
    public void TheKeyedBusinessStoreIsEncryptedReopensWithItsKeyAndRefusesAnother()
    {
        var data = Open(NewFolder());
        data.EnableEncryption(usePassphrase: true, "a long household passphrase");
        // Encryption is enabled first, so the migration creates the store already keyed.
        data.MigrateBusinessSqliteFromFlatFiles();

        var path = data.BusinessSqlitePath;
        Assert.True(File.Exists(path));
        // A plain SQLite file begins with the 16-byte header "SQLite format 3\0". A keyed file
        // must not show it.
        var head = File.ReadAllBytes(path).AsSpan(0, 16).ToArray();
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(head));

        // A second DataService on the folder, unlocked with the passphrase, unwraps the same data key and reads the store.
        var second = Open(data.DataFolder);
        Assert.True(second.UnlockData("a long household passphrase"));
        var reopened = second.CheckBusinessSqliteParity();
        // If the check was skipped, its reason becomes the failure message.
        Assert.False(reopened.Skipped, reopened.Reason);
        Assert.True(reopened.IsMatch, string.Join("; ", reopened.Differences));

        // A random 32-byte key stands in for any key other than the wrapped data key.
        var refused = Assert.Throws<SqliteException>(() => BusinessSqliteConnectionFactory.OpenKeyedDatabase(path, RandomNumberGenerator.GetBytes(32)));
        Assert.Equal(26, refused.SqliteErrorCode); // SQLITE_NOTADB: the other key does not open it
    }

    [Fact]
    public void ABusinessCreditUnionAccountCountsAsCashInTheBusinessSummary()
    {
        var data = Open(NewFolder());
        File.WriteAllText(Path.Combine(data.DataFolder, "accounts.csv"),
            "AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId\n1,Shop Account,Local CU,Business,Credit Union,Joint,4821,,2020-01-01,,false,\n");
        // One balance of 2500 for the account typed Business with subtype Credit Union.
        data.AppendAccountBalances([new AccountBalance { AccountId = 1, AsOfDate = new DateTime(2026, 12, 1), Balance = 2500m }]);

        var summary = data.GetBusinessSummary();
        // All 2500 is counted as cash, and none of it as a liability.
        Assert.Equal((2500m, 0m), (summary.CashAssets, summary.Liabilities));
    }

    [Fact]
    public void AnEstimatedPaymentCountsEvenWhenTheGeneralFederalTaxCategoryIsListedFirst()
    {
        var data = Open(NewFolder());
        // The general Federal Tax category (id 1) comes before the estimated-payment category (id
        // 2).
        File.WriteAllText(Path.Combine(data.DataFolder, "categories.csv"),
            "CategoryId,Name,ParentCategoryId,IsIncome,Color,Icon,Notes\n1,Taxes:Federal Tax,,false,,,\n2,Taxes:Federal Estimated Tax Payment,,false,,,\n");
        data.AppendLedgerTransactions([
            new LedgerTransaction { Date = new DateTime(2026, 4, 15), AccountId = 1, Amount = -1000m, CategoryId = 2, Payee = "IRS 1040-ES" },
            new LedgerTransaction { Date = new DateTime(2026, 4, 16), AccountId = 1, Amount = -300m, CategoryId = 1, Payee = "IRS balance due" }]);

        // Only the -1000 booked to category 2 counts, reported as 1000 paid. The -300 under the
        // general category is left out.
        Assert.Equal(1000m, data.GetEstimatedTaxJar(2026, 0m, false, new DateTime(2026, 12, 1)).PaidToDate);
    }
}
