namespace ZenviVia.Services
{
    /// <summary>One quarterly-deadline money figure, with its basis and whether it keeps you penalty-safe.</summary>
    public readonly record struct QuarterlyDeadlineFigure(decimal? Amount, string Basis, bool IsPenaltySafe,
        string Label, bool CoveredByPayments = false, bool AmountNotComputed = false)
    {
        /// <summary>The lead phrase for a deadline without a payment: it tells an uncomputed amount apart from
        /// no required payment, and when payments cleared the deadline it softens the wording unless that is
        /// penalty-safe, so the absence of a payment never reads as nothing owed.</summary>
        public string NoPaymentLead => !CoveredByPayments ? (AmountNotComputed ? "No amount is shown for this deadline" : "No estimated payment is required this quarter")
            : IsPenaltySafe ? "Nothing more is due this quarter"
            : "On your current estimate, nothing more is due this quarter";

        /// <summary>Whether this figure carries an amount.</summary>
        public bool PaymentRequired => Amount.HasValue;

        /// <summary>Whether this figure has a resolved basis at all.</summary>
        public bool IsResolved => !string.IsNullOrEmpty(Basis);
    }
}
