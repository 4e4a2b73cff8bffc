using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// After locked data is set aside, BrimeMex starts again on the empty data folder: what was cached
/// from the data that moved is dropped, so nothing read from it is shown again.
/// </summary>
public static class SetAsideFreshStart
{
    public static void Run(DataService data, ILogger? log)
    {
        data.InvalidateLedgerCaches();
        log?.LogInformation("Starting afresh on the empty data folder after the data was set aside");
    }
}
