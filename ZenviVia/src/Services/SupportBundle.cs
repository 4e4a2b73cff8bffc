/*
 * Turns diagnostics gathered by the caller into a plain-text support report. The caller fills an
 * Input and passes it to Build, which writes labelled lines in a fixed order and returns the text
 * without reading anything itself. Paths go through RedactHome so the home directory shows as "~".
 * Absent values print as "(never)" or "Couldn't read" rather than blank.
 */
namespace ZenviVia.Services;

public static class SupportBundle
{
    /// <summary>
    /// Mutable holder filled by the caller. A null count means it couldn't be read, and a null date
    /// means the event never happened.
    /// </summary>
    public class Input
    {
        public string AppVersion = "dev";
        public string OsDescription = "";
        public string RuntimeDescription = "";
        public string DataFolder = "";
        public string HomeDir = "";
        public string? FolderError;
        public int FileCount;
        public string TotalSize = "";
        public DateTime? LastSaveUtc;
        public string EncryptionMode = "Off";
        public bool EncryptionLocked;
        public bool EncryptionError;
        public int? AccountCount;
        public int? TransactionCount;
        public int? HoldingCount;
        public int? DuplicateCandidates;
        public int SchemaVersion;
        public int BackupCount;
        public DateTime? LastBackup;
        public DateTime GeneratedUtc;
    }

    public static string Build(Input i)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("BrimeMex Money — support bundle");
        sb.AppendLine("(diagnostics only — no balances, payees, amounts, or account names)");
        sb.AppendLine(new string('-', 60));
        // The padding keeps every value in one column. The time is printed as given, so it is UTC
        // only if the caller passed UTC.
        sb.AppendLine($"Generated (UTC):    {i.GeneratedUtc:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"App version:        {i.AppVersion}");
        sb.AppendLine($"OS:                 {i.OsDescription}");
        sb.AppendLine($"Runtime:            {i.RuntimeDescription}");
        sb.AppendLine($"Schema version:     {i.SchemaVersion}");

        sb.AppendLine();
        sb.AppendLine($"Data folder:        {RedactHome(i.DataFolder, i.HomeDir)}");
        // The error text may quote the full data path, so it is redacted the same way.
        if (!string.IsNullOrEmpty(i.FolderError))
            sb.AppendLine($"Folder error:       {RedactHome(i.FolderError, i.HomeDir)}");
        sb.AppendLine($"Files:              {i.FileCount}");
        sb.AppendLine($"Total size:         {i.TotalSize}");
        sb.AppendLine($"Last save (UTC):    {FmtUtc(i.LastSaveUtc)}");

        sb.AppendLine();
        // The flags follow the mode: for example, mode On, locked and no error gives "On
        // (locked)".
        sb.AppendLine($"Encryption:         {i.EncryptionMode}{(i.EncryptionLocked ? " (locked)" : "")}{(i.EncryptionError ? " (ERROR)" : "")}");

        sb.AppendLine($"Backups:            {i.BackupCount}");
        sb.AppendLine($"Last backup:        {Fmt(i.LastBackup)}");

        sb.AppendLine();
        sb.AppendLine("Record counts (totals only — no values):");
        sb.AppendLine($"  Accounts:         {(i.AccountCount?.ToString() ?? "Couldn't read")}");
        sb.AppendLine($"  Transactions:     {(i.TransactionCount?.ToString() ?? "Couldn't read")}");
        sb.AppendLine($"  Holdings:         {(i.HoldingCount?.ToString() ?? "Couldn't read")}");
        sb.AppendLine($"  Duplicate candidates: {(i.DuplicateCandidates?.ToString() ?? "Couldn't read")}");

        return sb.ToString();
    }

    public static string RedactHome(string path, string homeDir)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(homeDir)) return path;
        return path.Replace(homeDir, "~", StringComparison.OrdinalIgnoreCase);
    }

    private static string Fmt(DateTime? t) => t.HasValue ? $"{t:yyyy-MM-dd HH:mm:ss}" : "(never)";
    private static string FmtUtc(DateTime? t) => t.HasValue ? $"{t:yyyy-MM-dd HH:mm:ss}" : "(never)";
}
