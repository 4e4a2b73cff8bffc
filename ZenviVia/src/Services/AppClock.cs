using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace ZenviVia.Services;

/// <summary>
/// The app's clock. In production <see cref="Today"/> is the machine's local date. A pinned date comes only
/// from the non-production <c>BrimeMex:Today</c> setting; in production that setting is ignored.
/// </summary>
public sealed class AppClock
{
    /// <summary>Configuration key for an optional clock pin; used only outside production.</summary>
    public const string TodaySettingKey = "BrimeMex:Today";

    /// <summary>
    /// Null means follow the machine date; fixed at construction, so later configuration changes
    /// are not picked up.
    /// </summary>
    private readonly DateTime? _pinnedToday;

    public AppClock(IConfiguration configuration, IHostEnvironment environment)
    {
        var pinned = configuration[TodaySettingKey];
        // Any failed condition, including a value not exactly four-digit year, two-digit month and
        // day, silently falls back to the machine date.
        if (!string.IsNullOrWhiteSpace(pinned)
            && !environment.IsProduction()
            && DateTime.TryParseExact(pinned, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            _pinnedToday = day.Date;
        }
    }

    /// <summary>True when the clock is pinned to a configured date rather than following the machine.</summary>
    public bool IsPinned => _pinnedToday.HasValue;

    /// <summary>Current local date — midnight-stamped like <see cref="DateTime.Today"/> — or the configured pin.</summary>
    public DateTime Today => _pinnedToday ?? DateTime.Today;
}
