
namespace ZenviVia.Services;

/// <summary>
/// Loan payoff forecast: an amortization schedule with its first payment
/// date, or a reason why no schedule is available.
/// </summary>
public sealed class LoanPayoffProjection
{
    /// <summary>
    /// One amortization row per payment, in payment order.
    /// </summary>
    public List<AmortizationRow> Schedule { get; init; } = new();

    /// <summary>
    /// Stays at default(DateTime) unless an initializer sets it, for example when UnavailableReason
    /// is set.
    /// </summary>
    public DateTime FirstPaymentDate { get; init; }

    /// <summary>
    /// Set when the inputs admit no defined schedule; null otherwise.
    /// </summary>
    public string? UnavailableReason { get; init; }

    /// <summary>
    /// The date of the final schedule row when the projection is available
    /// and that row's balance is paid off; null otherwise.
    /// </summary>
    public DateTime? PayoffDate =>
        UnavailableReason is null && Schedule.Count > 0 &&
        Schedule[^1].Balance <= 0m
            ? Schedule[^1].Date
            : null;
}
