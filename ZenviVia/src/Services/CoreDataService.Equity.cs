using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

// Equity-compensation store: grants, vests and sales, each written through EnsureCsv/AppendCsvRow/UpdateCsvRows.
public partial class DataService
{
    /// <summary>Path-refuse guard: an equity write must target registered household data and
    /// never a scratch/app security path.</summary>
    private void RequireEquityDataPath(string fileName)
    {
        // The registration check runs first, so an unregistered path gets the "not registered"
        // message even if it is also a security path.
        if (!IsRegisteredDataPath(fileName))
            throw new InvalidOperationException(
                $"Refusing equity data write — '{fileName}' is not registered household data.");
        if (IsSecurityPath(fileName) || IsAppSetupManaged(fileName))
            throw new InvalidOperationException(
                $"Refusing equity data write — '{fileName}' is not household data.");
    }
}
