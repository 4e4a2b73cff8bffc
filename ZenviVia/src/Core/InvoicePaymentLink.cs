using System;

namespace ZenviVia.Core
{
    /// <summary>Validation for the optional payment link printed on an invoice statement.</summary>
    public static class InvoicePaymentLink
    {
        public const int MaxLength = 2048;

        /// <summary>Returns true when <paramref name="link"/> is empty (allowed) or a valid https URL.</summary>
        public static bool Validate(string link, out string error)
        {
            // Null and whitespace-only links both trim to empty and count as valid, meaning no
            // link.
            string trimmed = (link ?? "").Trim();
            if (trimmed.Length == 0) { error = null; return true; }
            // Length is checked after trimming, so surrounding spaces don't count toward
            // MaxLength.
            if (trimmed.Length > MaxLength)
            {
                error = $"Payment link is too long (max {MaxLength} characters).";
                return false;
            }
            // Substring check first so messages are crisp even when Uri parsing would normalize case.
            if (!trimmed.StartsWith("https://", StringComparison.Ordinal))
            {
                error = "Payment link must start with https:// — BrimeMex only accepts secure links.";
                return false;
            }
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri uri))
            {
                error = "Payment link must be a full web address (starting with https://).";
                return false;
            }
            // Still needed when the prefix passed, as a second check of the parsed scheme.
            if (uri.Scheme != Uri.UriSchemeHttps)
            {
                error = "Payment link must start with https:// — BrimeMex only accepts secure links.";
                return false;
            }
            if (string.IsNullOrEmpty(uri.Host))
            {
                error = "Payment link must include a full web address, including the domain.";
                return false;
            }
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                error = "Payment link may not include a username or password.";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>Per-invoice override wins; else the profile default; null when neither is a valid URL.</summary>
        public static string EffectiveLink(string invoiceOverride, string profileDefault)
        {
            // A whitespace-only override counts as absent and falls back to the profile default.
            string candidate = (invoiceOverride ?? "").Trim();
            if (candidate.Length == 0) candidate = (profileDefault ?? "").Trim();
            if (candidate.Length == 0) return null;
            string error;
            // An invalid override does not fall back to the default; the result is null instead.
            return Validate(candidate, out error) ? candidate : null;
        }
    }
}
