/*
 * Immutable result of a balance-transfer payoff plan, with budget against minimums, the
 * feasibility flag, all-clear timing, total interest and per-card rows.
 */
namespace ZenviVia.Services;

using System;
using System.Collections.Generic;

public record BtClearPlan(
    decimal MonthlyBudget,
    decimal TotalMinimums,
    bool Infeasible,
    int MonthsToAllClear,
    DateTime? AllClearMonth,
    decimal TotalInterest,
    int MatchedMinimumCount,
    List<BtClearPlanRow> Rows);
