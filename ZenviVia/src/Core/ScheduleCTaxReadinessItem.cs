/*
 * Immutable record holding one readiness item's id, kind, title, detail and link.
 */
using ZenviVia.Services;

namespace ZenviVia.Core;

/// <summary>
/// Records compare by value, so two items with equal fields are equal.
/// </summary>
public sealed record ScheduleCTaxReadinessItem(
    string Id,
    ScheduleCTaxReadinessItemKind Kind,
    string Title,
    string Detail,
    string Href);
