using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace ZenviVia.Services;

/// <summary>The reviewed state a readable-PDF import or export may act on: the file, its fingerprint, the contract, order and column mapping, and the digest of the rows shown.</summary>
internal sealed record PdfAppliedState(
    string FileName,
    string ReviewFingerprint,
    PdfMoneyContract Contract,
    PdfDateOrder DateOrder,
    string[] Mapping,
    string? ReviewedRowDigest);

/// <summary>Seals a <see cref="PdfAppliedState"/> into a data-protected token and opens it again; a token that fails to open is refused, never thrown.</summary>
internal sealed class PdfAppliedStateTokenCodec
{
    private readonly IDataProtector _protector;

    internal PdfAppliedStateTokenCodec(IDataProtectionProvider protectionProvider)
        => _protector = protectionProvider.CreateProtector("ZenviVia.PdfReview.AppliedState");

    internal string Protect(string fileName, string reviewFingerprint, PdfMoneyContract contract, PdfDateOrder dateOrder, string[] mapping, string? reviewedRowDigest)
        => _protector.Protect(JsonSerializer.Serialize(new PdfAppliedState(fileName, reviewFingerprint, contract, dateOrder, mapping, reviewedRowDigest)));

    internal bool TryUnprotect(string token, out PdfAppliedState? state)
    {
        state = null;
        try
        {
            state = JsonSerializer.Deserialize<PdfAppliedState>(_protector.Unprotect(token));
            return state is not null;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or FormatException)
        {
            return false;
        }
    }
}
