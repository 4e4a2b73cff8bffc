/*
 * Immutable value carrying a continuity decision with its binding, revision, receipt id and
 * signature string.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZenviVia.Core;

/// <summary>
/// Record equality compares all seven values, including the nullable DesktopBalanceId.
/// </summary>
public sealed record ContinuityReceipt(
    int SchemaVersion,
    ContinuityBinding Binding,
    string Decision,
    long DecisionRevision,
    string ReceiptId,
    int? DesktopBalanceId,
    string Signature);
