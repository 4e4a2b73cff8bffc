using ZenviVia.Data;
using ZenviVia.FinanceCore.Ledger;
using ZenviVia.FinanceCore.Tax;
using ZenviVia.FinanceCore.Time;
using Dapper;

namespace ZenviVia.Services;

public enum ReceiptCheckStatus
{
    /// <summary>
    /// NotConfigured is declared first, so it is the default value of an unset ReceiptCheckStatus.
    /// </summary>
    NotConfigured,
    Ready,
    FolderMissing,
    Unreadable
}

public enum ProvenanceKind { Manual, Imported, Derived, Modeled, Estimated }

public enum EquityGrantType { Rsu, Espp, Iso, Nso, Other }
