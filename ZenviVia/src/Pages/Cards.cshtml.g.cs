#pragma warning disable 1591

namespace ZenviVia.Pages
{
    #line default
    using ZenviVia;
    using ZenviVia.Models;
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Cards.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Pages_Cards : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        void RenderGroup(string title, string accent, List<Dictionary<string, string>> groupCards)
        {
            if (groupCards.Count == 0) return;
            WriteLiteral("        <li");
            BeginWriteAttribute("class", " class=\"", 15667, "\"", 15725, 3);
            WriteAttributeValue("", 15675, "cards-md__group-head", 15675, 20, true);
            WriteAttributeValue(" ", 15695, "cards-md__group-head--", 15696, 23, true);
#nullable restore
#line (477,78)-(477,84) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
WriteAttributeValue("", 15718, accent, 15718, 7, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n            <span class=\"cards-md__group-title\">");
            Write(title);
            WriteLiteral("</span>\r\n            <span class=\"cards-md__group-count\">");
            Write(groupCards.Count);
            WriteLiteral("</span>\r\n        </li>\r\n");
            foreach (var c in groupCards) {
                var last4 = c.GetValueOrDefault("Last 4", "");
                var cardName = c.GetValueOrDefault("Card Name", "");
                var balance = Data.ParseMoney(c.GetValueOrDefault("Current Balance"));
                var pri = CardPriorityHelper(c);
                var slug = CardIdHelper(c);
                WriteLiteral("            <li>\r\n                <button type=\"button\"");
                BeginWriteAttribute("class", " class=\"", 16264, "\"", 16310, 3);
                WriteAttributeValue("", 16272, "cards-md__item", 16272, 14, true);
                WriteAttributeValue(" ", 16286, "cards-md__item--", 16287, 17, true);
#nullable restore
#line (486,82)-(486,88) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
WriteAttributeValue("", 16303, accent, 16303, 7, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" data-card=\"");
#nullable restore
#line (486,104)-(486,111) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
Write(slug);

#line default
#line hidden
#nullable disable
                WriteLiteral("\"");
                BeginWriteAttribute("id", " id=\"", 16332, "\"", 16350, 2);
                WriteAttributeValue("", 16337, "card-", 16337, 5, true);
#nullable restore
#line (486,118)-(486,125) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
WriteAttributeValue("", 16342, slug, 16342, 8, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(">\r\n                    <div class=\"cards-md__item-head\">\r\n                        <span class=\"cards-md__name\">");
#nullable restore
#line (488,56)-(488,64) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
                                                        Write(cardName);

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n                        <span");
                BeginWriteAttribute("class", " class=\"", 16505, "\"", 16544, 2);
                WriteAttributeValue("", 16513, "num", 16513, 3, true);
#nullable restore
#line (489,74)-(489,91) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
WriteAttributeValue(" ", 16516, balance > 0 ? "expense" : "", 16517, 27, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line (489,102)-(489,131) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
                                                                              Write(balance.ToString("C0"));

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n                    </div>\r\n                    <div class=\"cards-md__item-meta\">\r\n                        <span>··");
#nullable restore
#line (492,33)-(492,38) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
                                               Write(last4);

#line default
#line hidden
#nullable disable
                WriteLiteral(" · ");
#nullable restore
#line (492,43)-(492,67) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
                                                       Write(c.GetValueOrDefault("Owner"));

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n");
#nullable restore
#line (493,30)-(493,43) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
                            if (pri.HasLabel) {

#line default
#line hidden
#nullable disable
                WriteLiteral("                            <span");
                BeginWriteAttribute("class", " class=\"", 16841, "\"", 16864, 1);
#nullable restore
#line (494,89)-(494,109) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
WriteAttributeValue("", 16849, pri.PillClass, 16849, 15, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line (494,112)-(494,123) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
                                                   Write(pri.Label);

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n");
#nullable restore
#line (495,30)-(495,31) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
                            }

#line default
#line hidden
#nullable disable
                WriteLiteral("                    </div>\r\n                </button>\r\n            </li>\r\n");
#nullable restore
#line (499,31)-(499,36) 877 "D:\BCK\Backup_08.05.2026_09-51-38-02\WORK@HOME_-_old_\PORTFOLIO_v7.0\backend\task-tracker\replit_backuper\Browser at 2026-05-02 18-08-41\ZenviVia\ZenviVia\Pages\Cards.cshtml"
            }

#line default
#line hidden
#nullable disable
        }
#pragma warning disable 1998
        async Task WriteLiteralSign_UpBonus()
        {
            WriteLiteral("Sign-up bonus");
        }
#pragma warning restore 1998
#pragma warning disable 1998
        async Task WriteLiteralStatement_Credit()
        {
            WriteLiteral("Statement credit");
        }
#pragma warning restore 1998
#pragma warning disable 1998
        async Task WriteLiteralBenefit()
        {
            WriteLiteral("Benefit");
        }
#pragma warning restore 1998
#pragma warning disable 1998
        async Task WriteLiteralOne_time()
        {
            WriteLiteral("One time");
        }
#pragma warning restore 1998
#pragma warning disable 1998
        async Task WriteLiteralMonthly()
        {
            WriteLiteral("Monthly");
        }
#pragma warning restore 1998
#pragma warning disable 1998
        async Task WriteLiteralQuarterly()
        {
            WriteLiteral("Quarterly");
        }
#pragma warning restore 1998
#pragma warning disable 1998
        async Task WriteLiteralAnnual()
        {
            WriteLiteral("Annual");
        }
#pragma warning restore 1998
    }
}
#pragma warning restore 1591
