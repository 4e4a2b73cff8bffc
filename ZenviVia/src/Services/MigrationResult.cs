namespace ZenviVia.Services;

/// <summary>What a SchemaMigration check or run found: the counts it converted, or the hold that stops the folder from opening.</summary>
public sealed class MigrationResult
{
    /// <summary>Nothing was converted by this call (the folder was already converted, or it was only inspected).</summary>
    public bool SkippedAlreadyMigrated { get; init; }

    public int AccountsWritten { get; set; }
    public int BalancesWritten { get; set; }
    public int CategoriesWritten { get; set; }
    public int TransactionsWritten { get; set; }

    /// <summary>The folder is held: the household can't open until the recovery page clears it.</summary>
    public bool RecoveryRequired { get; private set; }

    /// <summary>The folder the hold is about.</summary>
    public string DataFolder { get; private set; } = "";

    /// <summary>Why the folder is held, in words for the recovery page.</summary>
    public string? FailureMessage { get; private set; }

    public MigrationHoldKind HoldKind { get; private set; } = MigrationHoldKind.None;

    /// <summary>The check or conversion finished without a hold.</summary>
    public bool RanToCompletion => !RecoveryRequired;

    /// <summary>Marks this result as a hold of the folder, with its reason and kind.</summary>
    public MigrationResult Hold(string dataFolder, string reason, MigrationHoldKind kind)
    {
        RecoveryRequired = true;
        DataFolder = dataFolder;
        FailureMessage = reason;
        HoldKind = kind;
        return this;
    }

    public override string ToString() => RecoveryRequired
        ? $"Migration held ({HoldKind}): {FailureMessage}"
        : SkippedAlreadyMigrated
            ? "Migration not needed."
            : $"Migration done: {AccountsWritten} accounts, {BalancesWritten} balances, {CategoriesWritten} categories, {TransactionsWritten} transactions.";
}

/// <summary>Why a folder is held by the migration step.</summary>
public enum MigrationHoldKind
{
    /// <summary>No hold, or (as an argument) "take the kind from the folder itself".</summary>
    None,
    /// <summary>The converted household has no accounts list.</summary>
    AccountsMissing,
    /// <summary>A conversion began and did not finish.</summary>
    ConversionInterrupted,
    /// <summary>The conversion record can't be read.</summary>
    RecordUnreadable,
    /// <summary>A set-aside of the folder began and did not finish.</summary>
    SetAsideInterrupted,
    /// <summary>The original files can't be converted.</summary>
    OriginalsUnusable,
    /// <summary>The first conversion of the originals failed.</summary>
    ConversionFailed,
    /// <summary>Creating the first-boot files failed.</summary>
    FirstBootFailed,
}

/// <summary>The record of a conversion attempt (schema-v1-migration.json).</summary>
public sealed class V1MigrationMarker
{
    public int FormatVersion { get; set; } = 1;
    public string State { get; set; } = "";
    public string StartedAtUtc { get; set; } = "";
    public string? CompletedAtUtc { get; set; }
    public int Attempts { get; set; }
    public List<V1MigrationOutput> Outputs { get; set; } = new();
}

/// <summary>One output file of a conversion: its hash before, and the hashes the conversion wrote.</summary>
public sealed class V1MigrationOutput
{
    public string File { get; set; } = "";
    public string? PreExistingSha256 { get; set; }
    public List<string> MigrationSha256 { get; set; } = new();
}
