/*
 * Renders today's occupancy page: a header and four counters taken straight from the model, a
 * search box, and one table row per occupancy entry. Each row carries its state twice, as an
 * ops-state- class on the row and as a coloured badge chosen by the local Badge function. Each row
 * also has a data-search text that the live filter can match. The counts arrive precomputed; the
 * page itself only formats the load column and maps states to colours.
 */
namespace AspNetCoreGeneratedDocument
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line 1 "/Views/Operations/Belegung.cshtml"
using VALRELIO.Dashboard.Service.Models;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Operations/Belegung.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Operations_Belegung : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<OccupancyPageViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page in one pass. Badge is declared at the end of this method as a local
        /// function, which C# lets the row loop call before its declaration.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 3 "/Views/Operations/Belegung.cshtml"
  
    // Sets the page title entry in ViewData before output starts.
    ViewData["Title"] = "Belegung";

#line default
#line hidden
#nullable disable

            WriteLiteral("\n<main class=\"shell ops-page\" data-live-filter>\n    <section class=\"hero compact-hero\">\n        <div class=\"hero-main\">\n            <div class=\"school-mark\"><span class=\"school-icon\">GTP</span> ");
#nullable restore
#line 10 "/Views/Operations/Belegung.cshtml"
                                                                      Write(Model.SchoolName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n            <h1>Belegung heute</h1>\n            <p>Welche Angebote voll, fast voll oder überbucht sind – für die Ganztagskoordination auf einen Blick.</p>\n        </div>\n        <aside class=\"hero-side\">\n            <div>\n                <div class=\"date\">");
