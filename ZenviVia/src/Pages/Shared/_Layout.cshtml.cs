/*
 * Backs the shared layout page, a RazorPage<object>. Its injected properties supply the host
 * environment, several application services and the standard MVC helpers. A static attribute table
 * holds fixed values for icon and stylesheet links, a logo image, top-navigation page links,
 * partial names, form choice values and form ids. The nested NavScope holds the current path and a
 * route lookup as shared state, and picks the CSS class for each top-navigation group; its path
 * must be set before any group check runs. Warning 1591 (missing XML documentation on visible
 * members) is off from here to the restore after the namespace.
 */
#pragma warning disable 1591

namespace ZenviVia.Pages.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using ZenviVia.Core;
    using ZenviVia.Services;

    internal sealed partial class Pages_Shared__Layout : RazorPage<object>
    {
        /// <summary>
        /// Each [RazorInject] property is set from the request's service provider when the page is
        /// activated, so it is filled before any rendering code reads it. The private setter stops
        /// other classes from replacing it afterwards.
        /// </summary>
        [RazorInject]
        public IWebHostEnvironment Env { get; private set; }

        [RazorInject]
        public HouseholdBasicsService HouseholdBasics { get; private set; }

        [RazorInject]
        public MobileSyncFeatureGate MobileSync { get; private set; }

        [RazorInject]
        public GlideKeyStore GlideKeys { get; private set; }

        [RazorInject]
        public ExploreModeService Explore { get; private set; }

        [RazorInject]
        public DataService Data { get; private set; }

        /// <summary>
        /// ModelExpressionProvider, Url, Component, Json and Html are the standard view helpers.
        /// They are injected the same way as the services above rather than created by the page.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        /// <summary>
        /// Typed to object to match the RazorPage&lt;object&gt; base, so helper expressions over
        /// the model see it only as object.
        /// </summary>
        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }

        /// <summary>
        /// Each layout instance creates its own runner, unlike the static attributes below, so tag
        /// helper execution for one render keeps its own runner.
        /// </summary>
        private TagHelperRunner __tagHelperRunner = new TagHelperRunner();

        /// <summary>
        /// These attribute objects are static and read-only, built once and reused by every render.
        /// Values wrapped in HtmlString are written to the output without HTML encoding, so they
        /// must stay fixed literals. Plain-string values, such as the '~/' paths and asp-page
        /// targets, are the ones handed to tag helpers to read and rewrite.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_0 = new TagHelperAttribute("rel", new HtmlString("icon"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_1 = new TagHelperAttribute("href", new HtmlString("~/favicon.svg"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_2 = new TagHelperAttribute("type", new HtmlString("image/svg+xml"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_3 = new TagHelperAttribute("href", new HtmlString("~/favicon.ico"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_4 = new TagHelperAttribute("sizes", new HtmlString("any"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_5 = new TagHelperAttribute("rel", new HtmlString("apple-touch-icon"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_6 = new TagHelperAttribute("href", new HtmlString("~/apple-touch-icon.png"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_7 = new TagHelperAttribute("rel", new HtmlString("stylesheet"), HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Stylesheet hrefs start with '~/', which the tag helper resolves against the
        /// application's base path instead of emitting it as written.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_8 = new TagHelperAttribute("href", "~/css/design-tokens.css", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_9 = new TagHelperAttribute("href", "~/css/site.css", HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The logo image reuses favicon.svg as its source. Width and height of 28 let the browser
        /// reserve its box before the file loads, and decoding async lets the image decode without
        /// holding up the rest of the page.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_10 = new TagHelperAttribute("src", "~/favicon.svg", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_11 = new TagHelperAttribute("alt", new HtmlString(""), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_12 = new TagHelperAttribute("width", new HtmlString("28"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_13 = new TagHelperAttribute("height", new HtmlString("28"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_14 = new TagHelperAttribute("decoding", new HtmlString("async"), HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Each asp-page value names a Razor page route from which the anchor tag helper builds the
        /// href. If one of these pages is renamed or moved, its string here must change too, or the
        /// generated link will not reach it.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_15 = new TagHelperAttribute("asp-page", "/Index", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_16 = new TagHelperAttribute("asp-page", "/Actions", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_17 = new TagHelperAttribute("asp-page", "/Reports", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_18 = new TagHelperAttribute("asp-page", "/WeeklyDigest", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_19 = new TagHelperAttribute("asp-page", "/MonthlyClose", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_20 = new TagHelperAttribute("asp-page", "/Readiness", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_21 = new TagHelperAttribute("asp-page", "/Explore", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_22 = new TagHelperAttribute("asp-page", "/Captured", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_23 = new TagHelperAttribute("asp-page", "/CashFlow", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_24 = new TagHelperAttribute("asp-page", "/Transactions", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_25 = new TagHelperAttribute("asp-page", "/TransactionReview", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_26 = new TagHelperAttribute("asp-page", "/Subscriptions", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_27 = new TagHelperAttribute("asp-page", "/Uncategorized", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_28 = new TagHelperAttribute("asp-page", "/Budgets", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_29 = new TagHelperAttribute("asp-page", "/Spending", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_30 = new TagHelperAttribute("asp-page", "/Discretionary", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_31 = new TagHelperAttribute("asp-page", "/Accounts", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_32 = new TagHelperAttribute("asp-page", "/NetWorth", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_33 = new TagHelperAttribute("asp-page", "/Trends", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_34 = new TagHelperAttribute("asp-page", "/Holdings", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_35 = new TagHelperAttribute("asp-page", "/Equity", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_36 = new TagHelperAttribute("asp-page", "/Cards", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_37 = new TagHelperAttribute("asp-page", "/CreditHealth", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_38 = new TagHelperAttribute("asp-page", "/BalanceTransfers", HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Used as a partial view name rather than a page route, so it must match a partial the
        /// view engine can find under that exact name.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_39 = new TagHelperAttribute("name", "_QuietToolNavLink", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_40 = new TagHelperAttribute("asp-page", "/Goals", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_41 = new TagHelperAttribute("asp-page", "/RetirementStarter", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_42 = new TagHelperAttribute("asp-page", "/Retirement", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_43 = new TagHelperAttribute("asp-page", "/BackdoorRoth", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_44 = new TagHelperAttribute("asp-page", "/DecisionStudio", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_45 = new TagHelperAttribute("asp-page", "/Strategy", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_46 = new TagHelperAttribute("asp-page", "/FireDrills", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_47 = new TagHelperAttribute("asp-page", "/Simulator", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_48 = new TagHelperAttribute("asp-page", "/Calendar", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_49 = new TagHelperAttribute("asp-page", "/Partners", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_50 = new TagHelperAttribute("asp-page", "/Insurance", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_51 = new TagHelperAttribute("asp-page", "/TaxDocuments", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_52 = new TagHelperAttribute("asp-page", "/Setup", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_53 = new TagHelperAttribute("asp-page", "/Settings", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_54 = new TagHelperAttribute("asp-page", "/FinancialSites", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_55 = new TagHelperAttribute("asp-page", "/Import", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_56 = new TagHelperAttribute("asp-page", "/PayeeRenames", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_57 = new TagHelperAttribute("asp-page", "/CategoryRules", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_58 = new TagHelperAttribute("asp-page", "/Backup", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_59 = new TagHelperAttribute("asp-page", "/DataHealth", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_60 = new TagHelperAttribute("asp-page", "/License", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_61 = new TagHelperAttribute("asp-page", "/DataSecurity", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_62 = new TagHelperAttribute("asp-page", "/MobileSync", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_63 = new TagHelperAttribute("asp-page", "/TrustCenter", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_64 = new TagHelperAttribute("asp-page", "/Help", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_65 = new TagHelperAttribute("asp-page", "/Resources", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_66 = new TagHelperAttribute("asp-page", "/FindAdvisor", HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Another partial view name; like the one above, it is looked up by this exact string.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_67 = new TagHelperAttribute("name", "_ContinuityHoldBanner", HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// These four strings are choice values submitted with a form. Any code reading the
        /// submission has to compare against these exact spellings.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_68 = new TagHelperAttribute("value", "bug", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_69 = new TagHelperAttribute("value", "feature", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_70 = new TagHelperAttribute("value", "question", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_71 = new TagHelperAttribute("value", "other", HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Fixed ids are written unencoded, and scripts or styles that look them up depend on these
        /// exact strings. The glide form carries the same word as both its id and its class.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_72 = new TagHelperAttribute("id", new HtmlString("feedback-form"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_73 = new TagHelperAttribute("id", new HtmlString("glide-form"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_74 = new TagHelperAttribute("class", new HtmlString("glide-form"), HtmlAttributeValueStyle.DoubleQuotes);

        private sealed partial class NavScope
        {
            /// <summary>
            /// The current path as compared by IsActiveAreaGroup. The group paths are lowercased
            /// there but this value is not, so it must already be lowercase; for example,
            /// "/Budgets" would never match "/budgets".
            /// </summary>
            public string path;
            /// <summary>
            /// A read-only lookup from string keys to HouseholdBasicsQuietRoute values, kept in the
            /// same scope object as path.
            /// </summary>
            public IReadOnlyDictionary<string, HouseholdBasicsQuietRoute> quietToolRoutes;

            /// <summary>
            /// Reports whether the current path equals, or lies under, any of the given group
            /// paths. Example: path "/budgets/edit" with paths ("/Budgets") gives true, because it
            /// starts with "/budgets/". Path "/budgetsplan" fails both tests, because the appended
            /// slash keeps a shared prefix from counting as a match. Calling with no paths returns
            /// false.
            /// </summary>
            internal bool IsActiveAreaGroup(params string[] paths)
            {
                // Each candidate is lowercased for both tests. A null entry in paths throws, and a
                // null path throws at StartsWith once the equality test fails. String == compares
                // ordinally, while StartsWith(string) compares under the current culture.
                return paths.Any(p => path == p.ToLowerInvariant() || path.StartsWith(p.ToLowerInvariant() + "/"));
            }

            /// <summary>
            /// Returns the base group class, adding the active modifier when any path matches. For
            /// example, path "/settings" with ("/Setup", "/Settings") gives "topnav__group
            /// topnav__group--active", and path "/help" with the same arguments gives
            /// "topnav__group".
            /// </summary>
            internal string AreaGroupClass(params string[] paths) =>
                IsActiveAreaGroup(paths) ? "topnav__group topnav__group--active" : "topnav__group";
        }
    }
}
#pragma warning restore 1591
