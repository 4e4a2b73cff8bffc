namespace ZenviVia.Services;

/// <summary>One liquid account's latest real balance on or before the fire-drill date.</summary>
public sealed record FireDrillLiquidRow(string AccountName, string AccountSubtype, decimal Balance, DateTime AsOfDate);

/// <summary>The liquid cushion a fire drill draws on: the counted accounts, their total, and the
/// oldest and newest balance dates behind it (null when no account has a balance).</summary>
public class FireDrillLiquidSnapshot
{
    public List<FireDrillLiquidRow> Rows { get; set; } = [];
    public decimal Total { get; set; }
    public DateTime? OldestDate { get; set; }
    public DateTime? LatestDate { get; set; }
}
