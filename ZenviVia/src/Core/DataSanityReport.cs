/*
 * A list of flags, each with a severity, with counts of warnings and info items.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.Core;

public class DataSanityReport
{
    public List<DataSanityFlag> Flags { get; set; } = [];
    public bool HasAnything { get { return Flags.Count > 0; } }
    /// <summary>
    /// Severity is compared case-sensitively and exactly, so a flag with any other severity string
    /// counts toward neither total.
    /// </summary>
    public int WarningCount { get { return Flags.Count(delegate(DataSanityFlag f) { return f.Severity == "warn"; }); } }
    public int InfoCount { get { return Flags.Count(delegate(DataSanityFlag f) { return f.Severity == "info"; }); } }
}

public class DataSanityFlag
{
    public string Severity { get; set; } = "info";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string FixHref { get; set; } = "";
    public string FixLabel { get; set; } = "Review";
}
