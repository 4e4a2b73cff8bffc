/*
 * Holds one paired phone's continuity trust pin together with its recipient and receipt-signing
 * keys, and disposes both keys together.
 */
using System.Security.Cryptography;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed record ContinuityDesktopKeys(
    ContinuityTrust Trust,
    ECDiffieHellman Recipient,
    ECDsa ReceiptSigner) : IDisposable
{
    public void Dispose()
    {
        Recipient.Dispose();
        ReceiptSigner.Dispose();
    }
}
