/*
 * Carries the fields posted by the account quick-update form. BindRequired makes model binding
 * record an error when an id, balance or date is missing, instead of leaving it at zero or
 * DateTime.MinValue.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace ZenviVia.Pages;

/// <summary>
/// Payload of the account quick-update form.
/// </summary>
public class AccountUpdate
{
    [BindRequired] public int AccountId { get; set; }
    /// <summary>
    /// A posted empty key stays "" instead of becoming null, and there is no Required check, so a
    /// blank key is accepted.
    /// </summary>
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string AccountKey { get; set; } = "";
    [Required] public string Name { get; set; } = "";
    [Required] public string Type { get; set; } = "";
    [BindRequired] public decimal Balance { get; set; }
    [BindRequired] public DateTime StatementDate { get; set; }
}
