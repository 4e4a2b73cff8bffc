namespace ZenviVia.Models;

// The record types declared in this file are request shapes for the internal
// API endpoints.

// /api/glide/ask — drawer chat turn.
//
// Retry: when true, re-run the request against the fallback model.
internal record GlideAskRequest(List<ZenviVia.Services.GlideChatMessage>? Messages, string? Page, string? OperationId = null, bool Retry = false);
// /api/glide/categorize-suggest — categoriser picker suggestion.
internal record CategorizeSuggestRequest(List<string>? Categories, List<ZenviVia.Services.CategorizeTx>? Transactions, string? OperationId = null, bool Retry = false);
// /api/glide/categorize-apply — write suggestions back.
//
// Each entry maps a transaction id to a category id.
internal record CategorizeApplyRequest(List<CategorizeApplyEntry>? Updates);
/// <summary>
/// One entry per transaction to update. Both ids are non-nullable ints, so under the default JSON
/// binding an entry that omits one still binds, with that id as 0, instead of being rejected.
/// Source is nullable and may arrive null.
/// </summary>
internal record CategorizeApplyEntry(int TransactionId, int CategoryId, string? Source);
// /api/categories/add — creates a category.
// Body: { name: string, isIncome: bool }.
internal record CategoryAddRequest(string? Name, bool? IsIncome);
// /api/categorize/by-payee — one-click + Remember flow.
//
// Body shape: { pattern: string, categoryId: int }.
internal record CategorizeByPayeeRequest(string? Pattern, int CategoryId);
// /api/categorize/payee-rename/add — saves a payee-rename rule.
//
// Body shape: { pattern: string, displayName: string }.  Pattern is a wildcard
// pattern; displayName is the user-chosen canonical name for matching payees.
internal record PayeeRenameAddRequest(string? Pattern, string? DisplayName);
// /api/transactions/<id>/splits PUT — save multi-line split allocations.
//
// Body shape: { transactionId, splits: [ ... ], revision?: string }.
// Revision is an optional caller-supplied revision token.
internal record SplitsSaveRequest(int TransactionId, List<SplitsSaveEntry>? Splits, string? Revision = null);
