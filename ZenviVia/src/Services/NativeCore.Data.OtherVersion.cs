/*
 * Exposes two import-review rollback entry points on DataService that both pass the package id,
 * expected receipt and plan hashes and receipt-retention flag straight to
 * ApplySealedImportReviewRollback, differing only in its final argument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    public ImportReviewScopedRollbackResult ApplyScopedImportReviewCommitRollback(
        string packageId,
        string expectedReceiptHash,
        string expectedPlanHash,
        bool retainCompletionReceipt = false)
    {
        // Passing false as the last argument is the only thing that separates this from the
        // remove-all path below.
        return ApplySealedImportReviewRollback(
            packageId,
            expectedReceiptHash,
            expectedPlanHash,
            retainCompletionReceipt,
            false);
    }

    public ImportReviewScopedRollbackResult ApplyImportReviewRemoveAllIncludingChanges(
        string packageId,
        string expectedReceiptHash,
        string expectedPlanHash,
        bool retainCompletionReceipt = false)
    {
        // Identical call, but with true as the last argument.
        return ApplySealedImportReviewRollback(
            packageId,
            expectedReceiptHash,
            expectedPlanHash,
            retainCompletionReceipt,
            true);
    }
}
