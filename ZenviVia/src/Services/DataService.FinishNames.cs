namespace ZenviVia.Services;

public partial class DataService
{
    // A receipt is refused when the phone backup with its attachment would pass the phone
    // backup limit (128 MiB, the same limit LoadPhoneCapacity reports as BackupLimit).
    private const long PhoneBackupReceiptCeiling = 134217728L;

    /// <summary>
    /// Projects a loan's payoff from <paramref name="balance"/> as of <paramref name="balanceAsOf"/>:
    /// the first payment falls on the loan's next payment date (rolled forward monthly past the
    /// balance date), and the schedule comes from <see cref="ProjectLoanAmortization"/>.
    /// </summary>
    public LoanPayoffProjection ProjectLoanPayoff(Loan loan, decimal balance, DateTime balanceAsOf, DateTime? today = null)
    {
        var from = (today ?? DateTime.Today).Date > balanceAsOf.Date ? (today ?? DateTime.Today).Date : balanceAsOf.Date;
        var first = loan.NextPaymentDate?.Date ?? balanceAsOf.Date.AddMonths(1);
        var anchor = first;
        for (var i = 1; first <= from && i < 1200; i++) first = anchor.AddMonths(i);

        if (balance <= 0m)
            return new LoanPayoffProjection { FirstPaymentDate = first, UnavailableReason = "No balance is owed." };
        if (loan.MonthlyPayment <= 0m)
            return new LoanPayoffProjection { FirstPaymentDate = first, UnavailableReason = "No monthly payment is saved for this loan." };
        if (loan.Apr < 0m)
            return new LoanPayoffProjection { FirstPaymentDate = first, UnavailableReason = "The saved APR is negative." };

        var schedule = ProjectLoanAmortization(loan, balance, first);
        return schedule.Count == 0
            ? new LoanPayoffProjection { FirstPaymentDate = first, UnavailableReason = "The monthly payment does not cover the interest, so the loan never pays off." }
            : new LoanPayoffProjection { Schedule = schedule, FirstPaymentDate = first };
    }
}
