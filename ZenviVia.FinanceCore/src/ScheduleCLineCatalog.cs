using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.FinanceCore;

public static class ScheduleCLineCatalog
{
    /// <summary>
    /// Concept IDs stay the same across editions even when their line number or label changes, so
    /// lookups by concept survive a renumbering.
    /// </summary>
    public const string OtherExpensesConcept = "other-expenses";
    public const string EnergyEfficientBuildingsConcept = "energy-efficient-commercial-buildings";
    public const string MortgageInterestConcept = "mortgage-interest";
    public const string VehicleLoanInterestConcept = "vehicle-loan-interest";
    public const string OtherInterestConcept = "other-interest";
    /// <summary>
    /// Opening text of the tag that MappingNotesFor embeds in notes.
    /// </summary>
    private const string MappingConceptMarker = "[gpm-concept=";

    public static TaxAuthorityContract AuthorityForYear(int year) =>
        TaxAuthorityCatalog.ScheduleCFor(year);

    public static IReadOnlyList<ScheduleCLineDefinition> ForYear(int year)
    {
        var lines = StableLines.ToList();
        // From 2026 interest splits into mortgage, vehicle loan and other; earlier years have only
        // mortgage and other.
        var interest = year >= 2026
            ? new[]
            {
                Expense("16a", "Mortgage (paid to banks, etc.)", MortgageInterestConcept),
                Expense("16b", "Vehicle loan", VehicleLoanInterestConcept),
                Expense("16c", "Other", OtherInterestConcept)
            }
            : new[]
            {
                Expense("16a", "Mortgage interest", MortgageInterestConcept),
                Expense("16b", "Other interest", OtherInterestConcept)
            };
        int insertion = lines.FindIndex(line => line.Line == "15") + 1;
        lines.InsertRange(insertion, interest);

        // The two 27 lines swap labels by edition while keeping their concepts, so a concept
        // lookup finds the right line in either order.
        if (year >= 2025)
        {
            lines.Add(Expense("27a", "Energy efficient commercial buildings deduction",
                EnergyEfficientBuildingsConcept));
            lines.Add(Expense("27b", "Other expenses (from line 48)",
                OtherExpensesConcept));
        }
        else
        {
            lines.Add(Expense("27a", "Other expenses (from line 48)", OtherExpensesConcept));
            lines.Add(Expense("27b", "Energy efficient commercial buildings deduction",
                EnergyEfficientBuildingsConcept));
        }

        return lines;
    }

    public static IReadOnlyList<ScheduleCLineDefinition> ExpenseLinesForYear(int year)
    {
        return ForYear(year)
            .Where(line => line.Section == ScheduleCLineSection.Expense)
            .ToList();
    }

    /// <summary>
    /// Before 2026 there is no vehicle row, so vehicle loan interest goes to the other-interest
    /// line, 16b. Single throws unless exactly one row matches.
    /// </summary>
    public static ScheduleCLineDefinition VehicleLoanInterestDestinationForYear(int year)
    {
        return ForYear(year).Single(line => line.Concept == (year >= 2026
            ? VehicleLoanInterestConcept : OtherInterestConcept));
    }

    public static string DisplayLabel(ScheduleCLineDefinition definition, string? storedLabel)
    {
        // Standardized concepts always show the catalog label; any other line shows the trimmed
        // stored label when it is not blank.
        bool standardized = definition.Concept is OtherExpensesConcept
            or EnergyEfficientBuildingsConcept or MortgageInterestConcept
            or VehicleLoanInterestConcept or OtherInterestConcept;
        return standardized || string.IsNullOrWhiteSpace(storedLabel)
            ? definition.Label
            : storedLabel.Trim();
    }

    public static bool TryResolveMappedLine(
        int year,
        string? storedLine,
        string? storedLabel,
        out ScheduleCLineDefinition? definition)
    {
        return TryResolveMappedLine(year, storedLine, storedLabel, null, out definition);
    }

