namespace ZenviVia.FinanceCore;

/// <summary>
/// One line of Schedule C: its printed identifier, its label, the section it reports into and the
/// concept assigned to it.
/// </summary>
/// <param name="Line">The printed form's line identifier, kept as a <see cref="string"/> because line identifiers are not always plain numbers.</param>
/// <param name="Label">The wording of the line.</param>
/// <param name="Section">Which part of Schedule C this line reports into.</param>
/// <param name="Concept">The concept assigned to this line.</param>
public sealed record ScheduleCLineDefinition(string Line, string Label, ScheduleCLineSection Section, string Concept);
