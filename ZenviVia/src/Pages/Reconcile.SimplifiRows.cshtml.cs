/*
 * Defines data holders for matching tracked accounts against imported balances. A search entry
 * pairs an account history with a display name, a token set and last four digits. A reconcile row
 * holds both balances, a variance and a match flag, and its Status turns them into a label.
 */
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Pages;

internal class SimplifiSearchEntry
{
    public Core.AccountHistory Account { get; set; } = new();
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Being a set, repeated tokens collapse into one entry.
    /// </summary>
    public HashSet<string> Tokens { get; set; } = new();
    public string Last4 { get; set; } = "";
}

public class ReconcileRow
{
    public decimal TrackerBalance    { get; set; }
    public bool    IsLiability       { get; set; }
    public decimal SimplifiBalance   { get; set; }
    public decimal Variance          { get; set; }
    public bool    Matched           { get; set; }
    public string  Source            { get; set; } = "";

    public string TrackerName  { get; set; } = "";
    public string TrackerLast4 { get; set; } = "";
    public string SimplifiName { get; set; } = "";

    public string Status
    {
        get
        {
            // Rows that are not matched are labelled first. Both-zero rows come before the
            // variance thresholds, so they never read as a match. After that, an absolute variance
            // under 5 is a match and one under 100 is a small variance; for example, a Variance of
            // -42.50 gives abs 42.50, which is a small variance.
            if (!Matched) return "unmatched";
            var abs = Math.Abs(Variance);
            if (TrackerBalance == 0m && SimplifiBalance == 0m) return "both zero";
            if (abs < 5m) return "✓ match";
            if (abs < 100m) return "small variance";
            return "variance";
        }
    }
}
