/*
 * Holds one suggested plan-statement entry as plain data: a file name, a quarter-end date, and
 * vested, loan and total amounts.
 */
using ZenviVia.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Data.Common;

namespace ZenviVia.Pages;

public class PlanStmtSuggestion
{
    public string       FileName      { get; set; } = "";
    public DateTime     QuarterEnd    { get; set; }
    public decimal      Vested        { get; set; }
    public decimal      Loan          { get; set; }
    public decimal      Total         { get; set; }
}