    public static bool TryResolveMappedLine(
        int year,
        string? storedLine,
        string? storedLabel,
        string? storedNotes,
        out ScheduleCLineDefinition? definition)
    {
        // A null line becomes an empty string, which matches no definition.
        var line = (storedLine ?? "").Trim().ToLowerInvariant();
        var definitions = ForYear(year);
        var notesConcept = ConceptFromMappingNotes(storedNotes);
        if (notesConcept is not null)
        {
            // A vehicle-loan tag in a pre-2026 year is mapped down to other interest, because that
            // year has no vehicle row.
            var yearConcept = notesConcept == VehicleLoanInterestConcept && year < 2026
                ? OtherInterestConcept
                : notesConcept;
            // A concept-tagged mapping is authoritative even if the
            // edition moved that concept to another line.
            var exact = definitions.FirstOrDefault(item => item.Concept == yearConcept);
            // A tag naming a concept absent from this year falls through to the label and line
            // rules.
            if (exact is not null)
            {
                definition = exact;
                return true;
            }
            // Notes are user input. If the marker is edited or split, the
            // stored IRS line remains an authoritative, edition-valid fallback.
        }
        // The IRS amounts remain on L27a/L27b in every tax year, but their
        // canonical labels are assigned by edition. Do not let an old
        // 2023-2024 label resurrect the reversed order for 2025 and later.
        if (line is "27a" or "27b")
        {
            // The label's meaning overrides the stored line number. For example, in 2025 line
            // "27a" labeled "Other expenses" resolves to 27b.
            var label = (storedLabel ?? "").Trim();
            var conceptLabel = SemanticConcept(label);
            if (conceptLabel is not null)
            {
                definition = definitions.Single(item => item.Concept == conceptLabel);
                return true;
            }
        }
        if (line is "16a" or "16b" or "16c")
        {
            var label = (storedLabel ?? "").Trim();
            var semantic = InterestSemanticConcept(label);
            // Like the notes path, vehicle wording before 2026 is redirected to the other-interest
            // row.
            if (semantic == VehicleLoanInterestConcept && year < 2026)
                semantic = OtherInterestConcept;
            // Old two-row files used 16b for "other interest"; from TY2026 an
            // unlabeled 16b is still read as other interest.
            if (semantic is null && line == "16b" && year >= 2026)
                semantic = OtherInterestConcept;
            if (semantic is not null)
            {
                definition = definitions.Single(item => item.Concept == semantic);
                return true;
            }
        }
        // Literal fallback, compared without regard to case, so "20A" matches "20a".
        var exactLine = definitions.FirstOrDefault(item =>
            string.Equals(item.Line, line, StringComparison.OrdinalIgnoreCase));
        if (exactLine is not null)
        {
            definition = exactLine;
            return true;
        }
        definition = null;
        return false;
    }

    /// <summary>
    /// For example, MappingNotesFor("mortgage-interest") yields text that ConceptFromMappingNotes
    /// parses back to "mortgage-interest".
    /// </summary>
    public static string MappingNotesFor(string concept) =>
        $"Mapped in Tax Ready [gpm-concept={concept}]";

    public static string? ConceptFromMappingNotes(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return null;
        var start = notes.IndexOf(
            MappingConceptMarker,
            StringComparison.OrdinalIgnoreCase);
        if (start < 0)
            return null;
        // Example: "x [GPM-CONCEPT= Mortgage-Interest ]" finds the marker without regard to case
        // and yields "mortgage-interest".
        start += MappingConceptMarker.Length;
        var end = notes.IndexOf(']', start);
        // A missing closing bracket, or an empty tag such as "[gpm-concept=]", yields null.
        if (end <= start)
            return null;
        var concept = notes[start..end].Trim().ToLowerInvariant();
        // Only letters, digits and hyphens are accepted; anything else rejects the whole tag.
        return concept.Length > 0 && concept.All(character =>
            char.IsLetterOrDigit(character) || character == '-')
                ? concept
                : null;
    }

