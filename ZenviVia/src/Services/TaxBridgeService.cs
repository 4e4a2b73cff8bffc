using Dapper;
using ZenviVia.Data;
using ZenviVia.FinanceCore.Ledger;
using ZenviVia.FinanceCore.Scheme;
using System.Text.Json;

namespace ZenviVia.Services;
