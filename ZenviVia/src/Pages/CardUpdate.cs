/*
 * Carries the credit-card quick-update form fields. Each number and date is BindRequired, so a
 * missing one adds a model-state error instead of silently defaulting to zero or
 * DateTime.MinValue.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace ZenviVia.Pages;

/// <summary>
/// Payload of the credit-card quick-update form.
/// </summary>
public class CardUpdate
{
    [BindRequired] public decimal CurrentBalance { get; set; }
    [BindRequired] public DateTime StatementDate { get; set; }
    [BindRequired] public decimal YtdInterest { get; set; }
    [BindRequired] public decimal MinPayment { get; set; }
    [BindRequired] public DateTime PaymentDueDate { get; set; }

    /// <summary>
    /// Last4 and Owner may be left blank, and an empty post stays "" rather than null. Name is
    /// Required, so it must be non-empty.
    /// </summary>
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string Last4 { get; set; } = "";
    [Required] public string Name { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string Owner { get; set; } = "";
}