    /// <summary>
    /// Plain line-number lookup that ignores label and notes meaning.
    /// </summary>
    public static bool TryGetLiteralLine(
        int year,
        string? line,
        out ScheduleCLineDefinition? definition)
    {
        var clean = (line ?? "").Trim();
        var found = ForYear(year).FirstOrDefault(item =>
            string.Equals(item.Line, clean, StringComparison.OrdinalIgnoreCase));
        if (found is not null)
        {
            definition = found;
            return true;
        }
        definition = null;
        return false;
    }

    private static string? SemanticConcept(string label)
    {
        // "other expense" is tested first, so a label mentioning both concepts resolves to other
        // expenses.
        if (label.Contains("other expense", StringComparison.OrdinalIgnoreCase)) return OtherExpensesConcept;
        if (label.Contains("energy", StringComparison.OrdinalIgnoreCase)
            || label.Contains("commercial bldg", StringComparison.OrdinalIgnoreCase)
            || label.Contains("form 7205", StringComparison.OrdinalIgnoreCase))
            return EnergyEfficientBuildingsConcept;
        return null;
    }

    private static string? InterestSemanticConcept(string label)
    {
        if (label.Contains("mortgage", StringComparison.OrdinalIgnoreCase))
            return MortgageInterestConcept;
        // A vehicle word alone is not enough; the label must also say loan or interest. Mortgage
        // wording is checked earlier and takes priority.
        if ((label.Contains("vehicle", StringComparison.OrdinalIgnoreCase)
            || label.Contains("auto", StringComparison.OrdinalIgnoreCase)
            || label.Contains("car loan", StringComparison.OrdinalIgnoreCase)
            || label.Contains("truck loan", StringComparison.OrdinalIgnoreCase))
            && (label.Contains("loan", StringComparison.OrdinalIgnoreCase)
                || label.Contains("interest", StringComparison.OrdinalIgnoreCase)))
            return VehicleLoanInterestConcept;
        // Bare "other" counts only as the whole label, not as a substring.
        if (label.Contains("other interest", StringComparison.OrdinalIgnoreCase)
            || string.Equals(label, "other", StringComparison.OrdinalIgnoreCase))
            return OtherInterestConcept;
        return null;
    }

    /// <summary>
    /// An income line's concept is its line number.
    /// </summary>
    private static ScheduleCLineDefinition Income(string line, string label) =>
        new(line, label, ScheduleCLineSection.Income, line);

    /// <summary>
    /// Expense rows default their concept to the line number unless a named concept is given.
    /// </summary>
    private static ScheduleCLineDefinition Expense(string line, string label, string? concept = null) =>
        new(line, label, ScheduleCLineSection.Expense, concept ?? line);

    /// <summary>
    /// Holds the rows shared by every edition. The 16x and 27x rows are left out here because
    /// ForYear adds them per year.
    /// </summary>
    private static readonly IReadOnlyList<ScheduleCLineDefinition> StableLines =
    [
        Income("1", "Gross receipts or sales"),
        Income("2", "Returns and allowances"),
        Income("4", "Cost of goods sold"),
        Income("6", "Other income"),

        Expense("8", "Advertising"),
        Expense("9", "Car and truck expenses"),
        Expense("10", "Commissions and fees"),
        Expense("11", "Contract labor"),
        Expense("12", "Depletion"),
        Expense("13", "Depreciation and Section 179 expense"),
        Expense("14", "Employee benefit programs"),
        Expense("15", "Insurance (other than health)"),
        Expense("17", "Legal and professional services"),
        Expense("18", "Office expense"),
        Expense("19", "Pension and profit-sharing plans"),
        Expense("20a", "Rent or lease — vehicles, machinery, and equipment"),
        Expense("20b", "Rent or lease — other business property"),
        Expense("21", "Repairs and maintenance"),
        Expense("22", "Supplies"),
        Expense("23", "Taxes and licenses"),
        Expense("24a", "Travel"),
        Expense("24b", "Deductible meals"),
        Expense("25", "Utilities"),
        Expense("26", "Wages")
    ];
}
