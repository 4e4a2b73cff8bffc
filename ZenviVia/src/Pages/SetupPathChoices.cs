namespace ZenviVia.Pages;

/// <summary>What the Setup page knows when it lists the ways to begin.</summary>
public sealed record SetupPathChoiceInput(bool DemoSourceAvailable);

/// <summary>One way to begin on the Setup page: what it is, where it goes, and whether it can be taken here.</summary>
public sealed record SetupPathChoice(string Key, string Title, string Body, string Href, bool Available);

/// <summary>The ways to begin that Setup offers, in display order.</summary>
public static class SetupPathChoices
{
    public static IReadOnlyList<SetupPathChoice> Build(SetupPathChoiceInput input) =>
    [
        new("import", "Bring in your own statements", "Import a CSV, OFX or PDF statement; every file is previewed before anything is saved.", "/Import", true),
        new("accounts", "Add accounts by hand", "Type in each account and balance, then refine it as statements arrive.", "/Accounts", true),
        new("example", "Look around with an example household", input.DemoSourceAvailable
                ? "Load an example household to explore every page; your own data stays out of it."
                : "The example households aren't installed beside this copy of BrimeMex.",
            "/Setup#example", input.DemoSourceAvailable),
    ];
}
