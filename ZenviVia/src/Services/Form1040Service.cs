/*
 * Declares enums for receipt-folder check status, value provenance kinds and equity grant types.
 */
using Dapper;

namespace ZenviVia.Services;

public enum ReceiptCheckStatus
{
    NotConfigured,
    Ready,
    FolderMissing,
    Unreadable
}

public enum ProvenanceKind { Manual, Imported, Derived, Modeled, Estimated, Local, Computed }

public enum EquityGrantType { Rsu, Espp, Iso, Nso, Other }
