using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// What the Accounts page tells about managing one card row that has tracker rows: whether its card
/// component spans both a stub and a real account, whether Monthly Close can update its balance,
/// and, when it cannot, why.
/// </summary>
public sealed record CardManagementGuidance(
    AccountBalanceRead Row,
    bool MixesStubAndRealAccounts,
    bool CanUpdateThroughMonthlyClose,
    string? UpdateLimitation);
