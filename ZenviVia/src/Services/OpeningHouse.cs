/*
 * Counts app signals per window of a fixed house layout and draws the result as an accessible SVG
 * string. Build flattens each signal into one entry per affected room, trims floors to the window
 * cap, and matches each entry's route against window aliases to count hits per floor:window key.
 * It then wraps the counts in view models with a spoken summary. Render writes SVG markup into one
 * StringBuilder in painter's order (defs, optional backdrop, shell, cellar windows, upper windows,
 * door, optional labels), so later shapes cover earlier ones. Gradient and filter ids carry a
 * sanitized suffix, and the element helpers HTML-encode text and attribute values.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public static class OpeningHouse
{
    /// <summary>
    /// EnforceWindowCap keeps only the first this-many windows of each floor. The default layout
    /// has at most three per floor, so it is never clamped.
    /// </summary>
    public const int MaxWindowsPerFloor = 3;

    /// <summary>
    /// Render looks floors up by these group labels and DrawUpperWindows and DrawFoundationWindows
    /// look windows up by these keys, so renaming either here needs matching changes there. A
    /// signal counts toward a floor only when its room equals the group label, ignoring case.
    /// Within a floor, the first window whose aliases match wins, and the first window is the
    /// fallback. The same alias ("/Import") may sit on two floors because matching happens only
    /// inside the floor picked by room.
    /// </summary>
    private static readonly IReadOnlyList<HouseFloorDefinition> DefaultFloors =
    [
        new("Plan", "the attic", "/Retirement", [
            new("retirement", "Retirement", "/Retirement", ["/Retirement", "/RetirementStarter"]),
            new("goals", "Goals", "/Goals", ["/Goals"]),
            new("simulator", "Simulator", "/Simulator", ["/Simulator"])
        ]),
        new("Business", "the office floor", "/Business", [
            new("invoices", "Invoices", "/Invoices", ["/Invoices"]),
            new("clients", "Clients", "/Invoices#clients", ["/Invoices#clients", "/Business#clients", "/Business#estimates"])
        ]),
        new("Accounts", "accounts", "/Accounts", [
            new("accounts", "Accounts", "/Accounts", ["/Accounts", "/NetWorth"]),
            new("holdings", "Holdings", "/Holdings", ["/Holdings"])
        ]),
        new("Money", "the front door", "/CashFlow", [
            new("transactions", "Transactions", "/Transactions", ["/Transactions", "/Import", "/Captured"]),
            new("spending", "Spending", "/Spending", ["/Spending", "/Budgets", "/CashFlow"])
        ], HasDoor: true),
        new("Trust & Data", "the foundation", "/TrustCenter", [
            new("data-health", "Data Health", "/DataHealth", ["/DataHealth", "/TrustCenter", "/Import", "/Import#import-coverage"], IsCellar: true),
            new("backups", "Backups", "/Backup", ["/Backup"], IsCellar: true)
        ])
    ];

    /// <summary>
    /// Hands out the same list instance that Build uses, not a copy.
    /// </summary>
    public static IReadOnlyList<HouseFloorDefinition> FloorDefinitions => DefaultFloors;

    /// <summary>
    /// A null signal list is treated as empty, and one AppSignal can become several HouseSignals,
    /// one per distinct room.
    /// </summary>
    public static HouseViewModel Build(IEnumerable<AppSignal> signals, ILogger? logger = null)
    {
        var houseSignals = (signals ?? [])
            .SelectMany(ToHouseSignals)
            .ToList();

        return Build(DefaultFloors, houseSignals, logger);
    }

    /// <summary>
    /// The cap is applied before counting, so a signal whose route matched only a clamped-away
    /// window finds no alias on the trimmed floor and falls back to that floor's first window.
    /// </summary>
    public static HouseViewModel Build(IReadOnlyList<HouseFloorDefinition> floorDefinitions, IEnumerable<HouseSignal> signals, ILogger? logger = null)
    {
        var floors = EnforceWindowCap(floorDefinitions, logger);
        // Counts are keyed by WindowKey, and the lookup below must build the same key the same
        // way.
        var litRoutes = CountSignalsByWindow(floors, signals ?? []);
        var floorViewModels = floors
            .Select(floor =>
            {
                var windows = floor.Windows.Select(window =>
                {
                    // Windows that no signal reached get a count of 0.
                    var count = litRoutes.TryGetValue(WindowKey(floor.GroupLabel, window.Key), out var found) ? found : 0;
                    return new HouseWindowViewModel(window.Key, window.Label, window.Href, count, window.IsCellar);
                }).ToArray();

                return new HouseFloorViewModel(floor.GroupLabel, floor.FloorName, floor.Href, windows, floor.HasDoor);
            })
            .ToArray();

        // The aria summary is built from the finished view models, so it reflects clamped floors
        // and final counts.
        return new HouseViewModel(floorViewModels, BuildAriaLabel(floorViewModels));
    }

    /// <summary>
    /// withLabels widens the viewBox from 352 to 592 units so the side labels DrawLabels places at
    /// x 350 to 366 and beyond fit. detail adds texture and glow shapes without changing layout.
    /// </summary>
    public static string Render(HouseViewModel house, bool withLabels = false, string suffix = "opening-house", bool detail = false)
    {
        // The suffix is appended to every def id and url(#...) reference, so it must be sanitized
        // before any of them is written.
        suffix = SafeIdSuffix(suffix);
        // The number only sets the builder's starting capacity and does not limit output size.
        var sb = new StringBuilder(16000);
        // Falls back to the same quiet sentence BuildAriaLabel produces when nothing is lit.
        var aria = string.IsNullOrWhiteSpace(house.AriaLabel) ? "Everything is quiet in the house." : house.AriaLabel;
        var viewBox = withLabels ? "0 0 592 560" : "0 0 352 560";

        // data-lit-count is the number of lit windows, not the number of signals. Two signals on
        // one window add 1.
        sb.Append("<svg class=\"opening-house-svg")
            .Append(detail ? " opening-house-svg--detail" : " opening-house-svg--compact")
            .Append("\" viewBox=\"")
            .Append(viewBox)
            .Append("\" role=\"img\" aria-label=\"")
            .Append(Html(aria))
            .Append("\" data-component=\"opening-house\" data-lit-count=\"")
            .Append(house.Floors.Sum(f => f.Windows.Count(w => w.IsLit)).ToString(CultureInfo.InvariantCulture))
            .Append("\">");

        // The title element sits first inside the svg, which gives the image its accessible name
        // alongside aria-label.
        Element(sb, "title", aria);
        // Defs must be written before any shape that refers to url(#...{suffix}).
        DrawDefs(sb, suffix);
        // The backdrop glow and ground shadow are drawn before the shell so they sit behind the
        // house.
        if (detail)
        {
            Element(sb, "circle", ("cx", 200), ("cy", 300), ("r", 290), ("fill", $"url(#dusk{suffix})"));
            Element(sb, "ellipse", ("cx", 185), ("cy", 250), ("rx", 200), ("ry", 185), ("fill", "rgba(233,164,74,.055)"), ("filter", $"url(#b7{suffix})"));
            Element(sb, "ellipse", ("cx", 240), ("cy", 531), ("rx", 186), ("ry", 9), ("fill", "rgba(44,32,23,.22)"), ("filter", $"url(#b7{suffix})"));
        }
        // Draw order sets stacking: cellar windows land on top of the foundation band, and the
        // door lands on top of the front wall.
        DrawShell(sb, suffix, detail);
        DrawFoundationWindows(sb, house.Floor("Trust & Data"), suffix, detail);
        DrawUpperWindows(sb, house, suffix, detail);
        DrawDoorAndStoop(sb, house.Floor("Money"), detail);

        if (withLabels)
        {
            // Labels are drawn last, to the right of the house, in the area that only the wider
            // viewBox shows.
            DrawLabels(sb, house);
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Blank affected rooms are dropped. If none remain, the signal falls back to OriginRoom, or to
    /// Room when OriginRoom is blank, and a blank fallback is dropped too, giving no entries.
    /// Duplicates collapse ignoring case, keeping the first. For example, AffectedRooms ["Money",
    /// "money", ""] yields one HouseSignal("Money", NextActionHref). Every entry reuses the
    /// signal's NextActionHref as its route.
    /// </summary>
    private static IReadOnlyList<HouseSignal> ToHouseSignals(AppSignal signal)
    {
        return (signal.AffectedRooms ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .DefaultIfEmpty(string.IsNullOrWhiteSpace(signal.OriginRoom) ? signal.Room : signal.OriginRoom!)
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(room => new HouseSignal(room, signal.NextActionHref))
            .ToArray();
    }

    /// <summary>
    /// Signals whose room matches no floor's group label are skipped, as are floors with no
    /// windows. For example, room "accounts" with route "/NetWorth" finds the Accounts floor,
    /// exact-matches the "accounts" window's alias, and increments "Accounts:accounts".
    /// </summary>
    private static Dictionary<string, int> CountSignalsByWindow(IReadOnlyList<HouseFloorDefinition> floors, IEnumerable<HouseSignal> signals)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var signal in signals)
        {
            var floor = floors.FirstOrDefault(f => string.Equals(f.GroupLabel, signal.Room, StringComparison.OrdinalIgnoreCase));
            if (floor is null)
            {
                continue;
            }

            // A blank or unmatched route still counts on the floor, landing on its first window.
            var window = MatchWindow(floor, signal.Route) ?? floor.Windows.FirstOrDefault();
            if (window is null)
            {
                continue;
            }

            var key = WindowKey(floor.GroupLabel, window.Key);
            counts[key] = counts.TryGetValue(key, out var found) ? found + 1 : 1;
        }

        return counts;
    }

    /// <summary>
    /// Matching runs in two passes. The first compares the route, fragment kept, with every alias.
    /// The second drops fragments and compares only against aliases without '#'. For example,
    /// "/Business#estimates" exact-matches the clients window. "/Invoices#other" fails the first
    /// pass, and its base "/Invoices" then matches the invoices window, because the clients alias
    /// "/Invoices#clients" is excluded from the second pass. Returns null for a blank route so the
    /// caller can fall back.
    /// </summary>
    private static HouseWindowDefinition? MatchWindow(HouseFloorDefinition floor, string? route)
    {
        // A route that normalizes to "" (blank, or just "/") is treated as having no route.
        var normalized = NormalizeRoute(route, preserveHash: true);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        var exact = floor.Windows.FirstOrDefault(window => window.RouteAliases.Any(alias => string.Equals(NormalizeRoute(alias, preserveHash: true), normalized, StringComparison.OrdinalIgnoreCase)));
        if (exact is not null)
        {
            return exact;
        }

        var baseRoute = NormalizeRoute(route, preserveHash: false);
        return floor.Windows.FirstOrDefault(window => window.RouteAliases.Any(alias => !alias.Contains('#') && string.Equals(NormalizeRoute(alias, preserveHash: false), baseRoute, StringComparison.OrdinalIgnoreCase)));
    }

    private static string NormalizeRoute(string? route, bool preserveHash)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return "";
        }

        var value = route.Trim();
        // For absolute URLs only the path, query and fragment are kept, so the host never takes
        // part in matching.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            value = uri.PathAndQuery + uri.Fragment;
        }

        var queryStart = value.IndexOf('?', StringComparison.Ordinal);
        if (queryStart >= 0)
        {
            value = value[..queryStart];
        }

        var hashStart = value.IndexOf('#', StringComparison.Ordinal);
        if (hashStart >= 0 && !preserveHash)
        {
            value = value[..hashStart];
        }

        if (!value.StartsWith("/", StringComparison.Ordinal))
        {
            value = "/" + value;
        }

        // Trailing slashes are trimmed after the leading one is added, so "/" becomes "".
        return value.TrimEnd('/');
    }

    /// <summary>
    /// Floors within the cap are reused as they are. Longer floors are copied with a `with`
    /// expression holding only their first MaxWindowsPerFloor windows, and a warning is logged when
    /// a logger is given.
    /// </summary>
    private static IReadOnlyList<HouseFloorDefinition> EnforceWindowCap(IReadOnlyList<HouseFloorDefinition> floors, ILogger? logger)
    {
        var clamped = new List<HouseFloorDefinition>(floors.Count);
        foreach (var floor in floors)
        {
            if (floor.Windows.Count <= MaxWindowsPerFloor)
            {
                clamped.Add(floor);
                continue;
            }

            logger?.LogWarning("Opening house floor {Floor} had {Count} windows; clamped to {Max}.", floor.GroupLabel, floor.Windows.Count, MaxWindowsPerFloor);
            clamped.Add(floor with { Windows = floor.Windows.Take(MaxWindowsPerFloor).ToArray() });
        }

        return clamped;
    }

    /// <summary>
    /// Lists only floors with lit windows. The wording switches between "Light is" and "Lights are"
    /// on the number of lit floors, not windows. For example, Money with Transactions at 2 and
    /// Spending at 1 gives "Light is on in Money - Transactions, 2 waiting and Spending, 1 waiting.
    /// Everything else is quiet."
    /// </summary>
    private static string BuildAriaLabel(IReadOnlyList<HouseFloorViewModel> floors)
    {
        var lit = floors
            .Select(f => new
            {
                Floor = f,
                LitWindows = f.Windows.Where(w => w.IsLit).ToArray()
            })
            .Where(f => f.LitWindows.Length > 0)
            .ToArray();

        if (lit.Length == 0)
        {
            return "Everything is quiet in the house.";
        }

        var parts = lit.Select(f => f.Floor.GroupLabel + " - " + JoinPlain(f.LitWindows.Select(WindowAria).ToArray())).ToArray();
        return (lit.Length == 1 ? "Light is on in " : "Lights are on in ") + JoinPlain(parts) + ". Everything else is quiet.";
    }

    private static string WindowAria(HouseWindowViewModel window) => $"{window.Label}, {WaitingLabel(window.Count)}";

    /// <summary>
    /// Uses invariant N0 grouping for counts above one, so 1234 reads "1,234 waiting" in any
    /// culture.
    /// </summary>
    private static string WaitingLabel(int count) => count == 1 ? "1 waiting" : $"{count.ToString("N0", CultureInfo.InvariantCulture)} waiting";

    /// <summary>
    /// Joins one item as is, two with " and ", and three or more with a serial comma: ["A","B","C"]
    /// gives "A, B, and C". An empty list gives "".
    /// </summary>
    private static string JoinPlain(IReadOnlyList<string> parts)
    {
        if (parts.Count == 0)
        {
            return "";
        }

        if (parts.Count == 1)
        {
            return parts[0];
        }

        if (parts.Count == 2)
        {
            return parts[0] + " and " + parts[1];
        }

        return string.Join(", ", parts.Take(parts.Count - 1)) + ", and " + parts[^1];
    }

    /// <summary>
    /// Every id here is suffixed with the value that the url(#...) references elsewhere also use:
    /// wall, side, roofp, dusk, b2, b7, tg and corner. Renaming one means updating each reference.
    /// </summary>
    private static void DrawDefs(StringBuilder sb, string suffix)
    {
        sb.Append("<defs>");
        sb.Append($"<linearGradient id=\"wall{suffix}\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\">");
        Element(sb, "stop", ("offset", "0%"), ("stop-color", "#b06a4c"));
        Element(sb, "stop", ("offset", "100%"), ("stop-color", "#96543a"));
        sb.Append("</linearGradient>");

        sb.Append($"<linearGradient id=\"side{suffix}\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\">");
        Element(sb, "stop", ("offset", "0%"), ("stop-color", "#7e4630"));
        Element(sb, "stop", ("offset", "100%"), ("stop-color", "#5f3320"));
        sb.Append("</linearGradient>");

        sb.Append($"<linearGradient id=\"roofp{suffix}\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"1\">");
        Element(sb, "stop", ("offset", "0%"), ("stop-color", "#5d4535"));
        Element(sb, "stop", ("offset", "100%"), ("stop-color", "#3c2b21"));
        sb.Append("</linearGradient>");

        sb.Append($"<radialGradient id=\"dusk{suffix}\">");
        Element(sb, "stop", ("offset", "0%"), ("stop-color", "rgba(233,164,74,.14)"));
        Element(sb, "stop", ("offset", "70%"), ("stop-color", "rgba(233,164,74,.05)"));
        Element(sb, "stop", ("offset", "100%"), ("stop-color", "rgba(233,164,74,0)"));
        sb.Append("</radialGradient>");

        // The filter region is widened to 200% so the blur is not clipped at the shape's bounding
        // box.
        sb.Append($"<filter id=\"b2{suffix}\" x=\"-50%\" y=\"-50%\" width=\"200%\" height=\"200%\">");
        Element(sb, "feGaussianBlur", ("stdDeviation", 2.5));
        sb.Append("</filter>");
        sb.Append($"<filter id=\"b7{suffix}\" x=\"-50%\" y=\"-50%\" width=\"200%\" height=\"200%\">");
        Element(sb, "feGaussianBlur", ("stdDeviation", 6));
        sb.Append("</filter>");

        sb.Append($"<radialGradient id=\"tg{suffix}\">");
        Element(sb, "stop", ("offset", "0%"), ("stop-color", "#ffd98f"));
        Element(sb, "stop", ("offset", "62%"), ("stop-color", "#e9a44a"));
        Element(sb, "stop", ("offset", "100%"), ("stop-color", "#c1731f"));
        sb.Append("</radialGradient>");

        sb.Append($"<linearGradient id=\"corner{suffix}\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"0\">");
        Element(sb, "stop", ("offset", "0%"), ("stop-color", "rgba(20,12,6,0)"));
        Element(sb, "stop", ("offset", "100%"), ("stop-color", "rgba(20,12,6,.28)"));
        sb.Append("</linearGradient>");
        sb.Append("</defs>");
    }

    /// <summary>
    /// Stacks the ground line, side wall, roof, gable and eaves, chimney, front wall and foundation
    /// band. Each outline stroke is drawn after its fill and any detail texture so it stays on top.
    /// </summary>
    private static void DrawShell(StringBuilder sb, string suffix, bool detail)
    {
        Element(sb, "line", ("x1", 16), ("x2", 348), ("y1", 530), ("y2", 530), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 2.2));
        Element(sb, "path", ("d", "M282,492 L326,476 L326,513 L282,530 Z"), ("fill", "#8f8471"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.4));
        Element(sb, "path", ("d", "M272,182 L316,166 L316,476 L272,492 Z"), ("fill", $"url(#side{suffix})"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.6));
        if (detail)
        {
            // Side-wall lines run from y 198 to 462 in steps of 12, giving 23 lines, each rising
            // 15.1 units across the slanted side.
            for (var y = 198; y <= 470; y += 12)
            {
                Element(sb, "line",
                    ("x1", 273.5), ("x2", 314.5), ("y1", y), ("y2", y - 15.1),
                    ("stroke", "rgba(247,239,227,.14)"), ("stroke-width", .9));
            }
        }
        Element(sb, "path", ("d", "M272,182 L316,166 L316,178 L272,194 Z"), ("fill", "rgba(20,12,6,.40)"));
        Element(sb, "path", ("d", "M152,74 L196,58 L342,170 L298,186 Z"), ("fill", $"url(#roofp{suffix})"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.6), ("stroke-linejoin", "round"));
        if (detail)
        {
            // Places three lines at t = 0.25, 0.5 and 0.75 between the roof plane's two edges. At
            // t = 0.5 the line starts at (225, 130).
            for (var i = 1; i <= 3; i++)
            {
                var t = i / 4.0;
                Element(sb, "line",
                    ("x1", 152 + 146 * t), ("x2", 196 + 146 * t),
                    ("y1", 74 + 112 * t), ("y2", 58 + 112 * t),
                    ("stroke", "rgba(247,239,227,.10)"), ("stroke-width", 1));
            }
        }
        Element(sb, "line", ("x1", 152), ("x2", 196), ("y1", 74), ("y2", 58), ("stroke", "rgba(247,239,227,.5)"), ("stroke-width", 2));

        // The gable triangle is filled first, and the eaves path drawn next covers its edges.
        Element(sb, "path", ("d", $"M{32},{182} L{152},92 L{272},{182} Z"), ("fill", $"url(#wall{suffix})"), ("stroke", "none"));
        Element(sb, "path", ("d", $"M6,{186} L{152},74 L298,{186} L278,{186} L{152},94 L26,{186} Z"), ("fill", "#4a352a"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.6), ("stroke-linejoin", "round"));

        Element(sb, "path", ("d", "M232,104 L244,99.7 L244,130 L232,138 Z"), ("fill", "#7e4630"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.2));
        Element(sb, "rect", ("x", 212), ("y", 104), ("width", 20), ("height", 34), ("fill", $"url(#wall{suffix})"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.4));
        Element(sb, "path", ("d", "M236,98 L246,94.4 L246,101.4 L236,106 Z"), ("fill", "#ded2bd"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.1));
        Element(sb, "rect", ("x", 208), ("y", 98), ("width", 28), ("height", 8), ("fill", "#f7efe3"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.4));

        // The front wall fill has no stroke because the outline rect below is drawn after the
        // brick texture.
        Element(sb, "rect", ("x", 32), ("y", 182), ("width", 240), ("height", 310), ("fill", $"url(#wall{suffix})"), ("stroke", "none"));
        if (detail)
        {
            DrawBrickTexture(sb, suffix);
            Element(sb, "line", ("x1", 33.5), ("x2", 33.5), ("y1", 186), ("y2", 490), ("stroke", "rgba(247,239,227,.35)"), ("stroke-width", 1.5));
            // The gable lines narrow toward the apex because their half-width is (y - 92) * 0.86.
            // At y 104 that is about 10.3, and at y 176 about 72.2.
            for (var y = 104; y < 182; y += 12)
            {
                Element(sb, "line",
                    ("x1", 152 - (y - 92) * .86), ("x2", 152 + (y - 92) * .86),
                    ("y1", y), ("y2", y),
                    ("stroke", "rgba(247,239,227,.30)"), ("stroke-width", .8), ("opacity", .7));
            }
        }
        Element(sb, "rect", ("x", 32), ("y", 182), ("width", 240), ("height", 310), ("fill", "none"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.8));
        Element(sb, "line", ("x1", 32), ("x2", 272), ("y1", 185), ("y2", 185), ("stroke", "rgba(44,32,23,.35)"), ("stroke-width", 3));

        Element(sb, "rect", ("x", 22), ("y", 492), ("width", 260), ("height", 38), ("fill", "#a99c86"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.6));
        if (detail)
        {
            Element(sb, "line", ("x1", 22), ("x2", 282), ("y1", 511), ("y2", 511), ("stroke", "rgba(44,32,23,.25)"), ("stroke-width", 1));
            // Vertical joints sit at x 46 to 262 in steps of 36, seven per course. The lower
            // course is offset by 18 to stagger the stones.
            for (var x = 46; x <= 262; x += 36)
            {
                Element(sb, "line", ("x1", x), ("x2", x), ("y1", 494), ("y2", 510), ("stroke", "rgba(44,32,23,.22)"), ("stroke-width", 1));
                Element(sb, "line", ("x1", x - 18), ("x2", x - 18), ("y1", 512), ("y2", 528), ("stroke", "rgba(44,32,23,.22)"), ("stroke-width", 1));
            }
        }
        Element(sb, "rect", ("x", 25), ("y", 527.6), ("width", 254), ("height", 2.2), ("fill", "rgba(20,12,6,.30)"));
    }

    /// <summary>
    /// Draws mortar lines every 12 units, head joints that alternate between starting at x 46 and x
    /// 58 on successive courses, tinted bricks, a corner shadow and quoin blocks on both wall
    /// edges.
    /// </summary>
    private static void DrawBrickTexture(StringBuilder sb, string suffix)
    {
        for (var y = 192; y < 488; y += 12)
        {
            Element(sb, "line", ("x1", 34), ("x2", 270), ("y1", y), ("y2", y), ("stroke", "rgba(247,239,227,.30)"), ("stroke-width", .9));
        }

        var offset = false;
        for (var y = 192; y < 478; y += 12)
        {
            offset = !offset;
            for (var x = 32 + (offset ? 14 : 26); x < 262; x += 46)
            {
                // Head-joint opacity switches between 1 and 0.35 by (x + y) % 5, so the pattern is
                // fixed rather than random.
                Element(sb, "line", ("x1", x), ("x2", x), ("y1", y), ("y2", y + 12), ("stroke", "rgba(247,239,227,.30)"), ("stroke-width", .9), ("opacity", (x + y) % 5 < 2 ? 1 : .35));
            }
        }

        // A fixed seed makes NextRandom give the same sequence on every call, so the tinted bricks
        // land in the same places each render.
        var seed = 13;
        offset = false;
        for (var y = 192; y < 476; y += 12)
        {
            offset = !offset;
            for (var x = 32 + (offset ? 14 : 26); x < 226; x += 46)
            {
                var r = NextRandom(ref seed);
                // Values below 0.12 give a dark tint, values from 0.12 to 0.24 a light one, and
                // any higher value leaves the brick plain.
                if (r < .24)
                {
                    Element(sb, "rect",
                        ("x", x + 2), ("y", y + 1.5), ("width", 42), ("height", 9), ("rx", 1),
                        ("fill", r < .12 ? "rgba(58,28,14,.13)" : "rgba(240,190,120,.10)"));
                }
            }
        }

        Element(sb, "rect", ("x", 256), ("y", 182), ("width", 16), ("height", 310), ("fill", $"url(#corner{suffix})"));
        // Draws 13 quoin pairs every 24 units from y 190 to 478, alternating widths 14 and 10. The
        // right-hand block is placed so it ends at x 273.
        for (var i = 0; i < 13; i++)
        {
            var y = 190 + i * 24;
            var width = i % 2 == 1 ? 10 : 14;
            Element(sb, "rect", ("x", 31), ("y", y), ("width", width), ("height", 11), ("fill", "#f7efe3"), ("opacity", .85), ("stroke", "rgba(44,32,23,.3)"), ("stroke-width", .8));
            Element(sb, "rect", ("x", 273 - width), ("y", y), ("width", width), ("height", 11), ("fill", "#f7efe3"), ("opacity", .85), ("stroke", "rgba(44,32,23,.3)"), ("stroke-width", .8));
        }
    }

    /// <summary>
    /// Takes one linear congruential step. unchecked lets the multiply wrap on overflow, and
    /// masking with int.MaxValue clears the sign bit. Dividing by int.MaxValue returns a value from
    /// 0 to 1.
    /// </summary>
    private static double NextRandom(ref int seed)
    {
        seed = unchecked(seed * 1103515245 + 12345) & int.MaxValue;
        return seed / (double)int.MaxValue;
    }

    /// <summary>
    /// Draws only windows flagged IsCellar, placing them by key. An unknown key falls back to x 88
    /// and so overlaps data-health. Each window links to the floor's Href, not the window's own
    /// link.
    /// </summary>
    private static void DrawFoundationWindows(StringBuilder sb, HouseFloorViewModel floor, string suffix, bool detail)
    {
        var cellarXs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["data-health"] = 88,
            ["backups"] = 216
        };

        foreach (var window in floor.Windows.Where(w => w.IsCellar))
        {
            var x = cellarXs.TryGetValue(window.Key, out var found) ? found : 88;
            OpenLink(sb, floor.Href, floor.GroupLabel, "opening-house-svg__floor-link", ("data-house-floor", floor.GroupLabel));
            OpenGroup(sb, ("class", "opening-house-svg__window opening-house-svg__window--cellar" + (window.IsLit ? " opening-house-svg__window--lit" : "")), ("data-house-window", window.Label), ("data-lit", window.IsLit ? "true" : "false"), ("data-window-count", window.Count), ("data-cellar-window", "true"));
            Element(sb, "title", WindowTitle(window));

            if (window.IsLit)
            {
                Element(sb, "circle", ("cx", x), ("cy", 506), ("r", 46), ("class", "opening-house-svg__halo"), ("fill", "rgba(233,164,74,.18)"), ("filter", $"url(#b7{suffix})"));
                Element(sb, "rect", ("x", x - 15), ("y", 502), ("width", 30), ("height", 17), ("fill", $"url(#tg{suffix})"), ("stroke", "#a35a15"), ("stroke-width", 1.7));
            }
            else
            {
                Element(sb, "rect", ("x", x - 15), ("y", 502), ("width", 30), ("height", 17), ("fill", "rgba(44,32,23,.28)"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.2));
            }

            Element(sb, "line", ("x1", x - 5), ("x2", x - 5), ("y1", 502), ("y2", 519), ("stroke", "#f7efe3"), ("stroke-width", 1));
            Element(sb, "line", ("x1", x + 5), ("x2", x + 5), ("y1", 502), ("y2", 519), ("stroke", "#f7efe3"), ("stroke-width", 1));
            CloseGroup(sb);
            CloseLink(sb);
        }
    }

    /// <summary>
    /// The attic shows a single round window standing for the first lit Plan window, else the first
    /// Plan window, else a placeholder with count 0. Its title and count therefore describe that
    /// one window only. Arch windows sit at fixed positions chosen by key, and the Money pair is
    /// smaller.
    /// </summary>
    private static void DrawUpperWindows(StringBuilder sb, HouseViewModel house, string suffix, bool detail)
    {
        var plan = house.Floor("Plan");
        var round = plan.Windows.FirstOrDefault(w => w.IsLit) ?? plan.Windows.FirstOrDefault() ?? new("plan", "Plan", "/Retirement", 0, false);
        OpenLink(sb, plan.Href, plan.GroupLabel, "opening-house-svg__floor-link", ("data-house-floor", plan.GroupLabel));
        OpenGroup(sb, ("class", "opening-house-svg__window opening-house-svg__window--attic" + (round.IsLit ? " opening-house-svg__window--lit" : "")), ("data-house-window", round.Label), ("data-lit", round.IsLit ? "true" : "false"), ("data-window-count", round.Count));
        Element(sb, "title", WindowTitle(round));
        DrawRoundWindow(sb, 152, 148, 23, round.IsLit, suffix);
        if (detail)
        {
            Element(sb, "path", ("d", "M138,138 A18,18 0 0 1 148,131"), ("fill", "none"), ("stroke", "rgba(233,164,74,.5)"), ("stroke-width", 2));
        }
        CloseGroup(sb);
        CloseLink(sb);

        DrawArchWindow(sb, house.Floor("Business"), "invoices", 104, 296, 48, 58, suffix, detail);
        DrawArchWindow(sb, house.Floor("Business"), "clients", 200, 296, 48, 58, suffix, detail);
        DrawArchWindow(sb, house.Floor("Accounts"), "accounts", 104, 386, 48, 58, suffix, detail);
        DrawArchWindow(sb, house.Floor("Accounts"), "holdings", 200, 386, 48, 58, suffix, detail);
        DrawArchWindow(sb, house.Floor("Money"), "transactions", 80, 478, 40, 50, suffix, detail);
        DrawArchWindow(sb, house.Floor("Money"), "spending", 224, 478, 40, 50, suffix, detail);
    }

    /// <summary>
    /// Draws a light frame ring r + 6 wide and a blurred halo at r * 1.7 when lit, then the pane
    /// and a cross of muntins coloured to contrast with the lit or dark pane.
    /// </summary>
    private static void DrawRoundWindow(StringBuilder sb, int cx, int cy, int r, bool lit, string suffix)
    {
        Element(sb, "circle", ("cx", cx), ("cy", cy), ("r", r + 6), ("fill", "#f7efe3"), ("stroke", "rgba(44,32,23,.4)"), ("stroke-width", 1));
        if (lit)
        {
            Element(sb, "circle", ("cx", cx), ("cy", cy), ("r", r * 1.7), ("class", "opening-house-svg__halo"), ("fill", "rgba(233,164,74,.24)"), ("filter", $"url(#b7{suffix})"));
            Element(sb, "circle", ("cx", cx), ("cy", cy), ("r", r), ("fill", $"url(#tg{suffix})"), ("stroke", "#a35a15"), ("stroke-width", 2));
        }
        else
        {
            Element(sb, "circle", ("cx", cx), ("cy", cy), ("r", r), ("fill", "#3a2a20"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.6));
        }

        Element(sb, "line", ("x1", cx - r), ("x2", cx + r), ("y1", cy), ("y2", cy), ("stroke", lit ? "rgba(143,61,24,.6)" : "#f7efe3"), ("stroke-width", 1.4));
        Element(sb, "line", ("x1", cx), ("x2", cx), ("y1", cy - r), ("y2", cy + r), ("stroke", lit ? "rgba(143,61,24,.6)" : "#f7efe3"), ("stroke-width", 1.4));
    }

    /// <summary>
    /// A window is skipped silently if the floor has no window with this key. With radius = width /
    /// 2 and top = sill - height, invoices (cx 104, sill 296, 48 by 58) gets radius 24 and top 238,
    /// with its arch running from (80, 262) to (128, 262).
    /// </summary>
    private static void DrawArchWindow(StringBuilder sb, HouseFloorViewModel floor, string key, int cx, int sill, int width, int height, string suffix, bool detail)
    {
        var window = floor.Windows.FirstOrDefault(w => string.Equals(w.Key, key, StringComparison.OrdinalIgnoreCase));
        if (window is null)
        {
            return;
        }

        var radius = width / 2.0;
        var top = sill - height;

        OpenLink(sb, floor.Href, floor.GroupLabel, "opening-house-svg__floor-link", ("data-house-floor", floor.GroupLabel));
        OpenGroup(sb, ("class", "opening-house-svg__window" + (window.IsLit ? " opening-house-svg__window--lit" : "")), ("data-house-window", window.Label), ("data-lit", window.IsLit ? "true" : "false"), ("data-window-count", window.Count));
        Element(sb, "title", WindowTitle(window));

        DrawSurround(sb, cx, sill, width, height, detail);
        if (window.IsLit)
        {
            // The two blurred circles centred just below the arch top form an outer and an inner
            // glow. Only the inner one carries the halo class.
            Element(sb, "circle", ("cx", cx), ("cy", top + radius * .9), ("r", width * 1.55), ("fill", "rgba(233,164,74,.12)"), ("filter", $"url(#b7{suffix})"));
            Element(sb, "circle", ("cx", cx), ("cy", top + radius * .9), ("r", width * .85), ("class", "opening-house-svg__halo"), ("fill", "rgba(233,164,74,.32)"), ("filter", $"url(#b7{suffix})"));
        }

        // Path strings are built with FormattableString.Invariant because they reach Attribute
        // already as strings, so Format cannot apply the invariant culture to the decimals inside
        // them.
        Element(sb, "path", ("d", FormattableString.Invariant($"M{cx - radius},{sill} L{cx - radius},{top + radius} A{radius},{radius} 0 0 1 {cx + radius},{top + radius} L{cx + radius},{sill} Z")), ("fill", window.IsLit ? $"url(#tg{suffix})" : "#3a2a20"), ("stroke", window.IsLit ? "#a35a15" : "rgba(44,32,23,.85)"), ("stroke-width", window.IsLit ? 2 : 1.6));
        Element(sb, "path", ("d", FormattableString.Invariant($"M{cx + radius - 3},{sill} L{cx + radius - 3},{top + radius} A{radius - 3},{radius - 3} 0 0 0 {cx + radius - radius * .55},{top + 4} L{cx + radius - radius * .45},{top + 7} A{radius - 1.5},{radius - 1.5} 0 0 1 {cx + radius - 1.5},{top + radius} L{cx + radius - 1.5},{sill} Z")), ("fill", "rgba(20,12,6,.36)"));

        var mullion = window.IsLit ? "rgba(143,61,24,.6)" : "rgba(247,239,227,.55)";
        Element(sb, "line", ("x1", cx), ("x2", cx), ("y1", top + 6), ("y2", sill), ("stroke", mullion), ("stroke-width", 1.2));
        Element(sb, "line", ("x1", cx - radius), ("x2", cx + radius), ("y1", top + radius), ("y2", top + radius), ("stroke", mullion), ("stroke-width", 1.2));
        if (detail && !window.IsLit)
        {
            Element(sb, "line", ("x1", cx - radius + 6), ("x2", cx - radius + 13), ("y1", top + 14), ("y2", top + 7), ("stroke", "rgba(247,239,227,.3)"), ("stroke-width", 2));
        }

        // The sill and its shadow strip are drawn after the pane so they overlap its bottom edge.
        Element(sb, "rect", ("x", cx - radius - 8), ("y", sill), ("width", width + 16), ("height", 4.5), ("fill", "#f7efe3"), ("stroke", "rgba(44,32,23,.45)"), ("stroke-width", 1));
        Element(sb, "rect", ("x", cx - radius - 7), ("y", sill + 4.5), ("width", width + 14), ("height", 3.5), ("fill", "rgba(20,12,6,.22)"));
        if (window.IsLit && detail)
        {
            // The light-spill trapezoid widens from the sill down 38 units and is drawn only for
            // lit windows in detail mode.
            Element(sb, "path", ("d", FormattableString.Invariant($"M{cx - radius + 5},{sill + 8} L{cx + radius - 5},{sill + 8} L{cx + radius + 14},{sill + 46} L{cx - radius - 14},{sill + 46} Z")), ("fill", "rgba(233,164,74,.20)"), ("filter", $"url(#b2{suffix})"));
        }

        CloseGroup(sb);
        CloseLink(sb);
    }

    /// <summary>
    /// Draws the stone frame 7 units outside the window arch. In detail mode it adds nine radial
    /// ticks from -80 to 80 degrees in 20-degree steps, each from radius + 7 to radius + 15. At 0
    /// degrees the tick is vertical at the top.
    /// </summary>
    private static void DrawSurround(StringBuilder sb, int cx, int sill, int width, int height, bool detail)
    {
        var radius = width / 2.0;
        var top = sill - height;
        Element(sb, "path", ("d", FormattableString.Invariant($"M{cx - radius - 7},{sill} L{cx - radius - 7},{top + radius} A{radius + 7},{radius + 7} 0 0 1 {cx + radius + 7},{top + radius} L{cx + radius + 7},{sill} Z")), ("fill", "#f7efe3"), ("stroke", "rgba(44,32,23,.4)"), ("stroke-width", 1));
        if (!detail)
        {
            return;
        }

        for (var angle = -80; angle <= 80; angle += 20)
        {
            var radians = angle * Math.PI / 180;
            var x1 = cx + Math.Sin(radians) * (radius + 7);
            var y1 = top + radius - Math.Cos(radians) * (radius + 7);
            var x2 = cx + Math.Sin(radians) * (radius + 15);
            var y2 = top + radius - Math.Cos(radians) * (radius + 15);
            Element(sb, "line", ("x1", x1), ("y1", y1), ("x2", x2), ("y2", y2), ("stroke", "rgba(44,32,23,.35)"), ("stroke-width", 1));
        }
    }

    /// <summary>
    /// The door arch is centred at x 152 with top 418 and radius 24, and it reaches the foundation
    /// line at 492. The door carries its own link class and data-house-door attribute.
    /// </summary>
    private static void DrawDoorAndStoop(StringBuilder sb, HouseFloorViewModel floor, bool detail)
    {
        var radius = 24.0;
        var top = 418;

        OpenLink(sb, floor.Href, floor.GroupLabel, "opening-house-svg__door-link", ("data-house-floor", floor.GroupLabel), ("data-house-door", floor.GroupLabel));
        OpenGroup(sb, ("class", "opening-house-svg__door"));
        Element(sb, "title", floor.GroupLabel + " - the front door");
        Element(sb, "path", ("d", FormattableString.Invariant($"M{152 - radius - 7},{492} L{152 - radius - 7},{top + radius} A{radius + 7},{radius + 7} 0 0 1 {152 + radius + 7},{top + radius} L{152 + radius + 7},{492} Z")), ("fill", "#f7efe3"), ("stroke", "rgba(44,32,23,.4)"), ("stroke-width", 1));
        Element(sb, "path", ("d", FormattableString.Invariant($"M{152 - radius},{492} L{152 - radius},{top + radius} A{radius},{radius} 0 0 1 {152 + radius},{top + radius} L{152 + radius},{492}")), ("fill", "#5d3a2e"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.8));
        if (detail)
        {
            Element(sb, "rect", ("x", 138), ("y", top + 30), ("width", 12), ("height", 20), ("fill", "none"), ("stroke", "rgba(247,239,227,.35)"), ("stroke-width", 1.2), ("rx", 2));
            Element(sb, "rect", ("x", 154), ("y", top + 30), ("width", 12), ("height", 20), ("fill", "none"), ("stroke", "rgba(247,239,227,.35)"), ("stroke-width", 1.2), ("rx", 2));
            Element(sb, "rect", ("x", 138), ("y", top + 56), ("width", 28), ("height", 26), ("fill", "none"), ("stroke", "rgba(247,239,227,.35)"), ("stroke-width", 1.2), ("rx", 2));
            Element(sb, "path", ("d", FormattableString.Invariant($"M{152 - radius + 6},{top + radius - 2} A{radius - 6},{radius - 6} 0 0 1 {152 + radius - 6},{top + radius - 2}")), ("fill", "none"), ("stroke", "rgba(233,164,74,.45)"), ("stroke-width", 2));
        }

        Element(sb, "circle", ("cx", 165), ("cy", 458), ("r", 3), ("fill", "#e9a44a"), ("stroke", "rgba(44,32,23,.6)"), ("stroke-width", .8));
        CloseGroup(sb);
        CloseLink(sb);

        // The four steps are drawn after the link closes, so they are not part of the clickable
        // door. Each is 9.5 tall, and the inset grows by 2 per step (38, 40, 42, 44), so the
        // widths run 76 to 88.
        for (var i = 0; i < 4; i++)
        {
            var y = 492 + i * 9.5;
            var inset = 38 + i * 2;
            Element(sb, "path", ("d", FormattableString.Invariant($"M{152 + inset},{y} L{152 + inset + 12},{y - 4.4} L{152 + inset + 12},{y + 9.5 - 4.4} L{152 + inset},{y + 9.5} Z")), ("fill", "#8f8471"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.1));
            Element(sb, "rect", ("x", 152 - inset), ("y", y), ("width", inset * 2), ("height", 9.5), ("fill", "#a99c86"), ("stroke", "rgba(44,32,23,.85)"), ("stroke-width", 1.3));
            if (detail)
            {
                Element(sb, "line", ("x1", 152 - inset + 2), ("x2", 152 + inset - 2), ("y1", y + 2), ("y2", y + 2), ("stroke", "rgba(247,239,227,.35)"), ("stroke-width", 1));
            }
        }
    }

    /// <summary>
    /// Each floor's label row sits at a fixed y near its windows. The first text line shows group
    /// and floor name, and the second lists window labels separated by " - ", adding the waiting
    /// count to lit ones.
    /// </summary>
    private static void DrawLabels(StringBuilder sb, HouseViewModel house)
    {
        foreach (var (sill, floor) in new[]
        {
            (148, house.Floor("Plan")),
            (262, house.Floor("Business")),
            (352, house.Floor("Accounts")),
            (448, house.Floor("Money")),
            (511, house.Floor("Trust & Data"))
        })
        {
            Element(sb, "line", ("x1", 350), ("x2", 360), ("y1", sill), ("y2", sill), ("stroke", "rgba(44,32,23,.35)"), ("stroke-width", 1.2));
            Element(sb, "text", floor.GroupLabel + " - " + floor.FloorName, ("x", 366), ("y", sill - 2), ("class", "opening-house-svg__label"));
            OpenText(sb, ("x", 366), ("y", sill + 14), ("class", "opening-house-svg__pages"));
            var first = true;
            foreach (var window in floor.Windows)
            {
                if (!first)
                {
                    Element(sb, "tspan", " - ", ("class", "opening-house-svg__page"));
                }

                Element(sb, "tspan", window.Label + (window.IsLit ? " (" + WaitingLabel(window.Count) + ")" : ""), ("class", window.IsLit ? "opening-house-svg__page opening-house-svg__page--lit" : "opening-house-svg__page"));
                first = false;
            }

            // Closes the text element opened by OpenText. The tspans inside it are written with
            // Element.
            sb.Append("</text>");
        }
    }

    private static string WindowTitle(HouseWindowViewModel window) => window.IsLit ? window.Label + " - " + WaitingLabel(window.Count) : window.Label;

    /// <summary>
    /// Joins floor and window with ':', for example "Money:spending". Build and
    /// CountSignalsByWindow must use this same helper.
    /// </summary>
    private static string WindowKey(string floor, string window) => floor + ":" + window;

    /// <summary>
    /// Keeps only letters, digits, '-' and '_', so the suffix can be used inside id and url(#...)
    /// values. For example, "house 1!" becomes "house1". A null input, or one with nothing left,
    /// becomes "opening-house". char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    private static string SafeIdSuffix(string value)
    {
        var safe = new string((value ?? "opening-house").Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "opening-house" : safe;
    }

    /// <summary>
    /// Must be paired with CloseLink after the link's contents. Extra attributes go through
    /// Attribute, so null values are left out.
    /// </summary>
    private static void OpenLink(StringBuilder sb, string href, string label, string cssClass, params (string Name, object? Value)[] attrs)
    {
        sb.Append("<a href=\"").Append(Html(href)).Append("\" aria-label=\"").Append(Html(label)).Append("\" class=\"").Append(Html(cssClass)).Append("\"");
        foreach (var attr in attrs)
        {
            Attribute(sb, attr.Name, attr.Value);
        }

        sb.Append(">");
    }

    private static void CloseLink(StringBuilder sb) => sb.Append("</a>");

    /// <summary>
    /// Must be paired with CloseGroup. Callers nest the group inside a link and close them in
    /// reverse order.
    /// </summary>
    private static void OpenGroup(StringBuilder sb, params (string Name, object? Value)[] attrs)
    {
        sb.Append("<g");
        foreach (var attr in attrs)
        {
            Attribute(sb, attr.Name, attr.Value);
        }

        sb.Append(">");
    }

    private static void CloseGroup(StringBuilder sb) => sb.Append("</g>");

    private static void OpenText(StringBuilder sb, params (string Name, object? Value)[] attrs)
    {
        sb.Append("<text");
        foreach (var attr in attrs)
        {
            Attribute(sb, attr.Name, attr.Value);
        }

        sb.Append(">");
    }

    /// <summary>
    /// Writes a self-closing element. This overload is chosen when the third argument is a tuple
    /// rather than text.
    /// </summary>
    private static void Element(StringBuilder sb, string name, params (string Name, object? Value)[] attrs)
    {
        sb.Append('<').Append(name);
        foreach (var attr in attrs)
        {
            Attribute(sb, attr.Name, attr.Value);
        }

        sb.Append(" />");
    }

    /// <summary>
    /// Encodes the text content before writing it, and closes the element with a matching end tag.
    /// </summary>
    private static void Element(StringBuilder sb, string name, string text, params (string Name, object? Value)[] attrs)
    {
        sb.Append('<').Append(name);
        foreach (var attr in attrs)
        {
            Attribute(sb, attr.Name, attr.Value);
        }

        sb.Append('>').Append(Html(text)).Append("</").Append(name).Append('>');
    }

    /// <summary>
    /// A null value leaves out the attribute entirely instead of writing an empty one.
    /// </summary>
    private static void Attribute(StringBuilder sb, string name, object? value)
    {
        if (value is null)
        {
            return;
        }

        sb.Append(' ').Append(name).Append("=\"").Append(Html(Format(value))).Append('"');
    }

    /// <summary>
    /// Numbers are formatted with the invariant culture, so 2.5 becomes "2.5" and not "2,5" under
    /// cultures that use a comma.
    /// </summary>
    private static string Format(object value) => value is IFormattable formattable
        ? formattable.ToString(null, CultureInfo.InvariantCulture) ?? ""
        : value.ToString() ?? "";

    /// <summary>
    /// WebUtility.HtmlEncode escapes characters such as &amp;, &lt;, &gt; and quotes, so labels and
    /// hrefs cannot break out of attribute or text content.
    /// </summary>
    private static string Html(string value) => WebUtility.HtmlEncode(value);
}
