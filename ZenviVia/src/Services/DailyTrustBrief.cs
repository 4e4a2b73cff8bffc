/*
 * Holds one day's brief as plain data: a headline with one primary action and the reason for it,
 * four named signals, and an open list of supporting ones, each signal carrying its own text, link
 * and tone.
 */
namespace ZenviVia.Services;

public class DailyTrustBrief
{
    public DateTime AsOf { get; set; }
    public bool IsDoneForToday { get; set; }
    public string Kicker { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string PrimaryActionLabel { get; set; } = "";
    public string PrimaryActionHref { get; set; } = "";
    public string PrimaryActionReason { get; set; } = "";
    /// <summary>
    /// Starts as "watch" until a builder sets another tone, the same default each signal starts
    /// with.
    /// </summary>
    public string Tone { get; set; } = "watch";
    public DailyTrustSignal Confidence { get; set; } = new();
    public DailyTrustSignal WhatChanged { get; set; } = new();
    public DailyTrustSignal PlanStatus { get; set; } = new();
    public DailyTrustSignal Protection { get; set; } = new();
    /// <summary>
    /// This list has no setter, so callers add signals to it and cannot replace it.
    /// </summary>
    public List<DailyTrustSignal> SupportingSignals { get; } = new();
}

public class DailyTrustSignal
{
    public string Kicker { get; set; } = "";
    public string Label { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "";
    public string Tone { get; set; } = "watch";
    // A building signal, not a deadline. It remains visible in the brief
    // but cannot draw the Done mark.
    public bool SoftensDone { get; set; }
}
