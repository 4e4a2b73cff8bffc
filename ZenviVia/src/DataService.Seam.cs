using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;
