/*
 * Carries the outcome of saving a retirement plan. Its private init setters mean instances come
 * only from Ok or Fail.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Result of saving the retirement plan.
/// </summary>
public sealed class RetirementPlanSaveResult
{
    public bool Success { get; private init; }

    public string Message { get; private init; } = "";

    public RetirementPlan? Plan { get; private init; }

    /// <summary>Plain-language lines describing adjustments made while saving.</summary>
    public IReadOnlyList<string> Adjustments { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// A null adjustments list becomes an empty array, so callers can enumerate Adjustments without
    /// a null check.
    /// </summary>
    public static RetirementPlanSaveResult Ok(RetirementPlan plan, string message,
        IReadOnlyList<string>? adjustments = null) =>
        new()
        {
            Success = true,
            Plan = plan,
            Message = message,
            Adjustments = adjustments ?? Array.Empty<string>()
        };

    /// <summary>
    /// A failure leaves Plan null and Adjustments empty.
    /// </summary>
    public static RetirementPlanSaveResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}
