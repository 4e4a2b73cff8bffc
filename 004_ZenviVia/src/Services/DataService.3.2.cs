using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
}
