/*
 * Holds a mutable summary of one change: identifier, action, timestamp and affected count, with
 * strings defaulting to empty.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZenviVia.Services;

public sealed class TransactionAuditSummary
{
    public string MutationId { get; set; } = "";
    public string Action { get; set; } = "";
    public DateTime ChangedAtUtc { get; set; }
    public int AffectedCount { get; set; }
}
