/*
 * Separates three ways an invoice save can fail under one abstract base that is itself an
 * InvalidOperationException: blocked (message only), failed (message plus cause) and store
 * unreadable (fixed message plus cause).
 */
namespace ZenviVia.Core;

public abstract class InvoiceSaveException : InvalidOperationException
{
    protected InvoiceSaveException(string message) : base(message) { }
    protected InvoiceSaveException(string message, Exception inner) : base(message, inner) { }
}

public sealed class InvoiceSaveBlockedException : InvoiceSaveException
{
    public InvoiceSaveBlockedException(string message) : base(message) { }
}

public sealed class InvoiceSaveFailedException : InvoiceSaveException
{
    public InvoiceSaveFailedException(string message, Exception inner) : base(message, inner) { }
}

public sealed class InvoiceStoreUnreadableException : InvoiceSaveException
{
    public const string UserMessage = "BrimeMex couldn't read your invoices file, so nothing was saved and the file was left exactly as it was. Restore a backup from before the problem, then try again.";

    /// <summary>
    /// Always uses UserMessage, keeping the underlying read error only as the inner exception.
    /// </summary>
    public InvoiceStoreUnreadableException(Exception inner) : base(UserMessage, inner) { }
}
