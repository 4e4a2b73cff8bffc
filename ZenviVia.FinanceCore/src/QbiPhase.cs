/*
 * Three QBI phases with values rising from BelowThreshold through PhaseIn to AbovePhaseIn.
 */
namespace ZenviVia.FinanceCore;

public enum QbiPhase
{
    BelowThreshold,
    PhaseIn,
    AbovePhaseIn
}
