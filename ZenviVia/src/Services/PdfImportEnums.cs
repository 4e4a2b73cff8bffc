/*
 * Declares enums for PDF import options and outcomes: date order, ledger append direction, money
 * sign contract, rasterization and read statuses, and renderer launch kind; in each status enum
 * here Success is zero, the default value.
 */
namespace ZenviVia.Services;

public enum PdfDateOrder
{
    MonthFirst,
    DayFirst,
}

internal enum PdfLedgerAppendDirection
{
    ReadableText,
    Ocr,
}

public enum PdfMoneyContract
{
    SignedAsPrinted,
    ReverseSigned,
    SplitOutflowInflow,
}

public enum PdfPageRasterizationStatus
{
    Success,
    Unavailable,
    InvalidPdf,
    PasswordRequired,
    UnsupportedSecurity,
    UnsupportedInteractiveContent,
    TimedOut,
    ResourceLimitExceeded,
    Failed,
}

public enum PdfReadStatus
{
    Success,
    PageLimitExceeded,
    TimedOut,
    ReadError,
}

public enum PdfRendererLaunchKind
{
    FrameworkDependentDotnet,
    SelfContainedAppHost,
}