#nullable restore
#line 16 "/Views/Operations/Belegung.cshtml"
                            // Full weekday and month names in the current culture, a two-digit day
                            // and a four-digit year.
                            Write(Model.DataTimestamp.ToString("dddd, dd. MMMM yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                <div class=\"big-number\">");
#nullable restore
#line 17 "/Views/Operations/Belegung.cshtml"
                                   // The overbooked count appears both here and in the first
                                   // counter, and both read the same model property.
                                   Write(Model.OverbookedCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                <div class=\"label\">überbuchte Angebote</div>\n            </div>\n        </aside>\n    </section>\n\n    <section class=\"ops-kpi-grid\">\n        <article class=\"ops-kpi danger\"><span class=\"ops-kpi-label\">Überbucht</span><strong>");
#nullable restore
#line 23 "/Views/Operations/Belegung.cshtml"
                                                                            Write(Model.OverbookedCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></article>\n        <article class=\"ops-kpi warn\"><span class=\"ops-kpi-label\">Voll</span><strong>");
#nullable restore
#line 24 "/Views/Operations/Belegung.cshtml"
                                                                         // The full, free and total counters are read from
                                                                         // the model independently of the rows below; nothing
                                                                         // here derives them from Rows.
                                                                         Write(Model.FullCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></article>\n        <article class=\"ops-kpi\"><span class=\"ops-kpi-label\">Mit freien Plätzen</span><strong>");
#nullable restore
#line 25 "/Views/Operations/Belegung.cshtml"
                                                                             Write(Model.FreeCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></article>\n        <article class=\"ops-kpi\"><span class=\"ops-kpi-label\">Angebote</span><strong>");
#nullable restore
#line 26 "/Views/Operations/Belegung.cshtml"
                                                                  Write(Model.OfferingCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></article>\n    </section>\n\n    <section class=\"panel no-print\">\n        <div class=\"panel-header\">\n            <div>\n                <div class=\"panel-kicker\">Suche</div>\n                <h2>Angebot finden</h2>\n            </div>\n        </div>\n        <div class=\"live-search-bar\">\n            <label class=\"weekly-search\">\n                <span>Suche</span>\n                <input type=\"search\" data-live-filter-input placeholder=\"Kürzel, Name, Lehrkraft oder Raum\" autocomplete=\"off\" />\n            </label>\n            <p class=\"live-search-hint\">Ab drei Zeichen filtert die Liste von selbst.</p>\n        </div>\n    </section>\n\n    <section class=\"panel\">\n        <div class=\"table-wrap\" style=\"padding: 8px 24px 24px;\">\n            <table>\n                <thead><tr><th>Kürzel</th><th>Angebot</th><th>Lehrkraft</th><th>Raum</th><th>Belegung</th><th>Status</th></tr></thead>\n                <tbody>\n");
#nullable restore
#line 49 "/Views/Operations/Belegung.cshtml"
                     // Rows are written in model order, with no sorting or filtering on the
                     // server.
                     foreach (var r in Model.Rows)
                    {
                        // The is > 0 pattern is true only for a positive limit. With 18
                        // participants and a limit of 16 the cell shows "18 / 16"; with a limit
                        // that is zero, negative or absent it shows just "18".
                        var load = r.MaxParticipants is > 0
                            ? $"{r.Participants} / {r.MaxParticipants}"
                            : r.Participants.ToString();

#line default
#line hidden
#nullable disable

            WriteLiteral("                    <tr");
            // The row class joins the literal "ops-state-" with the encoded state, so state "over"
            // gives class "ops-state-over".
            BeginWriteAttribute("class", " class=\"", 2466, "\"", 2494, 2);
            WriteAttributeValue("", 2474, "ops-state-", 2474, 10, true);
#nullable restore
#line 54 "/Views/Operations/Belegung.cshtml"
WriteAttributeValue("", 2484, r.State, 2484, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // data-live-filter-item marks the row for the data-live-filter container on main.
            // data-search joins acronym, name, teacher, room and state label with spaces; a null
            // part leaves an empty gap.
            WriteLiteral(" data-live-filter-item data-search=\"");
#nullable restore
#line 54 "/Views/Operations/Belegung.cshtml"
                                                                                                         Write($"{r.Acronym} {r.Name} {r.Teacher} {r.Room} {r.StateLabel}");

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n                        <td>");
#nullable restore
#line 55 "/Views/Operations/Belegung.cshtml"
                       Write(r.Acronym);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                        <td>");
#nullable restore
#line 56 "/Views/Operations/Belegung.cshtml"
                       Write(r.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                        <td>");
#nullable restore
#line 57 "/Views/Operations/Belegung.cshtml"
                       Write(r.Teacher);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                        <td>");
#nullable restore
#line 58 "/Views/Operations/Belegung.cshtml"
                       Write(r.Room);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                        <td>");
#nullable restore
#line 59 "/Views/Operations/Belegung.cshtml"
                       // Shows the load text built above, either "participants / limit" or the
                       // bare participant count.
                       Write(load);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                        <td><span");
            // The badge class is "badge" followed by a space and the colour from Badge, so state
            // "full" gives "badge orange". An unknown state adds no colour.
            BeginWriteAttribute("class", " class=\"", 2855, "\"", 2886, 2);
            WriteAttributeValue("", 2863, "badge", 2863, 5, true);
#nullable restore
#line 60 "/Views/Operations/Belegung.cshtml"
WriteAttributeValue(" ", 2868, Badge(r.State), 2869, 17, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 60 "/Views/Operations/Belegung.cshtml"
                                                          // The visible badge text is the model's label, not
                                                          // the state key used for the colour.
                                                          Write(r.StateLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></td>\n                    </tr>\n");
#nullable restore
#line 62 "/Views/Operations/Belegung.cshtml"
                    } // foreach row

#line default
#line hidden
#nullable disable

            WriteLiteral(@"                </tbody>
            </table>
        </div>
    </section>
</main>

");
#nullable restore
#line 69 "/Views/Operations/Belegung.cshtml"
  
    // Maps a state key to a colour class with a case-sensitive match. "over" gives red; "full" and
    // "tight" both give orange; "free" gives green; anything else, including null, gives the empty
    // string.
    string Badge(string state) => state switch
    {
        "over" => "red",
        "full" => "orange",
        "tight" => "orange",
        "free" => "green",
        _ => "",
    };

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// Set by the Razor page activator before rendering; Html is typed to the occupancy model.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<OccupancyPageViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
