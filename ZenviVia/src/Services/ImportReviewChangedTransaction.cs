/*
 * Mutable record of one changed transaction: id, display name, change kind and changed fields held
 * as a single string.
 */
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public sealed class ImportReviewChangedTransaction
{
    public int TransactionId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// A kind that is never assigned reads as edited.
    /// </summary>
    public string ChangeKind { get; set; } = "edited";
    public string ChangedFields { get; set; } = string.Empty;
}
